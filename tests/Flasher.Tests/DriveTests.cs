using System.Linq;
using System.Threading.Tasks;
using Flasher.Disks;
using Xunit;

namespace Flasher.Tests
{
    public class DriveTests
    {
        [Fact]
        public async Task DriveStepListsTheDrivesAndRescans()
        {
            using (var rig = new Rig())
            {
                rig.AddPackage("1.2", "cyreto-1.2.img.xz", Rig.MakeImage(1000));
                rig.AddDrive("a.img", 1 << 20);
                rig.AddDrive("b.img", 2 << 20);
                var wizard = await rig.StartWizard();

                await Rig.GoToDriveStep(wizard);
                Assert.Equal(new[] { "a.img", "b.img" }, wizard.Drives!.Select(d => d.Caption));
                Assert.Same(wizard.Drives![0], wizard.SelectedDrive);
                Assert.Equal(Drive.InterfaceType.Usb, wizard.SelectedDrive!.Interface);
                Assert.Equal(1UL << 20, wizard.SelectedDrive.Size);

                rig.AddDrive("c.img", 1 << 20);
                wizard.RescanDrivesCommand.Execute(null);
                await Rig.WaitUntil(() => wizard.Drives!.Count == 3);
            }
        }

        [Fact]
        public void AvailableSpaceIsChecked()
        {
            using (var rig = new Rig())
            {
                Assert.Throws<InsufficientSpaceException>(() => rig.DriveManager.CheckAvailableSpace(rig.TempDir, long.MaxValue));
                rig.DriveManager.CheckAvailableSpace(rig.TempDir, 1);
            }
        }
    }
}
