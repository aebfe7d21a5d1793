using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Brimeto.Connect.Client.Common.Client;
using Brimeto.Connect.Client.Common.Http;
using Xunit;

// The retry test times the delays between sends.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brimeto.Connect.Client.Tests
{
    /// <summary>
    /// The innermost handler of a client under test: records each request and its content, then answers it.
    /// </summary>
    internal class RecordingHandler : HttpMessageHandler
    {
        /// <summary>
        /// Requests never leave the process, because this handler is the innermost one.
        /// </summary>
        public static readonly Uri ServiceUri = new Uri("http://connect.test/");

        public readonly List<HttpRequestMessage> Requests = new List<HttpRequestMessage>();

        public readonly List<string> Bodies = new List<string>();

        /// <summary>
        /// Gives the status of the answer; the content is read after it.
        /// </summary>
        public Func<HttpRequestMessage, CancellationToken, Task<HttpStatusCode>> Respond =
            (request, cancellationToken) => Task.FromResult(HttpStatusCode.OK);

        public static BrimetoConnectHttpClient CreateClient(RecordingHandler handler, ICredentialsProvider credentials = null, IRetryConfig retryConfig = null)
        {
            return BrimetoConnectHttpClient.Create(
                new RegionsClientConfig { ServiceURI = ServiceUri, InnerHandler = handler, RetryConfig = retryConfig },
                credentials);
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Recorded before Respond, so a Respond that throws still counts as a send but adds no
            // body. Requests and Bodies can then differ in length. A retry adds the same message
            // again.
            Requests.Add(request);
            HttpStatusCode status = await Respond(request, cancellationToken);
            Bodies.Add(request.Content == null ? null : await request.Content.ReadAsStringAsync());
            return new HttpResponseMessage(status) { RequestMessage = request };
        }
    }
}
