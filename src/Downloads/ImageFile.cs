using System.IO;

namespace Flasher.Downloads
{
    /// <summary>
    /// An extracted image; the receiver owns Stream.
    /// </summary>
    public class ImageFile
    {
        public long Size { get; set; }

        public Stream Stream { get; set; } = Stream.Null;
    }
}
