using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flasher.Disks;
using Flasher.Disks.Win32;
using Flasher.Downloads;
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
                // The first drive listed starts out selected.
                Assert.Same(wizard.Drives![0], wizard.SelectedDrive);
                Assert.Equal(Drive.InterfaceType.Usb, wizard.SelectedDrive!.Interface);
                // The size is the backing file's byte count: 1 << 20 = 1048576.
                Assert.Equal(1UL << 20, wizard.SelectedDrive.Size);

                rig.AddDrive("c.img", 1 << 20);
                // Rescanning finishes later, so the test polls for the third drive instead of
                // checking at once.
                wizard.RescanDrivesCommand.Execute(null);
                await Rig.WaitUntil(() => wizard.Drives!.Count == 3);
            }
        }

        [Fact]
        public async Task WriteThatCannotOpenTheDriveOrAVolumeReleasesTheLockedVolumes()
        {
            using (var rig = new Rig())
            {
                string path = rig.AddDrive("usb.img", 1 << 20);
                Drive drive = (await rig.DriveManager.GetFlashableDrivesAsync()).Single();
                var image = new ImageFile { Size = 1000, Stream = new MemoryStream(new byte[1000]) };
                var progress = new Progress<WriteProgress>();

                // DeviceId now names a file that does not exist, so opening the drive fails. The
                // volume file at path + ".vol" must still have no open handle afterwards.
                drive.DeviceId = path + ".gone";
                Assert.Throws<DriveOpenException>(() => rig.Writer.WriteImage(drive, image, progress, CancellationToken.None));
                Assert.Equal(0, OpenHandles(path + ".vol"));

                // The extra volume cannot be opened, so the write fails after the drive's real
                // volume has been handled.
                var writer = new DriveImageWriter(rig.Logger, new MissingSecondVolume(rig.DriveManager));
                Assert.Throws<VolumeException>(() => writer.WriteImage(drive, image, progress, CancellationToken.None));
                Assert.Equal(0, OpenHandles(path + ".vol"));
            }
        }

        /// <summary>
        /// Counts this process's descriptors that link to path. This needs /proc, so it works on
        /// Linux only.
        /// </summary>
        private static int OpenHandles(string path) =>
            new DirectoryInfo("/proc/self/fd").GetFileSystemInfos().Count(fd => fd.LinkTarget == path);

        /// <summary>
        /// The drive's volumes, then one more that cannot be opened.
        /// </summary>
        private sealed class MissingSecondVolume : IDriveManager
        {
            private readonly IDriveManager _drives;

            public MissingSecondVolume(IDriveManager drives) => _drives = drives;

            /// <summary>
            /// Subscribing and unsubscribing do nothing.
            /// </summary>
            public event Action? DeviceChange { add { } remove { } }

            /// <summary>
            /// These members throw, so any call to them fails the test.
            /// </summary>
            public Task<List<Drive>> GetFlashableDrivesAsync() => throw new NotSupportedException();

            public List<VolumePartitionMapping> GetPartitionVolumes(List<Partition> partitions)
            {
                List<VolumePartitionMapping> volumes = _drives.GetPartitionVolumes(partitions);
                // Takes the first real volume's device path so the extra volume belongs to the
                // same drive. An empty volume list throws here.
                volumes.Add(new VolumePartitionMapping(volumes[0].DevicePath, new Volume { Id = "gone", DriveLetter = "gone" }, partitions[0]));
                return volumes;
            }

            public Task<string?> FindRigConfigVolumeAsync(Drive drive, bool rescan) => throw new NotSupportedException();

            public void CheckAvailableSpace(string path, long bytes) => throw new NotSupportedException();
        }

        [Fact]
        public void AvailableSpaceIsChecked()
        {
            using (var rig = new Rig())
            {
                // long.MaxValue bytes exceeds the free space and must throw; a single byte must
                // not.
                Assert.Throws<InsufficientSpaceException>(() => rig.DriveManager.CheckAvailableSpace(rig.TempDir, long.MaxValue));
                rig.DriveManager.CheckAvailableSpace(rig.TempDir, 1);
            }
        }
    }
}
