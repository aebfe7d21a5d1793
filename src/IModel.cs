using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brimeto.Connect.Client
{
    /// <summary>
    /// Represents a generic model returned by the Brimeto Connect Api.
    /// </summary>
    public interface IModel
    {
        /// <summary>
        /// Currently used to capture deserialized properties not yet in the Sdk hence avoiding the loss 
        /// of information during deserialization.
        /// </summary>
        [JsonExtensionData]
        IDictionary<string, JToken> AdditionalProperties { get; }
    }
}
