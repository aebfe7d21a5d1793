using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Brimeto.Connect.Client.Common.Http
{
    /// <summary>
    /// Builds an HTTP request and sends it through the client it was created on.
    /// </summary>
    internal class HttpRequestBuilder
    {
        private readonly HttpClient client;
        /// <summary>
        /// One message per builder. HttpClient refuses to send a request message twice, so a second
        /// SendAsync on the same builder throws.
        /// </summary>
        private readonly HttpRequestMessage request;

        /// <summary>
        /// Starts a request for <paramref name="method"/> and <paramref name="requestUri"/> to send through <paramref name="client"/>.
        /// </summary>
        public HttpRequestBuilder(HttpClient client, HttpMethod method, Uri requestUri)
        {
            this.client = client;
            request = new HttpRequestMessage(method, requestUri);
        }

        /// <summary>
        /// Adds the Oauth2 bearer <paramref name="token"/> as the Authorization header; nothing when it is <c>null</c>.
        /// </summary>
        public HttpRequestBuilder WithAuthBearer(string token)
        {
            if (token != null)
            {
                // Replaces any Authorization header set before.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            return this;
        }

        /// <summary>
        /// Asks for a JSON response.
        /// </summary>
        public HttpRequestBuilder AcceptJson()
        {
            // Appends, so a second call gives two Accept entries.
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return this;
        }

        /// <summary>
        /// Adds the If-Match header; nothing when <paramref name="value"/> is <c>null</c>.
        /// </summary>
        public HttpRequestBuilder IfMatch(string value)
        {
            if (value != null)
            {
                // Without validation the value is sent exactly as given; an entity tag normally
                // carries its quotes.
                request.Headers.TryAddWithoutValidation("If-Match", value);
            }
            return this;
        }

        /// <summary>
        /// Sets the content of the request.
        /// </summary>
        public HttpRequestBuilder WithContent(HttpContent content)
        {
            request.Content = content;
            return this;
        }

        /// <summary>
        /// Sends the request.
        /// </summary>
        public Task<HttpResponseMessage> SendAsync(HttpCompletionOption completionOption, CancellationToken cancellationToken)
        {
            // Every handler of the client, including any retry handler, sees this same message.
            return client.SendAsync(request, completionOption, cancellationToken);
        }
    }
}
