using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Brimeto.Connect.Client
{
    /// <summary>
    /// Represents the collection of Brimeto Connect client configuration required to access the apis.
    /// </summary>
    public abstract class ClientConfig : IClientConfig
    {
        /// <summary>
        /// Initializes a new configuration; only the library's own configurations derive from it.
        /// </summary>
        internal ClientConfig()
        {
        }

        /// <inheritdoc />
        public string Region { get; set; }

        /// <inheritdoc />
        public string Environment { get; set; }

        /// <inheritdoc />
        public Uri ServiceURI { get; set; }

        /// <inheritdoc />
        public TimeSpan? Timeout { get; set; }

        /// <inheritdoc />
        public HttpMessageHandler InnerHandler { get; set; }

        /// <inheritdoc />
        public IList<DelegatingHandler> HttpHandlers { get; } = new List<DelegatingHandler>();

        /// <inheritdoc />
        public ICollection<string> UserAgent { get; } = new List<string>();

        /// <inheritdoc />
        public IRetryConfig RetryConfig { get; set; }

        /// <inheritdoc />
        public Uri DetermineServiceURI()
        {
            // An explicit ServiceURI always wins and Region is then ignored. Only when ServiceURI
            // is null does the derived class map Region, which may itself be null, to a URI.
            return ServiceURI ?? GetServiceURIForRegion(Region);
        }

        /// <summary>
        /// Returns the service URI of the given <paramref name="region"/>.
        /// </summary>
        public abstract Uri GetServiceURIForRegion(string region);
    }
}
