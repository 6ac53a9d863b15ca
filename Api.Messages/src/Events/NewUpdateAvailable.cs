/*
 * Event contract announcing an update by carrying its NewUpdateInfo details.
 */
namespace Api.Messages.Events
{
    public interface NewUpdateAvailable
    {
        NewUpdateInfo Info { get; set; }
    }
}
