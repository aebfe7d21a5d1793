/*
 * Tests how BrimetoConnectHttpClient builds and sends requests, with a RecordingHandler as the
 * innermost handler so each test can inspect the headers and bodies that reach it. The tests cover
 * the User-Agent and client headers, the reuse of the installation ID across separately built
 * clients, which requests the configured timeout cancels, and the headers CreateRequest and
 * CreateBinaryRequest add.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Brimeto.Connect.Client.Common.Client;
using Brimeto.Connect.Client.Common.Http;
using Xunit;

namespace Brimeto.Connect.Client.Tests
{
    public class ClientTests
    {
        private static readonly Uri Uri = RecordingHandler.ServiceUri;

        [Fact]
        public async Task Create_SendsUserAgentInstallationAndClientHeaders()
        {
            var handler = new RecordingHandler();
            var config = new RegionsClientConfig { ServiceURI = Uri, InnerHandler = handler };
            config.UserAgent.Add("MyApp/1.2");
            // Both clients send to the same handler, so Requests[0] comes from the configured
            // client and Requests[1] from the second one, built separately, whose installation ID
            // must be the same.
            using (BrimetoConnectHttpClient client = BrimetoConnectHttpClient.Create(config))
            using (BrimetoConnectHttpClient nextRun = RecordingHandler.CreateClient(handler))
            {
                // The space in "2.0 beta" is not a token character, so it reaches the header as
                // "2.0_beta".
                client.AddUserAgent("Plugin", "2.0 beta");
                await client.CreateRequest(HttpMethod.Get, Uri).SendAsync(HttpCompletionOption.ResponseContentRead, CancellationToken.None);
                await nextRun.CreateRequest(HttpMethod.Get, Uri).SendAsync(HttpCompletionOption.ResponseContentRead, CancellationToken.None);
            }

            var headers = handler.Requests[0].Headers;
            // The library's own platform entries come first, then the config's "MyApp/1.2" entry,
            // then the one added on the client.
            Assert.Equal(
                new[] { "tc-client-c", "FxVersion", "os", "os_version", "arch", "MyApp", "Plugin" },
                headers.UserAgent.Select(entry => entry.Product.Name));
            Assert.Equal("2.0_beta", headers.UserAgent.Last().Product.Version);
            string installationId = headers.GetValues("X-TC-INSTALLATION-ID").Single();
            Assert.True(Guid.TryParse(installationId, out _));
            Assert.Equal(installationId, handler.Requests[1].Headers.GetValues("X-TC-INSTALLATION-ID").Single());
            Assert.True(Guid.TryParse(headers.GetValues("X-BrimetoConnect-Client").Single(), out _));
        }

        [Fact]
        public async Task Create_AppliesTheTimeoutToObjectRequestsOnly()
        {
            // The handler waits 500 ms against the token it is given, so the 100 ms timeout can
            // cut it short.
            var handler = new RecordingHandler
            {
                Respond = async (request, cancellationToken) =>
                {
                    await Task.Delay(500, cancellationToken);
                    return HttpStatusCode.OK;
                }
            };
            var config = new RegionsClientConfig { ServiceURI = Uri, InnerHandler = handler, Timeout = TimeSpan.FromMilliseconds(100) };
            using (BrimetoConnectHttpClient client = BrimetoConnectHttpClient.Create(config))
            {
                // The request made by CreateRequest is cancelled by the timeout and surfaces as
                // TaskCanceledException, while the binary request below waits the full 500 ms and
                // succeeds.
                await Assert.ThrowsAsync<TaskCanceledException>(() =>
                    client.CreateRequest(HttpMethod.Get, Uri).SendAsync(HttpCompletionOption.ResponseContentRead, CancellationToken.None));
                HttpResponseMessage response = await client.CreateBinaryRequest(HttpMethod.Get, Uri)
                    .SendAsync(HttpCompletionOption.ResponseContentRead, CancellationToken.None);
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            }
        }

        [Fact]
        public async Task CreateRequest_AsksForJsonWithTheBearer_AndCreateBinaryRequestDoesNot()
        {
            var handler = new RecordingHandler();
            using (BrimetoConnectHttpClient client = RecordingHandler.CreateClient(handler))
            {
                await client.CreateRequest(HttpMethod.Post, Uri, "token").WithContent(new StringContent("{}"))
                    .SendAsync(HttpCompletionOption.ResponseContentRead, CancellationToken.None);
                await client.CreateBinaryRequest(HttpMethod.Get, Uri, "token")
                    .SendAsync(HttpCompletionOption.ResponseContentRead, CancellationToken.None);
                await client.CreateRequest(HttpMethod.Get, Uri, null).SendAsync(HttpCompletionOption.ResponseContentRead, CancellationToken.None);
            }

            Assert.Equal("Bearer token", handler.Requests[0].Headers.Authorization.ToString());
            Assert.Equal("application/json", handler.Requests[0].Headers.Accept.Single().MediaType);
            // The handler reads the body after Respond, so the recorded string is the content that
            // was sent.
            Assert.Equal("{}", handler.Bodies[0]);
            Assert.Equal("Bearer token", handler.Requests[1].Headers.Authorization.ToString());
            Assert.Empty(handler.Requests[1].Headers.Accept);
            // A null token leaves out the Authorization header.
            Assert.Null(handler.Requests[2].Headers.Authorization);
        }

        [Fact]
        public void RegionsClientConfig_DeterminesItsServiceUri()
        {
            Assert.Equal(Uri, new RegionsClientConfig { ServiceURI = Uri }.DetermineServiceURI());
        }
    }
}
