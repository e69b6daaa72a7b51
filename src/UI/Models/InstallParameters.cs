/*
 * Carries the wizard's choices from WizardViewModel's Finished event into
 * WriteViewModel.StartWrite, which writes the package to the drive.
 */
using Flasher.Disks;
using Flasher.Downloads;
using Flasher.Images;

namespace Flasher.UI.Models
{
    public class InstallParameters
    {
        public Package? Package { get; set; }

        public Drive? DestinationDrive { get; set; }

        public InstallationType InstallType { get; set; }

        public string FarmHash { get; set; }
    }
}
