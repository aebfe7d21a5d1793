using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Brimeto.Connect.Client
{
    /// <summary>
    /// Represents the collection of Brimeto Connect client configuration required to access the apis.
    /// </summary>
    public interface IClientConfig
    {
        /// <summary>
        /// The region which the client will call. E.g. NA
        /// </summary>
        string Region { get; }

        /// <summary>
        /// The Brimeto Connect environment which the client will call. E.g. prod
        /// Developers will not be able to access both <see cref="Region"/> or <see cref="Environment"/> API servers in a public client.
        /// </summary>
        string Environment { get; }

        /// <summary>
        /// The service url which the client will call.
        /// </summary>
        Uri ServiceURI { get; }

        /// <summary>
        /// The timeout of the API requests.
        /// </summary>
        TimeSpan? Timeout { get; }

        /// <summary>
        /// The inner handler for the client pipeline. If <c>null</c>, the default handler will be used.
        /// </summary>
        HttpMessageHandler InnerHandler { get; }

        /// <summary>
        /// The core HTTPS communication handlers of the client.
        /// </summary>
        IList<DelegatingHandler> HttpHandlers { get; }

        /// <summary>
        /// Gets a collection containing all the user agent product infos that will be added (informational only) to the client user agent. 
        /// </summary>
        ICollection<string> UserAgent { get; }

        /// <summary>
        /// Optional retry policy configuration. If this call is not provided then no retries will be done.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1711:IdentifiersShouldNotHaveIncorrectSuffix", Justification = "Not relevant.")]
        IRetryConfig RetryConfig { get; }

        /// <summary>
        /// Returns the Service URI
        /// </summary>
        Uri DetermineServiceURI();
    }
}
