/*
 * Wraps an existing HttpContent so that its bytes pass through a ProgressStream when serialized,
 * and that stream reports to the progress callback. Headers are copied from the inner content when
 * the wrapper is built. The length comes from the inner Content-Length. Disposing the wrapper also
 * disposes the inner content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Handlers;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Brimeto.Connect.Client.Common.IO;

namespace Brimeto.Connect.Client.Common.Http
{

    internal class HttpContentWithProgress : HttpContent
    {
        private readonly HttpContent innerContent;
        private readonly Action<HttpProgressEventArgs> progress;

        public HttpContentWithProgress(HttpContent innerContent, Action<HttpProgressEventArgs> progress)
        {
            this.innerContent = innerContent;
            this.progress = progress;

            // Copying the headers here lets the wrapper carry the inner content's Content-Type and
            // Content-Disposition, since the wrapper is what gets sent.
            innerContent.Headers.CopyTo(Headers);
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            // When the inner content has no Content-Length, the ProgressStream is built without a
            // length.
            ProgressStream progressStream = TryComputeLength(out long length)
                ? new ProgressStream(target: stream, progress: progress, length: length)
                : new ProgressStream(target: stream, progress: progress);

            // Copy content using progress stream wrapper
            return innerContent.CopyToAsync(progressStream, context);
        }

        protected override bool TryComputeLength(out long length)
        {
            if (innerContent.Headers.ContentLength != null)
            {
                length = innerContent.Headers.ContentLength.Value;
                return true;
            }
            length = -1;
            return false;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
                innerContent.Dispose();
        }
    }
}
