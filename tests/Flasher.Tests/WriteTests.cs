/*
 * End-to-end write tests. Install lists one xz package, walks the wizard to the write page and
 * waits for it to finish or fail. The drive file is then checked byte by byte. One test covers a
 * full write with the written configuration and wizard reset; the other covers a drive too small,
 * which must stay untouched.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Flasher.UI;
using Flasher.UI.ViewModels;
using Xunit;

namespace Flasher.Tests
{
    public class WriteTests
    {
        private static async Task<(ApplicationViewModel, WizardViewModel, WriteViewModel)> Install(Rig rig, byte[] image)
        {
            rig.AddPackage("1.2", "cyreto-1.2.img.xz", image);
            var (app, wizard, write) = await rig.StartWrite();
            await Rig.WaitUntil(() => write.IsFinished || write.HasError);
            return (app, wizard, write);
        }

        [Fact]
        public async Task ImageAndRigConfigAreWrittenToTheDrive()
        {
            using (var rig = new Rig())
            {
                // Not a multiple of the 1 MiB buffer: the tail goes in power-of-two chunks.
                byte[] image = Rig.MakeImage((3 << 20) + 12345);
                string drive = rig.AddDrive("usb.img", 8 << 20);
                var (app, wizard, write) = await Install(rig, image);
                Assert.Null(write.ErrorMessage);
                Assert.True(write.IsFinished);

                byte[] written = File.ReadAllBytes(drive);
                // The drive keeps its 8 MiB size: the image prefix is written and the rest stays
                // 0xAB.
                Assert.Equal(8 << 20, written.Length);
                Assert.Equal(image, written.Take(image.Length));
                Assert.All(written.Skip(image.Length), b => Assert.Equal(0xAB, b));
                // The farm hash from the wizard is written to rig.conf in the drive's ".vol"
                // folder.
                Assert.Contains("FARM_HASH=" + Rig.FarmHash, File.ReadAllText(Path.Combine(drive + ".vol", "rig.conf")));

                // The wizard went back to its first step when its last one finished.
                Assert.Equal(WizardStep.ImageVersion, wizard.CurrentStep);
                // Finishing returns the app to the same wizard instance, still on its first step.
                write.FinishCommand.Execute(null);
                Assert.Same(wizard, app.CurrentPageViewModel);
                Assert.Equal(WizardStep.ImageVersion, wizard.CurrentStep);
            }
        }

        [Fact]
        public async Task DriveSmallerThanTheImageIsNotWritten()
        {
            using (var rig = new Rig())
            {
                string drive = rig.AddDrive("small.img", 1 << 20);
                // The image is one byte larger than the 1 MiB drive. The write must fail with a
                // write error before touching any byte.
                var (_, _, write) = await Install(rig, Rig.MakeImage((1 << 20) + 1));
                Assert.Equal(ErrorType.WriteError, write.ErrorType);
                Assert.Contains("Not enough space on target drive", write.ErrorMessage);
                Assert.All(File.ReadAllBytes(drive), b => Assert.Equal(0xAB, b));
            }
        }
    }
}
