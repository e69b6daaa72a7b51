/*
 * Top-level view model that switches the displayed page between a wizard and a write page. The
 * wizard's Finished event passes install parameters to the write page and starts writing. The
 * write page's Finished event returns to the wizard and resets it, so the two pages alternate for
 * as long as the app runs. A farm hash from the startup parameters is given to the wizard as its
 * default before the first reset.
 */
using System.Reflection;
using Flasher.Disks;
using Flasher.UI.Models;
using Flasher.UI.Mediators;
using Flasher.UI.ViewModels;
using Serilog;

namespace Flasher.UI
{
    public class ApplicationViewModel : BaseViewModel
    {
        private readonly WizardViewModel _wizardViewModel;
        private readonly WriteViewModel _writeViewModel;
        private IPageViewModel _currentViewModel;

        public IPageViewModel CurrentPageViewModel
        {
            get { return _currentViewModel; }
            set
            {
                // Assigning the page that is already current raises no PropertyChanged event.
                if (_currentViewModel == value)
                    return;
                _currentViewModel = value;
                OnPropertyChanged(nameof(CurrentPageViewModel));
            }
        }

        public string AppVersion { get; }

        public ApplicationViewModel(ILogger logger, IDriveManager driveManager, ImageStorageMediator imageStorageMediator, PackageRegistryMediator packageRegistryMediator, IDriveImageWriter imageWriter, StartupParams startupParams)
        {
            AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            _wizardViewModel = new WizardViewModel(logger, driveManager, packageRegistryMediator);
            _writeViewModel = new WriteViewModel(logger, driveManager, imageStorageMediator, imageWriter);

            _wizardViewModel.Finished += installParams =>
            {
                // The page is switched before StartWrite, so the write page is current while
                // writing starts.
                CurrentPageViewModel = _writeViewModel;
                _writeViewModel.StartWrite(installParams);
            };

            _writeViewModel.Finished += () =>
            {
                CurrentPageViewModel = _wizardViewModel;
                _wizardViewModel.Reset();
            };

            logger.Information("Startup params: {P}", startupParams);
            // A null or empty farm hash leaves the wizard without a default.
            if (!string.IsNullOrEmpty(startupParams.FarmHash))
            {
                logger.Information("Found farm hash in a file name: {FarmHash}", startupParams.FarmHash);
                _wizardViewModel.SetDefaultFarmHash(startupParams.FarmHash);
            }

            _wizardViewModel.Reset();
            CurrentPageViewModel = _wizardViewModel;
        }
    }
}
