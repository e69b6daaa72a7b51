using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Flasher.Downloads
{
    public interface IPackageReader
    {
        /// <summary>
        /// The archive extension this reader takes, e.g. ".xz".
        /// </summary>
        string FileExtension { get; }

        Task<ArchiveInfo> ReadPackageArchive(Package.FileInfo fileInfo, Stream fileStream, CancellationToken cancelToken);
    }
}
