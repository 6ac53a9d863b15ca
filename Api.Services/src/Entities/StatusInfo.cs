/*
 * Wraps a single boolean status result set at construction.
 */
namespace Api.Services.Entities
{
    public class StatusInfo
    {
        #region Constructors...
        public StatusInfo(bool result) => Result = result;
        #endregion


        #region Public Properties...
        public bool Result { get; set; }
        #endregion
    }
}
