using System;
using System.Net.Http;
namespace Brimeto.Connect.Client.Common.Client
{
    /// <summary>
    /// Represents the collection of Brimeto Connect client configuration required to access the apis.
    /// for a deployed regions info.
    /// </summary>
    internal class RegionsClientConfig : ClientConfig
    {
        // Only exists as control to avoid making ClientConfig constructor public
        public override Uri GetServiceURIForRegion(string region)
        {
            // Always throws; region info is read through this config without resolving per-region
            // service URIs.
            throw new NotImplementedException();// this is not supposed to be used by the regional info client
        }
    }
}
