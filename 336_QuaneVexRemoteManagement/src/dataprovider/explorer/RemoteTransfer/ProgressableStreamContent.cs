/*
 * Wraps another HttpContent so its body is copied to the request stream in fixed-size chunks while
 * a callback receives the bytes sent so far and the total length. The wrapped content's headers
 * are copied at construction, so the outer content advertises the same type and length.
 * SerializeToStreamAsync reads the wrapped stream, reports after each read, then writes and
 * flushes that chunk.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
namespace QuaneVex.RemoteManagement.DataProvider.explorer.RemoteTransfer
{
    /// <summary>
    /// Implements a <see cref="HttpContent"/> that wraps stream content to notify about the progression during the POST operation.
    /// </summary>
    class ProgressableStreamContent : HttpContent
    {
        /// <summary>
        /// 4096 * 5 = 20480 bytes per read unless a size is given.
        /// </summary>
        private const int defaultBufferSize = 4096 * 5;
        private HttpContent content;

        private int bufferSize;

        private Action<long, long> progress;
        
        public ProgressableStreamContent(HttpContent content, Action<long, long> progress) : this(content, defaultBufferSize, progress)
        {
        }
        public ProgressableStreamContent(HttpContent content, int bufferSize, Action<long, long> progress)
        {
            if (content == null)
                throw new ArgumentNullException("content");
            if (bufferSize <= 0)
                throw new ArgumentOutOfRangeException("bufferSize");

            this.content = content;
            this.bufferSize = bufferSize;
            this.progress = progress;
            // Copies the wrapped headers, such as Content-Type and Content-Length, so the request
            // describes the real body.
            foreach (var h in content.Headers)
                this.Headers.Add(h.Key, h.Value);
        }
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            return Task.Run(async () =>
            {
                var buffer = new Byte[this.bufferSize];
                long size;
                // When the wrapped length is unknown, size stays 0, so the callback receives 0 as
                // the total.
                TryComputeLength(out size);

                var uploaded = 0;

                using (var sinput = await content.ReadAsStreamAsync())
                {
                    while (true)
                    {
                        var length = sinput.Read(buffer, 0, buffer.Length);
                        if (length <= 0) break;

                        uploaded += length;
                        // Progress is reported as soon as a chunk is read, before it is written;
                        // for a 50000-byte body the callback sees 20480, 40960, 50000.
                        progress?.Invoke((long)uploaded, size);

                        stream.Write(buffer, 0, length);                        
                        stream.Flush();

                    }
                }
                stream.Flush();
            });
        }

        protected override bool TryComputeLength(out long length)
        {
            // Reports a known length only when the wrapped Content-Length is present, so a missing
            // one lets the request fall back to chunked transfer.
            length = content.Headers.ContentLength.GetValueOrDefault();
            return content.Headers.ContentLength.HasValue;
        }

        /// <summary>
        /// Disposing this wrapper also disposes the wrapped content, so the wrapper owns it once
        /// constructed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                content.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
