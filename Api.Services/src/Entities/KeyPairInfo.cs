/*
 * Holds a public key and a private key as strings.
 */
namespace Api.Services.Entities
{
    public class KeyPairInfo
    {
        #region Public Properties...
        public string Public { get; set; }

        public string Private { get; set; }
        #endregion


        #region Readonly Accessors...
        /// <summary>
        /// True only when both are non-null and non-empty; a key made only of whitespace still
        /// counts as present.
        /// </summary>
        public bool IsValid => !string.IsNullOrEmpty(Public) && !string.IsNullOrEmpty(Private);
        #endregion
    }
}
