namespace Flasher.Helpers.IO
{
    /// <summary>
    /// A plain holder; nothing here keeps ProcessedBytes within TotalBytes.
    /// </summary>
    public class FileProgress
    {
        public long ProcessedBytes { get; set; }
        public long TotalBytes { get; set; }
    }
}
