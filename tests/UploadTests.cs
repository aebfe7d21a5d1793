/*
 * Tests for the upload methods of BrimetoConnectHttpClient, each run against a RecordingHandler
 * that keeps every request and its body text and answers through an optional Respond delegate.
 * Each test builds a client over a handler, runs one or more uploads inside a using block, and
 * then asserts on what the handler saw: HTTP methods, headers, multipart parts and progress
 * events. Together they cover the multipart form parts, If-Match, bearer authorization, raw PUT
 * uploads, and a timeout that applies only while the content is still being sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Handlers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brimeto.Connect.Client.Common.Http;
using Brimeto.Connect.Client.Common.IO;
using Xunit;

namespace Brimeto.Connect.Client.Tests
{
    public class UploadTests
    {
        private static readonly Uri Uri = RecordingHandler.ServiceUri;

        /// <summary>
        /// Five seconds is far longer than any of these uploads should take, so only the timeout
        /// test can be cancelled.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// The bytes are UTF-8, so "hello" is 5 bytes, which is the count the first test expects in
        /// BytesTransferred.
        /// </summary>
        private static Stream Content(string text)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public async Task UploadFileAsync_SendsTheFilesPartWithIfMatchAndProgress()
        {
            var handler = new RecordingHandler();
            var progress = new List<HttpProgressEventArgs>();
            var request = new FileUploadRequest
            {
                Stream = Content("hello"),
                Name = "a.txt",
                ContentType = "text/plain",
                VersionId = "7",
                Progress = progress.Add
            };
            using (BrimetoConnectHttpClient client = RecordingHandler.CreateClient(handler))
            {
                HttpResponseMessage response = await client.UploadFileAsync(Uri, "token", request, Timeout);
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            }

            HttpRequestMessage sent = handler.Requests.Single();
            Assert.Equal(HttpMethod.Post, sent.Method);
            // VersionId "7" has to reach the server as the quoted entity tag "7", not as the bare
            // value.
            Assert.Equal("\"7\"", sent.Headers.GetValues("If-Match").Single());
            Assert.Contains("Content-Disposition: form-data; name=\"files\"; filename=\"a.txt\"\r\n", handler.Bodies[0]);
            Assert.Contains("Content-Type: text/plain\r\n\r\nhello\r\n", handler.Bodies[0]);
            // The last progress event must report the whole upload: 100 percent and all 5 bytes of
            // "hello".
            Assert.Equal(100, progress.Last().ProgressPercentage);
            Assert.Equal(5, progress.Last().BytesTransferred);
        }

        [Fact]
        public async Task UploadFileAsync_TimesOutOnlyWhileTheContentIsNotSent()
        {
            TimeSpan timeout = TimeSpan.FromMilliseconds(200);
            var stalled = new RecordingHandler
            {
                Respond = async (request, cancellationToken) =>
                {
                    // This delay never ends by itself and stops only when the client's token is
                    // cancelled, so the upload must fail with OperationCanceledException once the
                    // 200 ms timeout passes.
                    await Task.Delay(System.Threading.Timeout.Infinite, cancellationToken);
                    return HttpStatusCode.OK;
                }
            };
            using (BrimetoConnectHttpClient client = RecordingHandler.CreateClient(stalled))
            {
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                    client.UploadFileAsync(Uri, null, new FileUploadRequest { Stream = Content("x"), Name = "x" }, timeout));
            }

            var slowAnswer = new RecordingHandler
            {
                Respond = async (request, cancellationToken) =>
                {
                    // Reading the whole body first lets the content finish sending. The 600 ms
                    // wait after it is three times the timeout, yet the call must still succeed,
                    // which shows the timeout no longer applies once the content is sent.
                    await request.Content.ReadAsStringAsync();
                    await Task.Delay(timeout * 3, cancellationToken);
                    return HttpStatusCode.OK;
                }
            };
            using (BrimetoConnectHttpClient client = RecordingHandler.CreateClient(slowAnswer))
            {
                HttpResponseMessage response = await client.UploadFileAsync(Uri, null, new FileUploadRequest { Stream = Content("x"), Name = "x" }, timeout);
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            }
            // The request left VersionId unset, so no If-Match header should be added.
            Assert.False(slowAnswer.Requests[0].Headers.Contains("If-Match"));
        }

        [Fact]
        public async Task RawUploads_SendTheContentWithProgress()
        {
            var handler = new RecordingHandler();
            var percentages = new List<int>();
            Action<HttpProgressEventArgs> progress = args => percentages.Add(args.ProgressPercentage);
            using (BrimetoConnectHttpClient client = RecordingHandler.CreateClient(handler))
            {
                await client.UploadFileContentAsync(Uri, "token", new FileUploadRequest { Stream = Content("one"), Progress = progress }, Timeout);
                // This overload takes no token, which is why the second request is expected to
                // carry no Authorization header.
                await client.UploadFileContentAsync(Uri, Content("two"), Timeout, progress);
                await client.UploadWithProgressAsync(HttpMethod.Post, Uri, "token", Content("three"), "text/plain", Timeout, progress: progress);
            }

            Assert.Equal(new[] { "one", "two", "three" }, handler.Bodies);
            // Both UploadFileContentAsync overloads send PUT, while UploadWithProgressAsync uses
            // the method it is given, here POST.
            Assert.Equal(new[] { HttpMethod.Put, HttpMethod.Put, HttpMethod.Post }, handler.Requests.Select(request => request.Method));
            Assert.Equal("Bearer token", handler.Requests[0].Headers.Authorization.ToString());
            Assert.Null(handler.Requests[1].Headers.Authorization);
            Assert.Equal("text/plain", handler.Requests[2].Content.Headers.ContentType.MediaType);
            // Exactly three entries are expected, so each of these small uploads must report
            // exactly one progress event, at 100 percent.
            Assert.Equal(new[] { 100, 100, 100 }, percentages);
        }

        [Fact]
        public async Task UploadThumbnailAsync_SendsTheImageDataPart()
        {
            var handler = new RecordingHandler();
            var percentages = new List<int>();
            using (BrimetoConnectHttpClient client = RecordingHandler.CreateClient(handler))
            {
                await client.UploadThumbnailAsync(Uri, "token", Content("png"), "image/png", args => percentages.Add(args.ProgressPercentage));
            }

            // The thumbnail part is named imageData and uses the file name image.jpg, even though
            // its content type is image/png.
            Assert.Contains("Content-Disposition: form-data; name=\"imageData\"; filename=\"image.jpg\"\r\n", handler.Bodies[0]);
            Assert.Contains("Content-Type: image/png\r\n\r\npng\r\n", handler.Bodies[0]);
            Assert.Equal(100, percentages.Last());
        }
    }
}
