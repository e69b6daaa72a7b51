/*
 * Tests for startup parameters and the wizard's farm hash step. A farm hash found in the
 * executable name, and a --verbose argument, are read into StartupParams and preset the wizard.
 * The hash step advances only for a valid hash.
 */
using System.Threading.Tasks;
using Flasher.UI;
using Flasher.UI.ViewModels;
using Xunit;

namespace Flasher.Tests
{
    public class StartupTests
    {
        [Fact]
        public async Task FarmHashFromExecutableNamePresetsTheWizard()
        {
            // The hash follows the underscore in the executable name, and the browser-style " (1)"
            // duplicate suffix before ".exe" does not end up in it.
            var startupParams = StartupParams.FromCommandLineArgs(
                $"file:///C:/Users/x/Downloads/CyreToInstaller_{Rig.FarmHash} (1).exe", new[] { "--verbose" });
            Assert.Equal(Rig.FarmHash, startupParams.FarmHash);
            Assert.True(startupParams.IsVerbose);

            var plain = StartupParams.FromCommandLineArgs("file:///C:/Users/x/Downloads/CyreToInstaller.exe", new string[0]);
            Assert.Null(plain.FarmHash);
            Assert.False(plain.IsVerbose);

            using (var rig = new Rig())
            {
                var wizard = (WizardViewModel)rig.StartApp(startupParams).CurrentPageViewModel;
                Assert.Equal(Rig.FarmHash, wizard.FarmHash);
                // A preset hash counts as not edited by the user.
                Assert.False(wizard.FarmHashDirty);
                // Lets the wizard's first load end before the rig is disposed.
                await Rig.WaitUntil(() => wizard.LoadStatus != LoadStatus.Loading);
            }
        }

        [Fact]
        public async Task FarmHashStepMovesOnOnlyForAValidHash()
        {
            using (var rig = new Rig())
            {
                rig.AddPackage("1.2", "cyreto-1.2.img.xz", Rig.MakeImage(1000));
                var wizard = await rig.StartWizard();
                wizard.NextStepCommand.Execute(null);
                Assert.Equal(WizardStep.FarmHashInput, wizard.CurrentStep);

                // Both an empty hash and one a character short (39 of 40) keep the wizard on the
                // hash step.
                foreach (string invalid in new[] { "", Rig.FarmHash.Substring(1) })
                {
                    wizard.FarmHash = invalid;
                    wizard.NextStepCommand.Execute(null);
                    Assert.Equal(WizardStep.FarmHashInput, wizard.CurrentStep);
                }

                wizard.FarmHash = Rig.FarmHash;
                wizard.NextStepCommand.Execute(null);
                Assert.Equal(WizardStep.TargetDevice, wizard.CurrentStep);
                await Rig.WaitUntil(() => wizard.Drives != null);
            }
        }
    }
}
