/*
 * Runs one install for the given InstallParameters: it gets the image through
 * ImageStorageMediator, writes it to the destination drive on a worker thread with
 * IDriveImageWriter, waits, then finds the config volume and writes a RigConfig carrying the farm
 * hash. Progress from both stages is turned into ProgressLabel, ProgressPercentage and
 * IsIndeterminate. Any failure stops the sequence and sets ErrorType and ErrorMessage; success, or
 * a cancel during the image fetch, sets IsFinished. StartWrite calls Reset first, which creates
 * the CancellationTokenSource shared by OnCancel and both stages.
 */
using Serilog;
using System;
using Flasher.Downloads;
using Flasher.Disks;
using Flasher.Helpers;
using Flasher.Helpers.IO;
using Flasher.UI.Exceptions;
using Flasher.UI.Models;
using Flasher.UI.Mediators;
using Flasher.Images;
using System.Threading;
using System.Threading.Tasks;

namespace Flasher.UI.ViewModels
{
    internal class WriteViewModel : BaseViewModel, IPageViewModel
    {
        /// <summary>
        /// Shown before the first progress event and restored by Reset.
        /// </summary>
        private const string PrepareLabel = "Preparing...";

        public bool IsFinished
        {
            get => _isFinished;
            set
            {
                _isFinished = value;
                OnPropertyChanged("IsFinished");
            }
        }

        public ErrorType ErrorType
        {
            get => _errorType;
            set
            {
                _errorType = value;
                OnPropertyChanged("ErrorType");
                OnPropertyChanged("HasError");
            }
        }

        /// <summary>
        /// Derived from ErrorType, whose setter raises this change too.
        /// </summary>
        public bool HasError => ErrorType != ErrorType.NoError;

        private string _progressLabel = PrepareLabel;

        public string? ErrorMessage
        {
            get => _errorMessage;
            set
            {
                _errorMessage = value;
                OnPropertyChanged("ErrorMessage");
            }
        }

        public int ProgressPercentage
        {
            get => _progressPercentage;
            set
            {
                _progressPercentage = value;
                OnPropertyChanged("ProgressPercentage");
            }
        }

        public bool IsIndeterminate
        {
            get => _isIndeterminate;
            set
            {
                _isIndeterminate = value;
                OnPropertyChanged("IsIndeterminate");
            }
        }

        public string ProgressLabel
        {
            get => _progressLabel;
            set
            {
                _progressLabel = value;
                OnPropertyChanged("ProgressLabel");
            }
        }

        /// <summary>
        /// Starts true so the image fetch can be canceled.
        /// </summary>
        private bool _canCancel = true;
        public bool CanCancel
        {
            get => _canCancel;
            set
            {
                _canCancel = value;
                OnPropertyChanged("CanCancel");
            }
        }

        /// <summary>
        /// Raised only through FinishCommand; StartWrite never raises it itself.
        /// </summary>
        public event Action? Finished;

        public RelayCommand CancelCommand { get; }

        public RelayCommand FinishCommand { get; }

        private readonly ImageStorageMediator _imageStorageMediator;
        private readonly IDriveImageWriter _driveImageWriter;
        private readonly IDriveManager _driveManager;
        private readonly ILogger _logger;
        private bool _isFinished;
        private int _progressPercentage;
        private bool _isIndeterminate;
        private ErrorType _errorType;
        private string? _errorMessage;
        private InstallParameters? _installParams;
        private CancellationTokenSource? _cancellationTokenSource;

        public WriteViewModel(
            ILogger logger,
            IDriveManager driveManager,
            ImageStorageMediator storageMediator,
            IDriveImageWriter driveImageWriter)
        {
            CancelCommand = new RelayCommand(_ => OnCancel());
            FinishCommand = new RelayCommand(_ => Finished?.Invoke());

            _logger = logger;
            _driveImageWriter = driveImageWriter;
            _driveManager = driveManager;
            _imageStorageMediator = storageMediator;

            // Handles fetch-stage progress. The percentage is computed only when progress is
            // determinate, multiplying before dividing: 250 of 1000 gives 250 * 100 / 1000 = 25.
            // During indeterminate progress the last percentage is kept.
            _imageStorageMediator.ProgressChange += progress =>
            {
                IsIndeterminate = progress.IsIndeterminate;
                if (!progress.IsIndeterminate)
                {
                    ProgressPercentage = (int) (progress.CurrentCount * 100 / progress.TotalCount);
                }

                switch (progress.Operation)
                {
                    case ImageStorageMediator.OperationType.Downloading:
                        if (progress.IsIndeterminate)
                        {
                            ProgressLabel = "Downloading image...";
                        }
                        else
                        {
                            // Byte counts are shown through FormatByteSize for both current and
                            // total sizes.
                            ProgressLabel = "Downloading image (" + progress.CurrentCount.FormatByteSize() + " / " + progress.TotalCount.FormatByteSize() + ")";
                        }
                        break;
                    case ImageStorageMediator.OperationType.Validating:
                        ProgressLabel = "Checking file hash...";
                        break;
                    case ImageStorageMediator.OperationType.Extracting:
                        if (progress.IsIndeterminate)
                        {
                            ProgressLabel = "Extracting image...";
                        }
                        else
                        {
                            ProgressLabel = "Extracting image (" + progress.CurrentCount.FormatByteSize() + " / " +
                                            progress.TotalCount.FormatByteSize() + ")";
                        }

                        break;
                    // Operations not listed get a generic label.
                    default:
                        ProgressLabel = "Working...";
                        break;
                }
            };
        }

        /// <summary>
        /// Because the method is async void, callers cannot await or catch it, so every outcome is
        /// reported through ErrorType, ErrorMessage and IsFinished. Reset must come first, since
        /// the token used below comes from it.
        /// </summary>
        public async void StartWrite(InstallParameters installParams)
        {
            Reset();
            Downloads.ImageFile imageFile;

            _logger.Information("Selected package {FileName}", installParams.Package.File.FileName);
            _installParams = installParams;

            // The catch blocks go from specific to general. WebException must stay above
            // Exception, or download failures would be reported as ExtractError.
            try
            {
                imageFile = await _imageStorageMediator.GetPackageImage(installParams.Package, _cancellationTokenSource.Token);
            }
            catch (NetworkOfflineException e)
            {
                _logger.Error(e, "Unable to download image, no internet");
                ErrorType = ErrorType.NoInternetError;
                ErrorMessage = e.Message;
                return;
            }
            catch (InsufficientSpaceException e)
            {
                _logger.Error(e, "Not enough space on drive {DriveLetter}, cannot download file", e.Destination);
                ErrorType = ErrorType.InsufficientSpaceError;
                ErrorMessage = e.Message;
                return;
            }
            catch (Downloads.HashSumMismatchException e)
            {
                _logger.Error(e, "Image hash mismatch");
                ErrorType = ErrorType.ImageVerifyError;
                ErrorMessage = e.Message;
                return;
            }
            catch (System.Net.WebException e)
            {
                ErrorType = ErrorType.DownloadError;
                // Appends the inner message in parentheses when there is one, giving "outer
                // (inner)".
                ErrorMessage = e.InnerException == null ? e.Message : e.Message + " (" + e.InnerException.Message + ")";
                _logger.Error(e, "Failed to get download image");
                return;
            }
            catch (OperationCanceledException)
            {
                // A cancel here is not an error. The run ends as finished, and CanCancel, which
                // OnCancel cleared, is set back to true.
                _logger.Information("Operation was canceled by user");
                IsFinished = true;
                CanCancel = true;
                return;
            }
            catch (Exception e)
            {
                // Any other failure while getting the image is reported as ExtractError.
                ErrorType = ErrorType.ExtractError;
                ErrorMessage = e.Message;
                _logger.Error(e, "Failed to get firmware image");
                return;
            }

            try
            {
                // From here the run counts as not cancelable. An OperationCanceledException from
                // the write lands in the catch below as WriteError.
                CanCancel = false;

                // Only the Write operation is determinate. For example, 512 MiB written of 2048
                // MiB gives 512 * 100 / 2048 = 25 percent.
                var progressReporter = new SynchronousProgress<WriteProgress>(progress =>
                {
                    IsIndeterminate = progress.Operation != WriteProgress.OperationType.Write;

                    switch (progress.Operation)
                    {
                        case WriteProgress.OperationType.LockDrive:
                            ProgressLabel = "Locking drive...";
                            break;
                        case WriteProgress.OperationType.OpenDrive:
                            ProgressLabel = $"Opening drive '{installParams.DestinationDrive}'...";
                            break;
                        case WriteProgress.OperationType.Write:
                            ProgressLabel = "Writing image (" + progress.BytesWritten.FormatByteSize() + " / " + progress.TotalBytes.FormatByteSize() + ")";
                            ProgressPercentage = (int) (progress.BytesWritten * 100 / progress.TotalBytes);
                            break;
                        // Unknown operations show the enum member name.
                        default:
                            ProgressLabel = progress.Operation.ToString();
                            break;
                    }
                });

                // We should not block UI thread
                await Task.Run(() =>
                {
                    _driveImageWriter.WriteImage(installParams.DestinationDrive, imageFile, progressReporter,
                        _cancellationTokenSource.Token);
                });

                // The image stream is closed after a successful write. A failure to close is only
                // logged and does not fail the run.
                Actions.LogOnError(_logger, imageFile.Stream.Dispose, "Warning: failed to close image stream");
            }
            catch (Exception ex)
            {
                // Any write failure, a cancel included, becomes WriteError, and the stream is
                // still closed before returning.
                ErrorType = ErrorType.WriteError;
                ErrorMessage = ex.Message;
                _logger.Error(ex, "Failed to write image: {Message}", ex.Message);
                Actions.LogOnError(_logger, imageFile.Stream.Dispose, "Warning: failed to close image stream");
                return;
            }

            try
            {
                // Delay 5 secs for Windows to re-read partition table/etc.
                await Task.Delay(5000);
                // The RigConfig carries only the farm hash from the wizard.
                await WriteDiskConfig(installParams.DestinationDrive, new RigConfig
                {
                    FarmHash = installParams.FarmHash
                });
                _logger.Information("Write completed successfully!");
                // IsFinished is set only after the rig config is written.
                IsFinished = true;
            }
            catch (Exception e)
            {
                // The image is already on the drive at this point; only the config step failed.
                ErrorType = ErrorType.ConfigWriteError;
                ErrorMessage = e.Message;
                _logger.Error(e, "Failed to write rig config");
            }
        }

        /// <summary>
        /// Looks up the config volume through Actions.RetryAsync with a count of 3 and a delay of
        /// 2000. A null mount point then becomes a DriveException, which StartWrite reports as
        /// ConfigWriteError.
        /// </summary>
        private async Task WriteDiskConfig(Drive drive, RigConfig config)
        {
            ProgressLabel = "Looking for config volume...";
            IsIndeterminate = true;

            _logger.Information("Looking for HIVE rig config volume...");
            var mountPoint = await Actions.RetryAsync(_logger, () => _driveManager.FindRigConfigVolumeAsync(drive, true), 3, delay:2000);
            if (mountPoint == null)
            {
                throw new DriveException(drive, "Failed to find rig config volume on written drive");
            }

            ProgressLabel = "Writing rig config...";
            await _driveImageWriter.WriteRigConfig(config, mountPoint);
        }

        /// <summary>
        /// Replaces the token source on each run, so a cancel from an earlier run does not affect
        /// the new one.
        /// </summary>
        private void Reset()
        {
            IsFinished = false;
            CanCancel = true;
            ProgressLabel = PrepareLabel;
            ErrorType = ErrorType.NoError;
            _installParams = null;
            _cancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// CanCancel is cleared at once. If the fetch then ends in OperationCanceledException,
        /// StartWrite sets it back to true along with IsFinished.
        /// </summary>
        private void OnCancel()
        {
            CanCancel = false;
            _cancellationTokenSource.Cancel();
        }
    }
}
