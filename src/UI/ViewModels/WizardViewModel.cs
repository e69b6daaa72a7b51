/*
 * Moves CurrentStep through WizardStep values, checking each page before it advances, and raises
 * Finished with InstallParameters built from the selections on the target device page. Packages
 * arrive asynchronously: FetchPackages marks loading and asks PackageRegistryMediator, whose
 * PackageListChange and PackageListDownloadError events set Packages, LoadStatus and LoadError.
 * Drives come from IDriveManager when the farm hash page is passed, on rescan, and on device
 * changes while the target device page is shown. Reset sets the first step, the default farm hash
 * and the BootImage type, which may start a fetch.
 */
using Flasher.Disks;
using Flasher.Downloads;
using Flasher.Images;
using Flasher.Helpers;
using Flasher.UI.Models;
using Flasher.UI.Mediators;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Flasher.UI.ViewModels
{
    internal class WizardViewModel : BaseViewModel, IPageViewModel
    {
        /// <summary>
        /// Raised when the target device page is confirmed, with a new InstallParameters holding
        /// the current selections.
        /// </summary>
        public delegate void FinishEventHandler(InstallParameters parameters);
        public event FinishEventHandler? Finished;

        private string _farmHash;
        /// <summary>
        /// Each assignment, including the one in Reset, revalidates the value and marks it dirty.
        /// FarmHashValid has no notifying setter of its own, so this setter raises its change.
        /// </summary>
        public string FarmHash
        {
            get => _farmHash;
            set
            {
                _farmHash = value;
                FarmHashValid = Validation.FarmHashValid(value);
                FarmHashDirty = true;
                OnPropertyChanged("FarmHash");
                OnPropertyChanged("FarmHashValid");
            }
        }

        public InstallationType InstallationType { get; set; }

        /// <summary>
        /// Lower bound for GoBackCommand, and the step that Reset and the last page return to.
        /// </summary>
        private const WizardStep FirstStep = WizardStep.ImageVersion;
        private const WizardStep LastStep = WizardStep.TargetDevice;
        private WizardStep _currentStep;
        public WizardStep CurrentStep
        {
            get => _currentStep;
            set
            {
                _currentStep = value;
                OnPropertyChanged("CurrentStep");
            }
        }

        /// <summary>
        /// Counts every name declared in WizardStep, so adding a member to the enum changes the
        /// count.
        /// </summary>
        public int StepsCount => Enum.GetNames(typeof(WizardStep)).Length;

        /// <summary>
        /// Starts as Loading so the package page shows progress before the first list event
        /// arrives.
        /// </summary>
        private LoadStatus _loadStatus = LoadStatus.Loading;
        public LoadStatus LoadStatus
        {
            get => _loadStatus;
            set
            {
                _loadStatus = value;
                OnPropertyChanged("LoadStatus");
                // HasError and IsPackagesReady are computed from LoadStatus, so their change is
                // raised here as well.
                OnPropertyChanged("HasError");
                OnPropertyChanged("IsPackagesReady");
            }
        }

        private string? _loadError;
        public string? LoadError
        {
            get => _loadError;
            set
            {
                _loadError = value;
                OnPropertyChanged("LoadError");
                OnPropertyChanged("HasError");
                OnPropertyChanged("IsPackagesReady");
            }
        }

        /// <summary>
        /// LoadedError, which is an error while an earlier list is still held, makes both this and
        /// HasError false. Only Loaded and Error set them.
        /// </summary>
        public bool IsPackagesReady => LoadStatus == LoadStatus.Loaded;

        public bool HasError => LoadStatus == LoadStatus.Error;

        private ObservableCollection<Package>? _packages;
        public ObservableCollection<Package>? Packages
        {
            get => _packages;
            set
            {
                _packages = value;
                OnPropertyChanged("Packages");
                OnPropertyChanged("IsPackagesReady");
            }
        }

        /// <summary>
        /// True once any list is assigned, even an empty one.
        /// </summary>
        public bool ShowPackagesList => _packages != null;

        private Package? _selectedPackage;
        public Package? SelectedPackage
        {
            get => _selectedPackage;
            set
            {
                _selectedPackage = value;
                OnPropertyChanged("SelectedPackage");
            }
        }

        public bool FarmHashValid { get; private set; }

        private bool _farmHashDirty;
        public bool FarmHashDirty
        {
            get => _farmHashDirty;
            private set
            {
                _farmHashDirty = value;
                OnPropertyChanged("FarmHashDirty");
            }
        }

        private ObservableCollection<Drive>? _drives;
        public ObservableCollection<Drive>? Drives
        {
            get => _drives;
            set
            {
                _drives = value;
                // Picks the first drive, or null for an empty or null list, so the selection never
                // points at a drive from an earlier scan.
                SelectedDrive = _drives?.FirstOrDefault();
                OnPropertyChanged("Drives");
            }
        }

        private Drive? _selectedDrive;
        public Drive? SelectedDrive
        {
            get => _selectedDrive;
            set
            {
                _selectedDrive = value;
                OnPropertyChanged("SelectedDrive");
            }
        }

        private RelayCommand? _selectImageTypeCommand;
        /// <summary>
        /// Created on first access and cached. Any argument that is not an InstallationType throws
        /// before any state changes.
        /// </summary>
        public RelayCommand SelectImageTypeCommand => _selectImageTypeCommand ?? (_selectImageTypeCommand = new RelayCommand(arg =>
        {
            if (!(arg is InstallationType)) {
                throw new ArgumentException($"Invalid argument type: {arg.GetType()}", nameof(arg));
            }

            InstallationType = (InstallationType) arg;
            _logger.Information("Selected image type: {InstallType}", InstallationType);

            // Reset runs this command right after moving to FirstStep.
            if (CurrentStep != FirstStep)
            {
                CurrentStep++;
            }

            // A fetch starts only when no packages are held (null or empty). A list already loaded
            // is reused across resets, while RefreshPackagesCommand always fetches.
            if ((Packages?.Count ?? 0) == 0)
            {
                FetchPackages();
            }
        }));

        private RelayCommand? _refreshPackagesCommand;
        public RelayCommand RefreshPackagesCommand => _refreshPackagesCommand ?? (_refreshPackagesCommand = new RelayCommand(_ =>
        {
            FetchPackages();
        }));


        private RelayCommand? _rescanDrivesCommand;
        /// <summary>
        /// Rescans on demand. The DeviceChange handler in the constructor does the same
        /// automatically, but only on the target device page.
        /// </summary>
        public RelayCommand RescanDrivesCommand => _rescanDrivesCommand ?? (_rescanDrivesCommand = new RelayCommand(_ =>
        {
            LoadDrives();
        }));


        private RelayCommand? _goBackCommand;
        public RelayCommand GoBackCommand => _goBackCommand ?? (_goBackCommand = new RelayCommand(_ =>
        {
            // Going back stops at the first step.
            if (_currentStep <= FirstStep)
            {
                return;
            }

            CurrentStep--;
        }));


        private RelayCommand? _nextStepCommand;
        public RelayCommand NextStepCommand => _nextStepCommand ?? (_nextStepCommand = new RelayCommand(_ =>
        {
            GoNextStep();
        }));

        private readonly ILogger _logger;

        private readonly IDriveManager _driveManager;
        private readonly PackageRegistryMediator _packageRegistryMediator;
        private string _defaultFarmHash = "";

        /// <summary>
        /// Handlers are attached once here, and package results and device changes reach this
        /// instance through them.
        /// </summary>
        public WizardViewModel(ILogger logger, IDriveManager driveManager, PackageRegistryMediator packageRegistryMediator)
        {
            this._logger = logger;
            this._driveManager = driveManager;
            this._packageRegistryMediator = packageRegistryMediator;

            _packageRegistryMediator.PackageListChange += this.OnPackageListUpdate;
            _packageRegistryMediator.PackageListDownloadError += this.OnListDownloadError;

            // A device change reloads drives only on the target device page. On other pages the
            // list is rebuilt when GoNextStep leaves the farm hash page.
            driveManager.DeviceChange += () =>
            {
                if (CurrentStep == WizardStep.TargetDevice)
                {
                    LoadDrives();
                }
            };
        }

        /// <summary>
        /// Only stores the value; it reaches FarmHash on the next Reset.
        /// </summary>
        public void SetDefaultFarmHash(string newValue) => _defaultFarmHash = newValue;
        
        /// <summary>
        /// Order matters. CurrentStep goes to FirstStep first so the image type command below does
        /// not advance. FarmHashDirty is cleared after FarmHash because the FarmHash setter marks
        /// it dirty.
        /// </summary>
        public void Reset()
        {
            CurrentStep = FirstStep;
            FarmHash = _defaultFarmHash;
            FarmHashDirty = false;
            SelectImageTypeCommand.Execute(InstallationType.BootImage);
        }

        /// <summary>
        /// Clears an old error before the request. Results arrive later through OnPackageListUpdate
        /// or OnListDownloadError.
        /// </summary>
        private void FetchPackages()
        {
            LoadStatus = LoadStatus.Loading;
            LoadError = null;
            _packageRegistryMediator.FetchPackages();
        }

        private void OnListDownloadError(PackageRegistryMediator.ListDownloadErrorType reason, string message)
        {
            // With a list already shown, the status becomes LoadedError so that list stays usable;
            // with none, it is Error. For example, when Packages is null the test is null > 0,
            // which is false, so the status is Error.
            LoadStatus = Packages?.Count > 0 ? LoadStatus.LoadedError : LoadStatus.Error;
            // A reason not listed here leaves LoadError as it was.
            switch (reason)
            {
                case PackageRegistryMediator.ListDownloadErrorType.CorruptedManifest:
                    LoadError = "Failed to parse packages list: " + message;
                    break;
                case PackageRegistryMediator.ListDownloadErrorType.DownloadError:
                    LoadError = "Failed to get packages list from server: " + message;
                    break;
                case PackageRegistryMediator.ListDownloadErrorType.NoInternet:
                    LoadError = "No internet connection";
                    break;
            }
        }

        private void OnPackageListUpdate(PackageRegistryMediator.PackageListSource source, bool changed, List<Package>? packages)
        {
            // Any list event clears a previous error message, whatever its source.
            LoadError = null;

            // Only a downloaded list marks loading finished, also one that comes with no packages
            // (offline with a cached list). A list from any other source is shown while the status
            // stays as it was.
            if (source == PackageRegistryMediator.PackageListSource.Downloaded)
            {
                LoadStatus = LoadStatus.Loaded;
            }

            // A null or unchanged list leaves Packages and the user's pick untouched. Only a
            // changed list replaces them and moves the selection to its first entry.
            if (packages == null)
            {
                return;
            }

            if (!changed)
            {
                return;
            }

            Packages = new ObservableCollection<Package>(packages);
            SelectedPackage = packages.FirstOrDefault();
        }

        /// <summary>
        /// A step that fails its check returns early and stays on the same page. Otherwise the
        /// switch falls through to the increment below, but for the last step, which goes back to
        /// the first.
        /// </summary>
        private void GoNextStep()
        {
            switch (CurrentStep)
            {
                case WizardStep.ImageVersion:
                    if (SelectedPackage == null)
                    {
                        return;
                    }
                    break;
                case WizardStep.FarmHashInput:
                    if(!Validation.FarmHashValid(FarmHash))
                    {
                        return;
                    }
                    // Drives are scanned as the target device page opens. LoadDrives is async
                    // void, so the page can show before Drives is filled.
                    LoadDrives();
                    break;
                case WizardStep.TargetDevice:
                    // The snapshot copies the current property values, so later edits to the view
                    // model do not change it.
                    var parameters = new InstallParameters
                    {
                        FarmHash = FarmHash,
                        InstallType = InstallationType,
                        Package = SelectedPackage,
                        DestinationDrive = SelectedDrive
                    };
                    // reset current step so we will get right result if user will return to app window
                    CurrentStep = FirstStep;
                    Finished?.Invoke(parameters);
                    return;
                // Steps not handled above stay where they are.
                default:
                    return;
            }

            CurrentStep++;
        }

        /// <summary>
        /// Because the method is async void, exceptions from the scan are not returned to callers.
        /// If two scans overlap, the one that finishes last sets Drives.
        /// </summary>
        public async void LoadDrives()
        {
            List<Drive> flashableDevices = await _driveManager.GetFlashableDrivesAsync();
            Drives = new ObservableCollection<Drive>(flashableDevices);
        }
    }
}
