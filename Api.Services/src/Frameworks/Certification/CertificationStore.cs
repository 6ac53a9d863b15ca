/*
 * Wraps the local machine's trusted root X509 store to find, add and remove certificates. Every
 * method opens the single Store instance, does its work and closes the store in a finally block,
 * so no call leaves it open, even when an exception is thrown. GetAuthority builds on Get to
 * collect up to three root certificates matched by fixed subject names.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;


namespace Api.Services.Frameworks.Certification
{
    public class CertificationStore
    {
        #region Constructors...
        public CertificationStore() => Store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
        #endregion


        #region Public Properties...
        public StoreLocation Location => Store.Location;
        public string Name => Store.Name;
        #endregion


        #region Private Properties...
        private const string AuthoritySubject = "CN=Evrania Root Certificate Authority, O=Evrania Services Ltd, C=GB";
        private const string AuthoritySubject2 = "CN=Evrania Root Certificate Authority, O=Evrania Services Ltd, C=US";
        private const string AuthoritySubject3 = "O=Evrania Services Ltd, S=US, C=US";
        /// <summary>
        /// Created once in the constructor and shared by every method; each call opens it again.
        /// </summary>
        private X509Store Store { get; set; }
        #endregion
        

        #region Public Methods...
        /// <summary>
        /// Looks up the third subject first, then the first and the second, so the result keeps
        /// that order. Subjects that are not found are skipped, and the list may be empty.
        /// </summary>
        public List<X509Certificate2> GetAuthority()
        {
            var certificates = new List<X509Certificate2>();

            var subject = Get(X509FindType.FindBySubjectDistinguishedName, AuthoritySubject3);
            if(subject != null)
            {
                certificates.Add(subject);
            }

            subject = Get(X509FindType.FindBySubjectDistinguishedName, AuthoritySubject);
            if(subject != null)
            {
                certificates.Add(subject);
            }

            subject = Get(X509FindType.FindBySubjectDistinguishedName, AuthoritySubject2);
            if(subject != null)
            {
                certificates.Add(subject);
            }

            return certificates;
        }


        public X509Certificate2 Get(X509FindType type, object key)
        {
            try
            {
                Store.Open(OpenFlags.ReadOnly);
                // Passing true keeps only certificates that pass validation, so an expired or
                // untrusted match is treated as absent.
                var certificates = Store.Certificates.Find(type, key, true);
                if (certificates.Count > 0)
                {
                    // When there are several matches, only the first one is returned.
                    return certificates[0];
                }
            }
            finally
            {
                Store.Close();
            }

            return null;
        }


        public void Add(X509Certificate2 certificate)
        {
            try
            {
                // Opening for writing can throw if the process lacks write access; the finally
                // block still closes the store.
                Store.Open(OpenFlags.ReadWrite);
                Store.Add(certificate);
            }
            finally
            {
                Store.Close();
            }
        }


        public void Remove(X509Certificate2 certificate)
        {
            try
            {
                Store.Open(OpenFlags.ReadWrite);
                Store.Remove(certificate);
            }
            finally
            {
                Store.Close();
            }
        }
        #endregion
    }
}
