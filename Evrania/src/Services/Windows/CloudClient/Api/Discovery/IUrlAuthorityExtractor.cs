/*
 * Contract for reducing a full URL, given as a string or a Uri, to a base address.
 */
using System;

namespace Evrania.Services.Windows.CloudClient.Api.Discovery
{
    public interface IUrlAuthorityExtractor
    {
        string Extract(string fullUrl);
        Uri Extract(Uri fullUri);
    }
}
