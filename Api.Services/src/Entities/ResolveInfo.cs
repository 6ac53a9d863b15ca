/*
 * Pairs an email address with the resolution state reached for it.
 */
using System;

namespace Api.Services.Entities
{
    public class ResolveInfo
    {
        #region Constructors...
        public ResolveInfo(String emailAddress, ResolutionStates resolution)
        {
            EmailAddress = emailAddress;
            // Both values come from the constructor but can still be set afterwards.
            Resolution = resolution;
        }
        #endregion


        #region Public Properties...
        public String EmailAddress { get; set; }

        public ResolutionStates Resolution { get; set; }
        #endregion
    }
}
