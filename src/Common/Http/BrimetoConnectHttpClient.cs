using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http.Handlers;
using Brimeto.Connect.Client.Common.Client;
using Brimeto.Connect.Client.Common.IO;
using Brimeto.Connect.Client.Logging;
using Brimeto.Diagnostics;
namespace Brimeto.Connect.Client.Common.Http
{
    /// <summary>
    /// Represents an Http client for communication with the Brimeto Connect Api Server.
    /// </summary>
    internal class BrimetoConnectHttpClient : IDisposable
    {
        /// <summary>
        /// Used whenever no inner handler is given; each call builds a new handler.
        /// </summary>
        private static readonly Func<HttpMessageHandler> DefaultHandlerFactory = CreateDefaultHttpClientHandler;

        private const string InstallationIdHeader = @"X-TC-INSTALLATION-ID";

        /// <summary>
        /// One or more GUIDs (delimited by |) that uniquely identify a client application or a build version.
        /// The first ID is mandatory and must identify the HTTP client, while the additional ones are optional
        /// and allow the server to identify permissions associated with the application itself, rather than
        /// granted by the user through OAuth and the SPF.
        /// </summary>
        private const string ApplicationIdHeader = @"X-BrimetoConnect-Client";

        private readonly HttpClient objectClient;
        private readonly HttpClient fileClient;

        /// <summary>
        /// Initializes a new BrimetoConnectHttpClient that communicates with the Brimeto Connect Api Server.
        ///
        /// Use Create() method instead.
        /// </summary>
        /// <param name="innerHandler">The inner handler for the client pipeline. If <c>null</c>, the default handler will be used.</param>
        /// <param name="handlers">The core HTTPS communication handlers of the client</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="innerHandler"/> or <paramref name="handlers"/> is <c>null</c>.</exception>
        [Obsolete("Use the Create() factory method instead, to apply all the configuration parameters.")]
        public BrimetoConnectHttpClient(
            HttpMessageHandler innerHandler,
            params DelegatingHandler[] handlers)
            : this(HttpClientFactory.CreatePipeline(
                innerHandler: innerHandler ?? DefaultHandlerFactory.Invoke(),
                handlers: handlers))
        {
        }
        /// <summary>
        /// Initializes a new BrimetoConnectHttpClient that communicates with the Brimeto Connect Api Server.
        ///
        /// Use Create() method instead.
        /// </summary>
        /// <param name="innerHandler">The inner handler for the client pipeline. If <c>null</c>, the default handler will be used.</param>
        /// <param name="handlers">The core HTTPS communication handlers of the client</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="innerHandler"/> or <paramref name="handlers"/> is <c>null</c>.</exception>
        [Obsolete("Use the Create() factory instead to apply all the configuration parameters.")]
        public BrimetoConnectHttpClient(
            HttpMessageHandler innerHandler,
            IEnumerable<DelegatingHandler> handlers)
            : this(HttpClientFactory.CreatePipeline(innerHandler: innerHandler ?? DefaultHandlerFactory.Invoke(), handlers: handlers))
        {
        }

        /// <summary>
        /// Both HttpClients send through the same pipeline, so every handler in it sees object
        /// requests and file transfers alike.
        /// </summary>
        private BrimetoConnectHttpClient(HttpMessageHandler pipeline)
        {
            objectClient = new HttpClient(pipeline);
            fileClient = new HttpClient(pipeline);
            // File transfers get no overall time limit; the upload methods instead apply an idle
            // timeout that restarts on each progress report.
            fileClient.Timeout = Timeout.InfiniteTimeSpan;

            // These entries are added before Create applies the configured user agents, and
            // AddUserAgent keeps the first entry per product name, so a configured entry with one
            // of these names is dropped.
            TryAddUserAgentHeader("tc-client-c", () => PlatformInformation.GetClientVersion(typeof(IClient)));
            TryAddUserAgentHeader("FxVersion", PlatformInformation.GetFrameworkVersion);
            TryAddUserAgentHeader("os", PlatformInformation.GetOSName);
            TryAddUserAgentHeader("os_version", PlatformInformation.GetOSVersion);
            TryAddUserAgentHeader("arch", PlatformInformation.GetArch);

            // Each lookup runs inside a try block, so a failing lookup only logs a warning and the
            // client is still built.
            TryAddHeader(InstallationIdHeader, () => Installation.GetApplicationInstallationId());

            TryAddHeader(ApplicationIdHeader, () => PlatformInformation.GetApplicationIdHeader());
        }

        public IClientConfig Config { get; private set; }

        /// <summary>
        /// Creates new <see cref="BrimetoConnectHttpClient"/> based on a given configuration.
        /// </summary>
        /// <param name="config">Client configuration.</param>
        /// <param name="credentials">Optional credential provider to use when accessing resources that require authentication.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "It's simpler.")]
        public static BrimetoConnectHttpClient Create(IClientConfig config, ICredentialsProvider credentials = null)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            // && binds tighter than ||, so credentials alone enable the retry handler even when
            // RetryConfig is null. It is placed first in the handler list, ahead of the configured
            // handlers.
            IEnumerable<DelegatingHandler> handlers =
                (config.RetryConfig != null && config.RetryConfig.MaxErrorRetry > 0 || credentials != null)
                ? new[] { new RetryHttpMessageHandler(config.RetryConfig, credentials) }.Concat(config.HttpHandlers)
                : config.HttpHandlers;

            BrimetoConnectHttpClient newClient = new BrimetoConnectHttpClient(
                pipeline: HttpClientFactory.CreatePipeline(
                    innerHandler: config.InnerHandler ?? DefaultHandlerFactory.Invoke(),
                    handlers: handlers));

            newClient.Config = config;
            // The configured timeout applies to objectClient only; fileClient stays infinite.
            if (newClient.Config.Timeout.HasValue)
            {
                newClient.objectClient.Timeout = config.Timeout.Value;
            }

            // Each entry goes through ProductInfoHeaderValue.Parse, which throws on a malformed
            // entry; that exception is not caught, so Create fails.
            foreach (string entry in newClient.Config.UserAgent)
            {
                newClient.AddUserAgent(entry);
            }

            return newClient;
        }

        /// <summary>
        /// Any exception from getValue or from building the header is logged as a warning and
        /// swallowed.
        /// </summary>
        private void TryAddUserAgentHeader(string productName, Func<string> getValue)
        {
            try
            {
                var value = getValue();
                Logger.Log(LogLevel.Debug, () => $"Adding UserAgent entry '{productName}/{value}'");
                AddUserAgent(HttpHeaderExtensions.CreateProductInfoHeader(productName, value));
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Warn, () => $"Failed to add '{productName}' UserAgent info entry. Error: {e}");
            }
        }

        private void AddUserAgent(System.Net.Http.Headers.ProductInfoHeaderValue entry)
        {
            // Only one instance of a given product info entry can be sent to the server.
            var userAgents = objectClient.DefaultRequestHeaders.UserAgent;
            // Product names are compared case-insensitively and the first one wins. The entry is
            // added to fileClient only when it is added here, so both clients always carry the
            // same user agents.
            if (!userAgents.Any(hv => hv.Product.Name.Equals(entry.Product.Name, StringComparison.OrdinalIgnoreCase)))
            {
                userAgents.Add(entry);
                fileClient.DefaultRequestHeaders.UserAgent.Add(entry);
            }
        }

        private void TryAddHeader(string name, Func<string> getValue)
        {
            try
            {
                var value = getValue();

                Logger.Log(LogLevel.Debug, () => $"Adding header '{name}/{value}'");
                // Null or empty values are skipped. DefaultRequestHeaders.Add validates and can
                // throw; that is caught below.
                if (!string.IsNullOrEmpty(value))
                {
                    objectClient.DefaultRequestHeaders.Add(name, value);
                    fileClient.DefaultRequestHeaders.Add(name, value);
                }
                else
                {
                    Logger.Log(LogLevel.Warn, () => $"The '{name}' header value is null");
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Warn, () => $"Failed to add '{name}' header. Error: {e}");
            }
        }

        /// <summary>
        /// Adds a <paramref name="productName"/> and a <paramref name="version"/> to the User-Agent header for both the general client, and the file upload client. This is done once for a client's lifetime.
        /// </summary>
        /// <param name="productName">Name of application to be added.</param>
        /// <param name="version">Version of application to be added.</param>
        public void AddUserAgent(string productName, string version)
        {
            AddUserAgent(HttpHeaderExtensions.CreateProductInfoHeader(productName, version));
        }

        /// <summary>
        /// userAgent must be a single "product/version" token; Parse throws FormatException
        /// otherwise.
        /// </summary>
        public void AddUserAgent(string userAgent)
        {
            AddUserAgent(System.Net.Http.Headers.ProductInfoHeaderValue.Parse(userAgent));
        }

        /// <summary>
        /// Create an Api Request for <paramref name="method"/> and <paramref name="requestUri"/>.
        /// </summary>
        /// <returns>An <see cref="HttpRequestBuilder"/></returns>
        public HttpRequestBuilder CreateRequest(HttpMethod method, Uri requestUri, string accessToken)
        {
            // Only this overload adds the bearer token and an Accept header for JSON.
            return new HttpRequestBuilder(objectClient, method, requestUri)
                .WithAuthBearer(accessToken)
                .AcceptJson();
        }

        public HttpRequestBuilder CreateRequest(HttpMethod method, Uri requestUri)
        {
            return new HttpRequestBuilder(objectClient, method, requestUri);
        }

        public HttpRequestBuilder CreateBinaryRequest(HttpMethod method, Uri requestUri, string accessToken)
        {
            // Binary requests use fileClient, so they have no request timeout and no JSON Accept
            // header.
            return new HttpRequestBuilder(fileClient, method, requestUri)
                .WithAuthBearer(accessToken);
        }

        public HttpRequestBuilder CreateBinaryRequest(HttpMethod method, Uri requestUri)
        {
            // The HTTP client used for file uploads doesn't have the request timeout set.
            return new HttpRequestBuilder(fileClient, method, requestUri);
        }

        /// <summary>
        /// Upload a file as multipart form data using the HTTP POST method.
        /// </summary>
        /// <param name="requestUri">The URI of the resource to upload.</param>
        /// <param name="accessToken">The Oauth2 access token.</param>
        /// <param name="request">The file upload request containing details like file stream, file name, and optional progress and version ID.</param>
        /// <param name="timeout">The timeout duration between sent bytes for sending the HTTP request and receiving a response as <see cref="System.TimeSpan"/>.</param>
        /// <param name="bufferSize">The size as <see cref="int"/> of the read and write buffers.</param>
        /// <param name="cancellationToken">Token to cancel the HTTP request.</param>
        /// <returns>The task object representing the asynchronous operation returning the <see cref="HttpResponseMessage"/> after the upload.</returns>
        /// <exception cref="TimeoutException">Operation timed-out.</exception>
        public async Task<HttpResponseMessage> UploadFileAsync(Uri requestUri, string accessToken, FileUploadRequest request, TimeSpan timeout, int bufferSize = 81920, CancellationToken cancellationToken = default(CancellationToken))
        {
            // See https://www.pluralsight.com/guides/how-to-cancel-an-httpclient-request-with-a-timeout-in-c-
            using (var timeoutCts = new CancellationTokenSource())
            using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token))
            {
                var multipart = new MultipartFormDataContent();
                string ifMatchValue = null;
                if (request.VersionId != null)
                {
                    // The version id is wrapped in double quotes to form an entity tag, e.g. abc
                    // becomes "abc". A null VersionId leaves ifMatchValue null.
                    ifMatchValue = $"\"{request.VersionId}\"";
                }

                // The part is named "files" and carries the caller's file name and optional
                // content type.
                var streamContent = CreateFileContent(request.Stream, request.Name, request.ContentType, bufferSize);

                // On every progress report the timer is stopped, the caller is notified, and the
                // timer is re-armed until 100% is reached. Example: with a 30 s timeout, a
                // ten-minute upload reporting every second never times out. A 30 s stall does.
                // After 100%, only the caller's token can cancel while waiting for the response.
                multipart.Add(new HttpContentWithProgress(streamContent, arg => {
                    // request content got through and response has started to be transmitted from the server
                    timeoutCts.CancelAfter(Constants.Infinite);
                    if (request.Progress != null)
                        request.Progress(arg);
                    if (arg.ProgressPercentage < 100)
                        timeoutCts.CancelAfter(timeout);
                }));

                // Armed before sending, so a request that never reports progress is cancelled
                // after timeout.
                timeoutCts.CancelAfter(timeout);
                // Awaited inside the using blocks so both token sources stay alive until the send
                // finishes. Returning the task unawaited would dispose them mid-request.
                return await new HttpRequestBuilder(fileClient, HttpMethod.Post, requestUri)
                                .WithAuthBearer(accessToken)
                                .AcceptJson()
                                .IfMatch(ifMatchValue)
                                .WithContent(multipart)
                                .SendAsync(HttpCompletionOption.ResponseContentRead, linkedCts.Token)
                                .ConfigureAwait(false);
            }
        }

        public async Task<HttpResponseMessage> UploadFileContentAsync(Uri requestUri, string accessToken, FileUploadRequest request, TimeSpan timeout, int bufferSize = 81920, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Sends the raw stream as the PUT body with no Content-Type; request.Name and
            // request.ContentType are not used.
            return await UploadWithProgressAsync(HttpMethod.Put, requestUri, accessToken, request.Stream, contentType: null, timeout: timeout, bufferSize: bufferSize, progress: request.Progress, cancellationToken: cancellationToken);
        }

        public async Task<HttpResponseMessage> UploadFileContentAsync(Uri requestUri, Stream stream, TimeSpan timeout, Action<HttpProgressEventArgs> progress, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Same as above, with a null access token and a fixed 81920-byte buffer.
            return await UploadWithProgressAsync(HttpMethod.Put, requestUri, accessToken: null, stream: stream, contentType: null, timeout: timeout, bufferSize: 81920, progress: progress, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// No idle timeout is applied here, and fileClient has none, so only the caller's token can
        /// stop a stalled upload. The part is always named imageData with file name image.jpg,
        /// whatever contentType says. MediaTypeHeaderValue throws on a null or invalid contentType.
        /// </summary>
        public Task<HttpResponseMessage> UploadThumbnailAsync(Uri requestUri, string accessToken, Stream stream, string contentType, Action<HttpProgressEventArgs> progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            MultipartFormDataContent multipart = new MultipartFormDataContent();

            StreamContent content = new StreamContent(stream, 81920)
            {
                Headers =
                {
                    ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data")
                    {
                        Name = "\"imageData\"",
                        FileName = "\"image.jpg\""
                    },
                    ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType)
                }
            };

            // Add needed stream progress wrapper if not null.
            HttpContent streamContent = progress == null ? (HttpContent) content : new HttpContentWithProgress(content, progress);

            // The progress wrapper is added only when a callback is given.
            multipart.Add(streamContent);
            return new HttpRequestBuilder(fileClient, HttpMethod.Post, requestUri)
                .WithAuthBearer(accessToken)
                .AcceptJson()
                .WithContent(multipart)
                .SendAsync(HttpCompletionOption.ResponseContentRead, cancellationToken);
        }

        /// <summary>
        /// The content is wrapped even when progress is null, because the wrapper's callback is
        /// what drives the idle timeout.
        /// </summary>
        public async Task<HttpResponseMessage> UploadWithProgressAsync(HttpMethod method, Uri requestUri, string accessToken, Stream stream, string contentType, TimeSpan timeout, int bufferSize = 81920, Action<HttpProgressEventArgs> progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            StreamContent content = new StreamContent(stream, bufferSize);
            if (contentType != null)
            {
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
            }

            // See https://www.pluralsight.com/guides/how-to-cancel-an-httpclient-request-with-a-timeout-in-c-
            using (var timeoutCts = new CancellationTokenSource())
            using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token))
            {
                // Same idle-timeout logic as UploadFileAsync: re-armed on every report below 100%,
                // then left off while the response arrives.
                HttpContentWithProgress streamContent = new HttpContentWithProgress(content, arg => {
                    // request content got through and response has started to be transmitted from the server
                    timeoutCts.CancelAfter(Constants.Infinite);
                    if (progress != null)
                        progress(arg);
                    if (arg.ProgressPercentage < 100)
                        timeoutCts.CancelAfter(timeout);
                });

                timeoutCts.CancelAfter(timeout);
                return await new HttpRequestBuilder(fileClient, method, requestUri)
                    .WithAuthBearer(accessToken)
                    .AcceptJson()
                    .WithContent(streamContent)
                    .SendAsync(HttpCompletionOption.ResponseContentRead, linkedCts.Token)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The file name is placed inside quotes as given, for the form-data Content-Disposition.
        /// </summary>
        private static StreamContent CreateFileContent(Stream stream, string fileName, string contentType, int bufferSize)
        {
            var fileContent = new StreamContent(stream, bufferSize)
            {
                Headers =
                {
                    ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data")
                    {
                        Name = "\"files\"",
                        FileName = "\"" + fileName + "\""
                    }
                }
            };

            if (contentType != null)
            {
                fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
            }

            return fileContent;
        }

        private static HttpMessageHandler CreateDefaultHttpClientHandler()
        {
            HttpClientHandler handler = new HttpClientHandler();

            // Decompression is enabled only where the handler supports it, so setting it cannot
            // fail on other platforms.
            if (handler.SupportsAutomaticDecompression)
            {
                handler.AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate;
            }

            return handler;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                objectClient.Dispose();
                fileClient.Dispose();
            }
        }
    }
}
