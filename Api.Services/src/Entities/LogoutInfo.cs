/*
 * Wraps the single boolean outcome of a logout.
 */
namespace Api.Services.Entities
{
    public class LogoutInfo
    {
        #region Constructors...
        public LogoutInfo(bool result) => Result = result;
        #endregion


        #region Public Properties...
        public bool Result { get; set; }
        #endregion
    }
}
