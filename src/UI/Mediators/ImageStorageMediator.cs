/*
 * Returns a package's disk image from local storage, downloading it first when it is not cached. A
 * cache miss needs a connection, enough free space in the temp directory, a download, an MD5
 * check, then extraction into storage and deletion of the downloaded archive. ProgressChange
 * reports each stage. Download byte counts are forwarded from the registry's own progress event,
 * which is subscribed in the constructor. Hash validation runs through Task.Run, so some
 * ProgressChange calls may arrive on a thread-pool thread.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Flasher.Disks;
using Flasher.Downloads;
using Flasher.Helpers.Extensions;
using Flasher.Helpers.IO;
using Flasher.Helpers.Net;
using Serilog;
using Serilog.Events;

namespace Flasher.UI.Mediators
{
    public class ImageStorageMediator
    {
        /// <summary>
        /// When IsIndeterminate is set, the counts are left at 0 because no total is known.
        /// </summary>
        public class ImageFetchProgress
        {
            public OperationType Operation { get; set; }
            public long TotalCount { get; set; }
            public long CurrentCount { get; set; }
            
            public bool IsIndeterminate { get; set; }
        }

        public enum OperationType
        {
            None,
            Downloading,
            Validating,
            Extracting
        }

        public event Action<ImageFetchProgress> ProgressChange;

        private readonly IPackageRegistry _packageRegistry;
        private readonly IPackageStorage _packageStorage;
        private readonly IDriveManager _driveManager;
        private readonly ILogger _logger;
        
        private readonly string _tempDir;

        public ImageStorageMediator(
            ILogger logger,
            IPackageRegistry packageRegistry,
            IPackageStorage packageStorage,
            IDriveManager driveManager,
            string tempDir)
        {
            _tempDir = tempDir;
            _logger = logger;
            _packageRegistry = packageRegistry;
            _packageStorage = packageStorage;
            _driveManager = driveManager;
            // The subscription stays attached to the registry for as long as the registry lives.
            // Every registry progress event, whichever call caused it, becomes a Downloading
            // report.
            _packageRegistry.DownloadProgress += e =>
            {
                ProgressChange?.Invoke(new ImageFetchProgress
                {
                    Operation = OperationType.Downloading,
                    TotalCount = e.TotalBytesToReceive,
                    CurrentCount = e.BytesReceived
                });
            };
        }

        /// <summary>
        /// Failures propagate to the caller: NetworkOfflineException, space-check and download
        /// errors, HashSumMismatchException and cancellation.
        /// </summary>
        public async Task<ImageFile?> GetPackageImage(Package package, CancellationToken cancelToken)
        {
            var imageName = package.File.ImageFileName;
            // The cache is checked before connectivity, so cached images are still served while
            // offline.
            if (await _packageStorage.HasImage(imageName))
            {
                _logger.Information("Found image {ImageName} in cache", imageName);
                return _packageStorage.GetImage(imageName);
            }

            if (!NetworkState.IsInternetAvailable())
            {
                throw new Exceptions.NetworkOfflineException();
            }
            
            _logger.Information("Image {ImageName} not cached, downloading...", imageName);
            ProgressChange?.Invoke(new ImageFetchProgress
            {
                Operation = OperationType.Downloading,
                IsIndeterminate = true
            });

            await CheckFreeSpaceForPackage(package, cancelToken);
            var downloadedFilePath = await _packageRegistry.DownloadPackage(package, _tempDir, cancelToken);

            // The token only stops the hashing task from starting; once started, hashing runs to
            // the end.
            await Task.Run(() => CheckFileHash(downloadedFilePath, package.File.Md5), cancelToken); 
            
            ProgressChange?.Invoke(new ImageFetchProgress
            {
                Operation = OperationType.Extracting,
                IsIndeterminate = true
            });

            _logger.Information("Extracting image from '{DownloadedFilePath}'...", downloadedFilePath);

            // Opened for asynchronous reads with a 4096-byte buffer, allowing other readers while
            // extraction reads it.
            using (var archiveStream = new FileStream(downloadedFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true))
            {
                var progress = new SynchronousProgress<FileProgress>(fileProgress => {
                    ProgressChange?.Invoke(new ImageFetchProgress
                    {
                        Operation = OperationType.Extracting,
                        TotalCount = fileProgress.TotalBytes,
                        CurrentCount = fileProgress.ProcessedBytes
                    });
                });
                // Storage is then read under the name SaveImage returns, not the one from the
                // package file.
                imageName = await _packageStorage.SaveImage(package.File, archiveStream, progress, cancelToken);
            }

            _logger.Information("Extracted and cached image '{ImageName}'", imageName);

            // Reached only after a successful save, so an archive whose extraction throws stays in
            // the temp directory.
            await Task.Run(() => File.Delete(downloadedFilePath), cancelToken);
            return _packageStorage.GetImage(imageName);
        }

        private async Task CheckFreeSpaceForPackage(Package pkg, CancellationToken cancelToken)
        {
            var fileSize = await _packageRegistry.GetPackageFileSize(pkg, cancelToken);
            // A size of 0 is taken to mean unknown, so no space check is made.
            if (fileSize == 0)
            {
                _logger.Warning("Cannot check file length, skipping");
                return;
            }
            _driveManager.CheckAvailableSpace(_tempDir, fileSize);
        }
        
        private void CheckFileHash(string filePath, string expectHash)
        {
            _logger.Debug("Computing hash of file '{FilePath}'", filePath);
            ProgressChange?.Invoke(new ImageFetchProgress
            {
                Operation = OperationType.Validating,
                IsIndeterminate = true,
            });

            string hexHash;
            using (var md5 = MD5.Create())
            using (var fileStream = File.OpenRead(filePath))
            {
                // Lower-case hex is compared with expectHash exactly, so an expected hash in upper
                // case never matches.
                hexHash = md5.ComputeHash(fileStream).ToHexString(Casing.Lower);
            }

            if (hexHash != expectHash)
            {
                // Deletes the bad download before throwing, so a corrupt archive is not kept.
                File.Delete(filePath);
                throw new HashSumMismatchException($"File hash sum mismatch, expected '{expectHash}' but got '{hexHash}'");
            }
        }
    }
}
