/*
 * Empty common base that gives StatusInfo.Value one type for all status values.
 */
using Frontend.Services.Frameworks.Data;

namespace Frontend.Services.Entities
{
    public class StatusInfoValueBase : BindableBase
    {
    }
}
