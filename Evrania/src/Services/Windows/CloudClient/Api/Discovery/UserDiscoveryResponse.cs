/*
 * Carries one discovery result: the grid name, the service URI and the auth methods found for the
 * mailbox.
 */
using System;
using System.Collections.Generic;
using Evrania.Services.Windows.Interfaces.Data.Authentication;

namespace Evrania.Services.Windows.CloudClient.Api.Discovery
{
    public sealed class UserDiscoveryResponse
    {
        public UserDiscoveryResponse(string gridName, Uri gridUri, IEnumerable<AuthMethod> methods)
        {
            GridName = gridName;
            ServiceUri = gridUri;
            // The methods are copied into a new list, so later changes to the source sequence do
            // not show here; a null sequence stays null.
            AuthMethods = methods == null ? null : new List<AuthMethod>(methods);
        }

        public string GridName { get; private set; }
        public Uri ServiceUri { get; private set; }
        public ICollection<AuthMethod> AuthMethods { get; private set; }

        public override string ToString()
        {
            string value = string.Format("grid: {0}, endpoint: {1}, methods: ", GridName, ServiceUri);
            if (AuthMethods != null)
            {
                foreach (var method in AuthMethods)
                {
                    // Method strings are appended with no separator between them.
                    value += method.ToString();
                }
            }
            return value;
        }
    }
}
