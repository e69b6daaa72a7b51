using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Flasher.Downloads
{
    /// <summary>
    /// Opens a package with the reader whose extension ends its file name.
    /// </summary>
    public class PackageExtractor
    {
        private readonly IPackageReader[] _readers;

        public PackageExtractor(IPackageReader[] readers)
        {
            _readers = readers;
        }

        public Task<ArchiveInfo> OpenPackage(Package.FileInfo fileInfo, Stream packageStream, CancellationToken cancelToken)
        {
            // The first reader whose extension ends the name wins, so order matters where one
            // extension ends another. Case is ignored, so ".XZ" matches ".xz".
            IPackageReader reader = _readers.FirstOrDefault(r => fileInfo.FileName.EndsWith(r.FileExtension, StringComparison.OrdinalIgnoreCase))
                                    ?? throw new NotSupportedException($"Unsupported package format of file '{fileInfo.FileName}'");
            return reader.ReadPackageArchive(fileInfo, packageStream, cancelToken);
        }
    }
}
