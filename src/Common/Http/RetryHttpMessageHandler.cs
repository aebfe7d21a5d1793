/*
 * Sends each request through the inner handler in a loop. The credentials authorize it once up
 * front, a 401 gets one fresh authorization and an immediate resend, and transient statuses or
 * HttpRequestExceptions are retried after a delay until MaxErrorRetry retries are used. The same
 * request object is resent each time, so the headers the credentials set carry over to every
 * attempt.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Brimeto.Connect.Client.Common.Http
{
    /// <summary>
    /// Authorizes each request, authorizes it again once on 401, and retries it on transient failures with an
    /// exponential back-off.
    /// </summary>
    internal class RetryHttpMessageHandler : DelegatingHandler
    {
        private readonly IRetryConfig retryConfig;
        private readonly ICredentialsProvider credentials;

        /// <summary>
        /// Initializes the handler.
        /// </summary>
        /// <param name="retryConfig">The retry policy; no retries are done when <c>null</c>.</param>
        /// <param name="credentials">The credentials that authorize the requests; none when <c>null</c>.</param>
        public RetryHttpMessageHandler(IRetryConfig retryConfig, ICredentialsProvider credentials)
        {
            this.retryConfig = retryConfig;
            this.credentials = credentials;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (credentials != null)
            {
                await credentials.AuthorizeAsync(request).ConfigureAwait(false);
            }

            // A null retry config gives 0 retries, so the first response is returned and the first
            // HttpRequestException propagates. The delay code, which reads retryConfig, is then
            // never reached.
            int maxRetries = retryConfig?.MaxErrorRetry ?? 0;
            int retries = 0;
            bool reauthorized = false;
            while (true)
            {
                HttpResponseMessage response = null;
                try
                {
                    response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                }
                catch (HttpRequestException) when (retries < maxRetries)
                {
                }

                if (response != null)
                {
                    // The reauthorization is neither counted as a retry nor delayed. A second 401
                    // falls through to the transient check and, as 401 is not transient, is
                    // returned.
                    if (response.StatusCode == HttpStatusCode.Unauthorized && credentials != null && !reauthorized)
                    {
                        reauthorized = true;
                        await credentials.InvalidateAndAuthorizeAsync(request, response).ConfigureAwait(false);
                        response.Dispose();
                        continue;
                    }
                    if (retries >= maxRetries || !IsTransient(response.StatusCode))
                    {
                        return response;
                    }
                    response.Dispose();
                }

                // BaseDelay doubled at each retry, never more than MaxDelay.
                long delay = Math.Min((long)retryConfig.BaseDelay << Math.Min(retries, 30), retryConfig.MaxDelay);
                // With BaseDelay 200 and MaxDelay 300 the delays are 200, then 400 capped to 300,
                // then 300. The counter is raised only after the delay is computed, so the first
                // retry uses the unshifted BaseDelay.
                retries++;
                await Task.Delay((int)delay, cancellationToken).ConfigureAwait(false);
            }
        }

        private static bool IsTransient(HttpStatusCode statusCode)
        {
            // 408, 429 and every status from 500 up count as transient.
            return statusCode == HttpStatusCode.RequestTimeout || (int)statusCode == 429 || (int)statusCode >= 500;
        }
    }
}
