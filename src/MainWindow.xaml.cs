/*
 * Main window that logs the assembly version, builds the view model from the shared Factory
 * singleton's services, and hands its window handle to the drive manager once loaded.
 */
using System.Reflection;
using System.Windows;
using Flasher.Disks;
using Flasher.UI;
using Serilog;

namespace Flasher
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            LogAppVersion();

            IDriveManager driveManager = Factory.Instance.DriveManager;

            // The HwndSource exists only after the window is shown, so listening for device events
            // waits for Loaded; the cast yields null if the source is not an HwndSource.
            Loaded += (obj, args) =>
            {
                driveManager.ListenDeviceEvents(PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource);
            };

            DataContext = new ApplicationViewModel(Factory.Instance.Logger,
                driveManager,
                Factory.Instance.ImageStorageMediator,
                Factory.Instance.PackageRegistryMediator,
                Factory.Instance.DriveImageWriter,
                Factory.Instance.StartupParams);
        }

        private void LogAppVersion()
        {
            string appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Factory.Instance.Logger.Information("=== Started CyreTo Installer {Version} ===", appVersion);
            Factory.Instance.Logger.Verbose("Verbose mode");
        }
    }
}
