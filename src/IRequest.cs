using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;

namespace Brimeto.Connect.Client
{
    /// <summary>
    /// Represents a Brimeto Connect API request.
    /// </summary>
    public interface IRequest
    {
        /// <summary>
        /// The URI of the resource to access.
        /// </summary>
        [JsonIgnore]
        string URI { get; }

        /// <summary>
        /// The HTTP method to use when accessing the resource.
        /// </summary>
        [JsonIgnore]
        HttpMethod Method { get; }

        /// <summary>
        /// The blob content type. Override this in download requests to clear the default value of "application/json".
        /// </summary>
        [JsonIgnore]
        string ContentType { get; }

        /// <summary>
        /// List of response content type the client accepts. Null or empty array string mean any.
        /// </summary>
        [JsonIgnore]
        string[] AcceptedResponseContentTypes { get; }

        /// <summary>
        /// The additional query parameters to use in the request.
        /// </summary>
        [JsonIgnore]
        IDictionary<string, string> AdditionalQueryParameters { get; }

        /// <summary>
        /// Validates the request parameters.
        /// </summary>
        void Validate();

        /// <summary>
        /// Serializes the request entity for transmission to the server.
        /// </summary>
        /// <returns>A new <see cref="HttpContent"/> object</returns>
        HttpContent Serialize();
    }
}
