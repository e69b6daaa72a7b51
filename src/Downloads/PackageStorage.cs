/*
 * Keeps a cached XML manifest and downloaded disk images under a fixed subdirectory of the given
 * storage path. The manifest is read and written whole with XmlSerializer, and a missing manifest
 * file reads as null. Every image method first resolves its name through GetImageFilePath, which
 * rejects names that would land outside the downloads folder. SaveImage deletes any old copy,
 * streams the package through the extractor into the file with progress reporting, and removes the
 * partial file if anything throws.
 */
using Flasher.Disks;
using Flasher.Helpers.Extensions;
using Flasher.Helpers.IO;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace Flasher.Downloads
{
    public class PackageStorage : IPackageStorage
    {
        private const string StorageDirectoryName = "FenraTec";
        private const string DownloadsCacheDirectory = "Downloads";
        private const string VersionFileName = "VERSIONS.xml";
        private const string ImageExtension = ".img";
        /// <summary>
        /// Used both as the read buffer for opened images and as the chunk size for extraction
        /// copies.
        /// </summary>
        private const int DefaultBufferSize = 81920; // 80KB

        private readonly string _storagePath;
        private readonly string _manifestPath;
        private readonly string _downloadsPath;
        private readonly ILogger _logger;
        private readonly PackageExtractor _packageExtractor;
        private readonly IDriveManager _driveManager;

        public PackageStorage(ILogger logger, IDriveManager driveManager, string storagePath, PackageExtractor packageExtractor)
        {
            _logger = logger;
            _driveManager = driveManager;
            // The other two paths are built from this root, so the manifest sits beside the
            // Downloads folder rather than inside it.
            _storagePath = Path.Combine(storagePath, StorageDirectoryName);
            _manifestPath = Path.Combine(_storagePath, VersionFileName);
            _downloadsPath = Path.Combine(_storagePath, DownloadsCacheDirectory);
            _packageExtractor = packageExtractor;
        }

        public async Task<Manifest> GetManifest()
        {
            // The existence probe runs on the thread pool, and a missing manifest yields null
            // instead of an exception.
            if (!(await Task.Run(() => File.Exists(_manifestPath))))
                return null;

            var serializer = new XmlSerializer(typeof(Manifest));

            using (var stream = new FileStream(_manifestPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true))
            using (var reader = XmlReader.Create(stream))
                return (Manifest)serializer.Deserialize(reader);
        }

        public async Task SaveManifest(Manifest manifest)
        {
            // Only the root is created here; SaveImage creates the Downloads subfolder when it is
            // first needed.
            if (!Directory.Exists(_storagePath))
                Directory.CreateDirectory(_storagePath);

            var formatter = new XmlSerializer(typeof(Manifest));
            // FileMode.Create truncates an existing manifest, so each save replaces the whole
            // file.
            using (var fs = new FileStream(_manifestPath, FileMode.Create, FileAccess.Write, FileShare.Write, 4096, FileOptions.Asynchronous))
            using (var writer = XmlWriter.Create(fs, new XmlWriterSettings { Indent = true, Async = true }))
            {
                await Task.Run(() => formatter.Serialize(writer, manifest));
                _logger.Information("Cached a new manifest at '{ManifestPath}'", _manifestPath);
            }
        }

        private string GetImageFilePath(string imageFileName)
        {
            // Trailing separators are trimmed and exactly one is added back, so the prefix check
            // below matches only paths inside the folder; a sibling such as "Downloads2" would
            // otherwise pass StartsWith.
            var basePath = Path.GetFullPath(_downloadsPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var imageFilePath = Path.Combine(_downloadsPath, imageFileName);
            // GetFullPath resolves ".." segments, so a name like "..\VERSIONS.xml" resolves
            // outside the folder and throws ArgumentException; the case-insensitive comparison
            // matches Windows paths.
            if (!Path.GetFullPath(imageFilePath).StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException($"Image file name '{imageFileName}' points outside the downloads directory", nameof(imageFileName));
            return imageFilePath;
        }

        public async Task<bool> HasImage(string imageFileName)
        {
            var imageFilePath = GetImageFilePath(imageFileName);
            return await Task.Run(() => File.Exists(imageFilePath));
        }

        public ImageFile GetImage(string imageFileName)
        {
            var imageFilePath = GetImageFilePath(imageFileName);

            _logger.Debug("Looking for local image file '{ImageFilePath}'...", imageFileName);

            var fileInfo = new FileInfo(imageFilePath);
            // The open stream is handed to the caller inside ImageFile, and disposing it is the
            // caller's responsibility.
            var stream = new FileStream(imageFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, DefaultBufferSize, true);
            return new ImageFile
            {
                Size = fileInfo.Length,
                Stream = stream
            };
        }

        public async Task<string> SaveImage(Package.FileInfo fileInfo, Stream sourcePackage, IProgress<FileProgress> progress, CancellationToken cancelToken)
        {
            var imageFileName = fileInfo.ImageFileName;

            if (!Directory.Exists(_downloadsPath))
                await Task.Run(() => Directory.CreateDirectory(_downloadsPath), cancelToken);

            var fullFilePath = GetImageFilePath(imageFileName);
            // Removing the old image first means the OpenOrCreate below starts from an empty file
            // with no leftover bytes.
            if (File.Exists(fullFilePath))
                await Task.Run(() => File.Delete(fullFilePath), cancelToken);

            // Cancellation is checked once more before the output file is opened.
            cancelToken.ThrowIfCancellationRequested();

            try
            {
                _logger.Information("Extracting image from archive to '{ImageFilePath}'...", fullFilePath);
                using (FileStream outputFile = new FileStream(fullFilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write, DefaultBufferSize, FileOptions.Asynchronous))
                using (var archive = await _packageExtractor.OpenPackage(fileInfo, sourcePackage, cancelToken))
                    await ExtractImage(archive, outputFile, progress, cancelToken);
            }
            catch (Exception)
            {
                // On any failure, including cancellation, the partial file is deleted and the
                // original exception is rethrown.
                _logger.Information("Error during image extraction, deleting temporary file {FileName} from storage", fullFilePath);
                File.Delete(fullFilePath);
                throw;
            }

            // Returns the name taken from fileInfo, not the full path.
            return imageFileName;
        }

        private async Task ExtractImage(ArchiveInfo archiveInfo, Stream destination, IProgress<FileProgress> progress, CancellationToken cancelToken)
        {
            // Without a known size there is no total to report progress against and no free-space
            // check, so the contents are copied plainly.
            if (!archiveInfo.HasSize)
            {
                _logger.Warning("Archive doesn't contain uncompressed size information, extract progress won't be reported");
                await archiveInfo.Contents.CopyToAsync(destination, DefaultBufferSize, cancelToken);
                return;
            }

            _logger.Information("Successfully read archive contents size ({SizeBytes} bytes)", archiveInfo.Size);
            // Free space is checked against the uncompressed size before any bytes are written.
            _driveManager.CheckAvailableSpace(_downloadsPath, archiveInfo.Size);

            // Converts the copy loop's (processed, total) pair into FileProgress; a null progress
            // is tolerated by the conditional call.
            var progressSync = new SynchronousProgress<KeyValuePair<long, long>>(args => 
            {
                progress?.Report(new FileProgress
                {
                    ProcessedBytes = args.Key,
                    TotalBytes = args.Value
                });
            });

            _logger.Debug("Extracting archive...");

            // This size-aware CopyToAsync overload reports progress through progressSync, which
            // invokes the callback directly as each chunk is copied.
            await archiveInfo.Contents.CopyToAsync(archiveInfo.Size, destination, DefaultBufferSize, progressSync, cancelToken);
        }
    }
}
