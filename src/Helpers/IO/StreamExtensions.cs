using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Flasher.Helpers.IO
{
    public static class StreamExtensions
    {
        /// <summary>
        /// Copies to the end of the source, reporting (bytes copied so far, totalBytes) after each buffer.
        /// </summary>
        public static async Task CopyToAsync(this Stream source, long totalBytes, Stream destination, int bufferSize, IProgress<KeyValuePair<long, long>> progress, CancellationToken cancelToken)
        {
            var buffer = new byte[bufferSize];
            long copied = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancelToken)) > 0)
            {
                await destination.WriteAsync(buffer, 0, read, cancelToken);
                copied += read;
                progress.Report(new KeyValuePair<long, long>(copied, totalBytes));
            }
        }
    }
}
