/*
 * Tests for getting package images through the image storage mediator and for the write page's
 * download behaviour, each on its own Rig with a local server. GetImage drains an image stream
 * into memory and checks it against the reported size. The tests cover xz and zip extraction, the
 * cache after the server stops, a hash sum mismatch, canceling, and a package missing on the
 * server. Emptiness of the rig's temp folder is used to show that downloads leave nothing behind.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Flasher.Downloads;
using Flasher.UI.Mediators;
using Flasher.UI.ViewModels;
using Xunit;

namespace Flasher.Tests
{
    public class ImageDownloadTests
    {
        /// <summary>
        /// Reads a package's image through the mediator into a byte array. The null-forgiving
        /// operator assumes the mediator returns an image. The using block disposes the image
        /// stream, and the reported Size must equal the bytes actually read.
        /// </summary>
        private static async Task<byte[]> GetImage(Rig rig, Package package)
        {
            ImageFile imageFile = (await rig.ImageStorage.GetPackageImage(package, CancellationToken.None))!;
            using (var contents = new MemoryStream())
            using (imageFile.Stream)
            {
                await imageFile.Stream.CopyToAsync(contents);
                Assert.Equal(imageFile.Size, contents.Length);
                return contents.ToArray();
            }
        }

        [Fact]
        public async Task XzAndZipPackagesGiveTheImageThenComeFromTheCache()
        {
            using (var rig = new Rig())
            {
                // Distinct sizes give distinct contents, because MakeImage seeds its random
                // generator with the size.
                byte[] xzImage = Rig.MakeImage(300000);
                byte[] zipImage = Rig.MakeImage(200000);
                byte[] paddedImage = Rig.MakeImage(100000);
                rig.AddPackage("1.2", "cyreto-1.2.img.xz", xzImage);
                rig.AddPackage("1.3", "cyreto-1.3.zip", zipImage);
                rig.AddPackage("1.4", "cyreto-1.4.img.xz", paddedImage, streamPadding: true);
                Manifest manifest = await rig.Registry.GetManifest();
                // Both archives tell the image's size, so extraction reports up to it.
                var extracted = new List<long>();
                // Records TotalCount only for a determinate extraction event that has reached its
                // total. A padded xz reports no size, so it is expected to add nothing here.
                rig.ImageStorage.ProgressChange += p =>
                {
                    if (p.Operation == ImageStorageMediator.OperationType.Extracting && !p.IsIndeterminate && p.CurrentCount == p.TotalCount)
                        extracted.Add(p.TotalCount);
                };

                Assert.Equal(xzImage, await GetImage(rig, manifest.Packages[0]));
                Assert.Equal(zipImage, await GetImage(rig, manifest.Packages[1]));
                // Exactly two entries in package order: the xz image's 300000 and the zip image's
                // 200000.
                Assert.Equal(new long[] { xzImage.Length, zipImage.Length }, extracted);
                // Stream padding hides the size, but the image still comes out whole.
                Assert.Equal(paddedImage, await GetImage(rig, manifest.Packages[2]));
                // No temporary download may remain after extraction.
                Assert.Empty(Directory.GetFiles(rig.TempDir));

                // With the server closed, the manifest is already in hand. The second read of
                // package 0 can then only come from the storage cache.
                rig.StopServer();
                Assert.Equal(xzImage, await GetImage(rig, manifest.Packages[0]));
            }
        }

        [Fact]
        public async Task WrongHashSumFailsAndDeletesTheDownload()
        {
            using (var rig = new Rig())
            {
                // The hash sum is given explicitly instead of being computed from the archive, so
                // the download cannot match it.
                rig.AddPackage("1.2", "cyreto-1.2.img.xz", Rig.MakeImage(1000), md5: new string('0', 32));
                Manifest manifest = await rig.Registry.GetManifest();

                await Assert.ThrowsAsync<HashSumMismatchException>(() => rig.ImageStorage.GetPackageImage(manifest.Packages[0], CancellationToken.None));
                // The failed download must be removed from the temp folder as well.
                Assert.Empty(Directory.GetFiles(rig.TempDir));
            }
        }

        [Fact]
        public async Task CancelEndsTheWritePage()
        {
            using (var rig = new Rig())
            {
                // A 1 MiB image on an 8 MiB drive filled with 0xAB, so any write would show on the
                // drive.
                rig.AddPackage("1.2", "cyreto-1.2.img.xz", Rig.MakeImage(1 << 20));
                string drive = rig.AddDrive("usb.img", 8 << 20);

                // Right after the start, and while the body comes in, the server holding the rest.
                var (_, _, write) = await rig.StartWrite();
                write.CancelCommand.Execute(null);
                await AssertCanceled(write, drive);

                // Set after the first run. Only package files are held, not VERSIONS.txt, so the
                // wizard can still load the list.
                rig.HoldDownloads = true;
                (_, _, write) = await rig.StartWrite();
                // This label shows the download has begun and is stalled after its first 64 KiB.
                await Rig.WaitUntil(() => write.ProgressLabel.StartsWith("Downloading image ("));
                write.CancelCommand.Execute(null);
                await AssertCanceled(write, drive);
            }
        }

        /// <summary>
        /// A cancel must end the page as finished, not with an error; the error message is shown if
        /// it is not. Every drive byte must still be 0xAB.
        /// </summary>
        private static async Task AssertCanceled(WriteViewModel write, string drive)
        {
            await Rig.WaitUntil(() => write.IsFinished || write.HasError);
            Assert.True(write.IsFinished, write.ErrorMessage);
            Assert.All(File.ReadAllBytes(drive), b => Assert.Equal(0xAB, b));
        }

        [Fact]
        public async Task PackageMissingOnTheServerIsADownloadError()
        {
            using (var rig = new Rig())
            {
                rig.AddPackage("1.2", "cyreto-1.2.img.xz", Rig.MakeImage(1000));
                // The package is listed, with its hash sum computed before the delete, but the
                // server now answers 404 for it.
                File.Delete(Path.Combine(rig.ServerDir, "cyreto-1.2.img.xz"));
                rig.AddDrive("usb.img", 8 << 20);
                var (_, _, write) = await rig.StartWrite();
                await Rig.WaitUntil(() => write.IsFinished || write.HasError);
                Assert.Equal(ErrorType.DownloadError, write.ErrorType);
            }
        }
    }
}
