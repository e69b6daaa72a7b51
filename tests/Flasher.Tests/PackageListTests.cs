/*
 * Tests for reading the server's package list through the wizard and the registry. Covered:
 * loading it online and falling back to the stored copy when the server is down. Also covered:
 * rejecting a line without a hash sum, and parsing rules for comments, whitespace and hash sum
 * case and length.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Flasher.Downloads;
using Flasher.UI.ViewModels;
using Xunit;

namespace Flasher.Tests
{
    public class PackageListTests
    {
        [Fact]
        public async Task WizardListsServerPackagesThenTheCachedListWhenTheServerIsDown()
        {
            using (var rig = new Rig())
            {
                rig.AddPackage("1.2", "cyreto-1.2.img.xz", Rig.MakeImage(1000));
                rig.AddPackage("1.3", "cyreto-1.3.zip", Rig.MakeImage(2000));

                var wizard = await rig.StartWizard();
                Assert.Equal(LoadStatus.Loaded, wizard.LoadStatus);
                // Packages appear in the order they were added to the list, and the first one is
                // selected by default.
                Assert.Equal(new[] { "1.2", "1.3" }, wizard.Packages!.Select(p => p.Version));
                Assert.Same(wizard.Packages![0], wizard.SelectedPackage);
                // The online load saves the list under the storage folder in the background. The
                // test waits for that file, because the offline run below depends on it.
                await Rig.WaitUntil(() => File.Exists(Path.Combine(rig.StorageDir, "FenraTec", "VERSIONS.xml")));

                rig.StopServer();
                var offline = await rig.StartWizard();
                // Offline, loading ends in LoadedError but still offers the stored list's
                // packages.
                await Rig.WaitUntil(() => offline.LoadStatus == LoadStatus.LoadedError);
                Assert.Equal(new[] { "1.2", "1.3" }, offline.Packages!.Select(p => p.Version));
                Assert.StartsWith("Failed to get packages list from server", offline.LoadError);
            }
        }

        [Fact]
        public async Task CorruptedListIsAnError()
        {
            using (var rig = new Rig())
            {
                // A line with only a version and a file name, no hash sum, makes the whole list
                // fail to parse.
                File.WriteAllText(Path.Combine(rig.ServerDir, "VERSIONS.txt"), "1.2 cyreto-1.2.img.xz\n");
                var wizard = await rig.StartWizard();
                Assert.True(wizard.HasError);
                Assert.StartsWith("Failed to parse packages list", wizard.LoadError);
            }
        }

        [Fact]
        public async Task ListSkipsCommentsAndRejectsABadHashSum()
        {
            using (var rig = new Rig())
            {
                string line = "1.2 cyreto-1.2.img.xz 0123456789ABCDEF0123456789abcdef";
                // A comment line, a blank line, surrounding spaces and a CRLF ending are all
                // skipped or trimmed, leaving one package.
                File.WriteAllText(Path.Combine(rig.ServerDir, "VERSIONS.txt"), $"# versions\n\n  {line}  \r\n");
                Manifest manifest = await rig.Registry.GetManifest();
                Package package = Assert.Single(manifest.Packages);
                Assert.Equal("cyreto-1.2.img.xz", package.File.FileName);
                // The hash sum is stored in lower case whatever its case in the list.
                Assert.Equal("0123456789abcdef0123456789abcdef", package.File.Md5);

                // One extra digit makes the hash sum 33 characters long; the exception's Context
                // carries the offending line as written.
                File.WriteAllText(Path.Combine(rig.ServerDir, "VERSIONS.txt"), line + "0\n");
                var e = await Assert.ThrowsAsync<ManifestParseException>(rig.Registry.GetManifest);
                Assert.Equal(line + "0", e.Context);
            }
        }
    }
}
