using System;
using System.IO;
using System.Net.Http.Handlers;

namespace Brimeto.Connect.Client.Common.IO
{
    /// <summary>
    /// Describes a file to upload.
    /// </summary>
    internal class FileUploadRequest
    {
        /// <summary>
        /// The content of the file.
        /// </summary>
        public Stream Stream { get; set; }

        /// <summary>
        /// The name of the file.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The content type of the file; none is sent when <c>null</c>.
        /// </summary>
        public string ContentType { get; set; }

        /// <summary>
        /// The version the upload replaces, sent as If-Match; none is sent when <c>null</c>.
        /// </summary>
        public string VersionId { get; set; }

        /// <summary>
        /// Called as the content is sent.
        /// </summary>
        public Action<HttpProgressEventArgs> Progress { get; set; }
    }
}
