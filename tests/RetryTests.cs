/*
 * Tests RetryHttpMessageHandler through a full client. A RecordingHandler answers with scripted
 * statuses or exceptions, and each test counts the sends, times them, or records the bearer token
 * on each. Get builds a client for one GET and returns the final status, Answering scripts the
 * statuses, and TokenCredentials marks first and renewed authorizations with different tokens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Brimeto.Connect.Client.Common.Http;
using Xunit;

namespace Brimeto.Connect.Client.Tests
{
    public class RetryTests
    {
        private static readonly Uri Uri = RecordingHandler.ServiceUri;

        private class RetryConfig : IRetryConfig
        {
            public int BaseDelay { get; set; }

            public int MaxDelay { get; set; }

            public int MaxErrorRetry { get; set; }
        }

        /// <summary>
        /// Sets "old" on the first authorization and "new" on the one after a 401, so the handler
        /// can tell which it got.
        /// </summary>
        private class TokenCredentials : ICredentialsProvider
        {
            public Task AuthorizeAsync(HttpRequestMessage request)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "old");
                return Task.CompletedTask;
            }

            public Task InvalidateAndAuthorizeAsync(HttpRequestMessage request, HttpResponseMessage response)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "new");
                return Task.CompletedTask;
            }
        }

        private static async Task<HttpStatusCode> Get(RecordingHandler handler, IRetryConfig retryConfig, ICredentialsProvider credentials = null)
        {
            using (BrimetoConnectHttpClient client = RecordingHandler.CreateClient(handler, credentials, retryConfig))
            {
                HttpResponseMessage response = await client.CreateRequest(HttpMethod.Get, Uri)
                    .SendAsync(HttpCompletionOption.ResponseContentRead, CancellationToken.None);
                return response.StatusCode;
            }
        }

        /// <summary>
        /// Statuses are taken in order while more than one is left, and the last is repeated for
        /// every later send; Answering(BadGateway) thus answers 502 every time.
        /// </summary>
        private static RecordingHandler Answering(params HttpStatusCode[] statuses)
        {
            var answers = new Queue<HttpStatusCode>(statuses);
            return new RecordingHandler { Respond = (request, cancellationToken) => Task.FromResult(answers.Count > 1 ? answers.Dequeue() : answers.Peek()) };
        }

        [Fact]
        public async Task TransientFailures_AreRetriedWithADoubledDelayUpToMaxDelay()
        {
            var stopwatch = Stopwatch.StartNew();
            var sentAt = new List<long>();
            RecordingHandler handler = Answering(HttpStatusCode.ServiceUnavailable, (HttpStatusCode)429, HttpStatusCode.RequestTimeout, HttpStatusCode.OK);
            var answer = handler.Respond;
            // Wraps the scripted answer to stamp the time of each send.
            handler.Respond = (request, cancellationToken) =>
            {
                sentAt.Add(stopwatch.ElapsedMilliseconds);
                return answer(request, cancellationToken);
            };

            // With BaseDelay 200 and MaxDelay 300 the expected gaps are 200, then 400 capped to
            // 300, then 800 capped to 300, after which the fourth send gets OK.
            Assert.Equal(HttpStatusCode.OK, await Get(handler, new RetryConfig { BaseDelay = 200, MaxDelay = 300, MaxErrorRetry = 3 }));

            Assert.Equal(4, sentAt.Count);
            // The lower bounds leave about 10 ms of slack for timer precision, and the upper bound
            // of the last gap would not hold had the doubling reached 800 uncapped.
            Assert.True(sentAt[1] - sentAt[0] >= 190);
            Assert.True(sentAt[2] - sentAt[1] >= 290);
            Assert.InRange(sentAt[3] - sentAt[2], 290, 790);
        }

        [Fact]
        public async Task Retries_StopAtMaxErrorRetry_AndSkipOtherFailures()
        {
            var retryConfig = new RetryConfig { BaseDelay = 1, MaxDelay = 1, MaxErrorRetry = 2 };

            RecordingHandler failing = Answering(HttpStatusCode.BadGateway);
            Assert.Equal(HttpStatusCode.BadGateway, await Get(failing, retryConfig));
            // MaxErrorRetry 2 allows the first send plus two retries, so three sends happen before
            // the 502 is returned.
            Assert.Equal(3, failing.Requests.Count);

            var unreachable = new RecordingHandler { Respond = (request, cancellationToken) => throw new HttpRequestException("down") };
            await Assert.ThrowsAsync<HttpRequestException>(() => Get(unreachable, retryConfig));
            // The handler records each request before throwing, so all three sends count; the
            // third exception is no longer caught and propagates.
            Assert.Equal(3, unreachable.Requests.Count);

            RecordingHandler badRequest = Answering(HttpStatusCode.BadRequest);
            Assert.Equal(HttpStatusCode.BadRequest, await Get(badRequest, retryConfig));
            Assert.Single(badRequest.Requests);

            RecordingHandler noRetryConfig = Answering(HttpStatusCode.ServiceUnavailable);
            // Without a retry config no retry is made, even though credentials are set.
            Assert.Equal(HttpStatusCode.ServiceUnavailable, await Get(noRetryConfig, null, new TokenCredentials()));
            Assert.Single(noRetryConfig.Requests);
        }

        [Fact]
        public async Task Unauthorized_IsAuthorizedAgainOnce()
        {
            var tokens = new List<string>();
            var handler = new RecordingHandler
            {
                Respond = (request, cancellationToken) =>
                {
                    tokens.Add(request.Headers.Authorization.Parameter);
                    return Task.FromResult(request.Headers.Authorization.Parameter == "new" ? HttpStatusCode.OK : HttpStatusCode.Unauthorized);
                }
            };
            Assert.Equal(HttpStatusCode.OK, await Get(handler, null, new TokenCredentials()));
            Assert.Equal(new[] { "old", "new" }, tokens);

            RecordingHandler refused = Answering(HttpStatusCode.Unauthorized);
            Assert.Equal(HttpStatusCode.Unauthorized, await Get(refused, null, new TokenCredentials()));
            // The first 401 triggers the one reauthorization; the second is returned, since 401 is
            // not transient and no retries are configured.
            Assert.Equal(2, refused.Requests.Count);
        }
    }
}
