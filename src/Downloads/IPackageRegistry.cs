using System;
using System.Threading;
using System.Threading.Tasks;

namespace Flasher.Downloads
{
    /// <summary>
    /// The download server: the package list and the package archives.
    /// </summary>
    public interface IPackageRegistry
    {
        event Action<PackageDownloadProgress>? DownloadProgress;

        Task<Manifest> GetManifest();

        Task<long> GetPackageFileSize(Package package, CancellationToken cancelToken);

        Task<string> DownloadPackage(Package package, string directory, CancellationToken cancelToken);
    }
}
