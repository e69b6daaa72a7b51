using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Flasher.Helpers.IO;

namespace Flasher.Downloads
{
    /// <summary>
    /// The local cache of the package list and of extracted images.
    /// </summary>
    public interface IPackageStorage
    {
        Task<Manifest> GetManifest();

        Task SaveManifest(Manifest manifest);

        Task<bool> HasImage(string imageFileName);

        ImageFile GetImage(string imageFileName);

        Task<string> SaveImage(Package.FileInfo fileInfo, Stream sourcePackage, IProgress<FileProgress> progress, CancellationToken cancelToken);
    }
}
