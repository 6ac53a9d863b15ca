/*
 * Wraps the single boolean outcome of an authorisation step.
 */
namespace Api.Services.Entities
{
    public class AuthorisationInfo
    {
        #region Constructors...
        public AuthorisationInfo(bool result) => Result = result;
        #endregion


        #region Public Properties...
        public bool Result { get; set; }
        #endregion
    }
}
