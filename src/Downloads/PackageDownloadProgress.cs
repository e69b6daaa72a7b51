namespace Flasher.Downloads
{
    /// <summary>
    /// A package download's progress; TotalBytesToReceive is -1 where the server does not tell the length.
    /// </summary>
    public class PackageDownloadProgress
    {
        public long BytesReceived { get; set; }
        public long TotalBytesToReceive { get; set; }
    }
}
