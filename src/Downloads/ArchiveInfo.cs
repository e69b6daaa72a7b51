using System;
using System.IO;

namespace Flasher.Downloads
{
    /// <summary>
    /// The image inside a package archive, with its uncompressed size where the archive tells it.
    /// </summary>
    public class ArchiveInfo : IDisposable
    {
        public Stream Contents { get; }

        public long Size { get; }

        public bool HasSize => Size > 0;

        public ArchiveInfo(Stream contents, long size)
        {
            Contents = contents;
            Size = size;
        }

        public void Dispose()
        {
            Contents.Dispose();
        }
    }
}
