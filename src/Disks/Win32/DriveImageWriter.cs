/*
 * Writes a disk image onto a whole physical drive through Win32 handles, and writes a rig config
 * file from an embedded template. WriteImage first locks and dismounts every volume on the drive's
 * partitions, keeping those handles open. It then opens and locks the drive device itself and
 * copies the image in power-of-two chunks. Finally it closes the drive handle and releases the
 * volume handles. Each failure after the volumes are locked releases them before rethrowing, and
 * the volumes are looked up through the injected IDriveManager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Flasher.Disks;
using Flasher.Downloads;
using Flasher.Helpers;
using Flasher.Images;
using Flasher.Platform.Win32;
using Microsoft.Win32.SafeHandles;
using Serilog;


namespace Flasher.Disks.Win32
{
	public class DriveImageWriter : IDriveImageWriter
	{
		/// <summary>
		/// Default size of the read buffer; the constructor can take another size, which then caps
		/// each write.
		/// </summary>
		private const int DefaultBufferSize = 1024 * 1024; // 1MB

		private const string ConfigTemplateResourceName = "Flasher.Resources.Text.RigConfigTemplate.conf";
		private const string RigConfigFileName = "rig.conf"; // config filename hardcoded on CyreTo, should not be changed!

		private readonly int _maxBufferSize;
		private readonly ILogger _logger;
		private readonly IDriveManager _driveManager;


		public DriveImageWriter(ILogger logger, IDriveManager driveManager, int maxBufferSize = DefaultBufferSize)
		{
			this._logger = logger;
			this._maxBufferSize = maxBufferSize;
			this._driveManager = driveManager;
		}


		/// <summary>
		/// Opens the raw drive for read and write with shared access, then takes a lock with
		/// FSCTL_LOCK_VOLUME; the returned handle holds that lock and the caller must dispose it.
		/// </summary>
		private SafeFileHandle OpenDrive(Drive drive)
		{
			// lock win32 device
			SafeFileHandle lockHandle = Kernel32.CreateFile(
				drive.DeviceId,
				EFileAccess.GenericRead | EFileAccess.GenericWrite,
				EFileShareMode.FileShareRead | EFileShareMode.FileShareWrite,
				IntPtr.Zero,
				CreationDisposition.OpenExisting,
				0,
				IntPtr.Zero);

			// ReSharper disable once InvertIf
			if (lockHandle.IsInvalid)
			{
				int hr = Marshal.GetHRForLastWin32Error();
				lockHandle.Dispose();
				throw new DriveOpenException(drive, "Failed to open drive", hr);
			}

			if (!Kernel32.DeviceIoControl(lockHandle, IoControlCode.FSCTL_LOCK_VOLUME, IntPtr.Zero, 0, IntPtr.Zero, 0, out int _, IntPtr.Zero))
			{
				int hr = Marshal.GetHRForLastWin32Error();
				lockHandle.Dispose();
				throw new DriveLockException(drive, "Failed to lock drive", hr);
			}

			return lockHandle;
		}


		/// <summary>
		/// Returns null when the drive has no partitions or the drive manager finds no volumes for
		/// them. Otherwise it returns one open, locked and dismounted handle per volume, and
		/// ReleasePartitions accepts either result.
		/// </summary>
		private List<SafeFileHandle> LockDrivePartitions(Drive drive)
		{
			if (drive.Partitions == null || drive.Partitions.Count == 0)
			{
				_logger.Warning("Drive '{DriveCaption}' has no partitions, nothing to unmount", drive.Caption);
				return null;
			}

			List<VolumePartitionMapping> volumes = _driveManager.GetPartitionVolumes(drive.Partitions);

			if (volumes == null || volumes.Count == 0)
			{
				_logger.Warning("Drive '{DriveCaption}' has no volumes, nothing to unmount", drive.Caption);
				return null;
			}

			_logger.Verbose("Found {PartitionCount} partitions on {DrivePath}: {@Partitions}", drive.Partitions.Count, drive.DeviceId, drive.Partitions);
			_logger.Verbose("Found {VolumeCount} volumes on {DrivePath}: {@Volumes}", volumes.Count, drive.DeviceId, volumes);

			List<SafeFileHandle> partitionHandles = new List<SafeFileHandle>(volumes.Count);

			try
			{
				foreach (VolumePartitionMapping volumePartition in volumes)
				{
					var volume = volumePartition.Volume;

					_logger.Information("Unmounting {VolumeId} ({DriveLetter}) volume in partition '{PartitionPath}'", volume.Id, volumePartition.Volume.DriveLetter, volumePartition.Partition.Path);
					// The drive letter is used when present, else the volume id, which
					// UnmountVolume turns into a device path.
					SafeFileHandle handle = UnmountVolume(volumePartition.Volume.DriveLetter ?? volume.Id);

					partitionHandles.Add(handle);
				}
			}
			catch (Exception)
			{
				// The volumes locked and dismounted so far are released, so they do not stay locked.
				ReleasePartitions(partitionHandles);
				throw;
			}

			return partitionHandles;
		}


		/// <summary>
		/// Opens the volume, locks it and dismounts it, in that order. The returned handle keeps
		/// the volume locked until it is disposed. A name not starting with \\?\ gets the \\.\
		/// prefix, so "E:" becomes "\\.\E:".
		/// </summary>
		private SafeFileHandle UnmountVolume(string volume)
		{
			// A volume id is a device path already (\\?\Volume{...}\); without its trailing separator it
			// opens the volume rather than its root folder.
			string volumePath = volume.StartsWith(@"\\?\") ? volume.TrimEnd('\\') : @"\\.\" + volume;

			_logger.Debug("Unmounting volume '{VolumePath}'...", volumePath);

			var handle = Kernel32.CreateFile(
				volumePath,
				EFileAccess.GenericRead | EFileAccess.GenericWrite,
				EFileShareMode.FileShareRead | EFileShareMode.FileShareWrite,
				IntPtr.Zero,
				CreationDisposition.OpenExisting,
				0,
				IntPtr.Zero);

			if (handle.IsInvalid)
			{
				int hr = Marshal.GetHRForLastWin32Error();
				handle.Dispose();
				throw new VolumeException(volume, "Failed to open device", hr);
			}

			if (!Kernel32.DeviceIoControl(handle, IoControlCode.FSCTL_LOCK_VOLUME, IntPtr.Zero, 0, IntPtr.Zero, 0, out int _, IntPtr.Zero))
			{
				int hr = Marshal.GetHRForLastWin32Error();
				handle.Dispose();
				throw new VolumeLockException(volume, "Failed to lock partition", hr);
			}

			if (!Kernel32.DeviceIoControl(handle, IoControlCode.FSCTL_DISMOUNT_VOLUME, IntPtr.Zero, 0, IntPtr.Zero, 0, out int _, IntPtr.Zero))
			{
				int hr = Marshal.GetHRForLastWin32Error();
				// When the dismount fails, the lock taken above is released before the handle is
				// closed; the result of this unlock is ignored.
				Kernel32.DeviceIoControl(handle, IoControlCode.FSCTL_UNLOCK_VOLUME, IntPtr.Zero, 0, IntPtr.Zero, 0, out int _, IntPtr.Zero);

				handle.Dispose();
				throw new VolumeUnmountException(volume, "Failed to unmount partition", hr);
			}

			return handle;
		}


		/// <summary>
		/// Throws DriveException before touching the drive if the image is larger than the drive; a
		/// 2,000-byte image on a 1,500-byte drive reports 500 bytes missing. Progress is reported
		/// at LockDrive, at OpenDrive, at the start of Write and after every chunk.
		/// </summary>
		public void WriteImage(Drive drive, ImageFile image, IProgress<WriteProgress> progress, CancellationToken cancelToken)
		{
			long imageSize = image.Size;

			if (drive.Size < (ulong)imageSize)
			{
				long difference = imageSize - (long)drive.Size;
				throw new DriveException(drive, $"Not enough space on target drive, drive need more {UnitFormatter.FormatByteSize(difference)}.");
			}

			_logger.Information("Start writing {ImageSize} bytes to '{Drive}' ({DeviceID})", image.Size, drive, drive.DeviceId);
			_logger.Debug("Write buffer size is {MaxBufferSize}", _maxBufferSize);

			progress.Report(new WriteProgress { Operation = WriteProgress.OperationType.LockDrive });

			_logger.Verbose("Locking drive partitions:\n{@Partitions}", drive.Partitions);
			// Volumes are locked and dismounted before the drive itself is opened; a null result
			// means there is nothing to release later.
			List<SafeFileHandle> partitionHandles = LockDrivePartitions(drive);

			_logger.Information("Drive partitions locked, start write...");

			progress.Report(new WriteProgress { Operation = WriteProgress.OperationType.OpenDrive });
			_logger.Information("Opening drive '{Drive}'...", drive);
			SafeFileHandle handle;
			try
			{
				handle = OpenDrive(drive);
			}
			catch (Exception)
			{
				// The volumes dismounted above are released, so they do not stay locked.
				ReleasePartitions(partitionHandles);
				throw;
			}

			// Holds bytes that have been read but not yet written, and buffered counts them.
			// Leftovers from an uneven chunk stay at the start of the buffer for the next pass.
			byte[] buffer = new byte[_maxBufferSize];
			int buffered = 0;

			long totalBytesWritten = 0;
			// Disposing the BinaryReader also closes image.Stream.
			using (var sourceReader = new BinaryReader(image.Stream))
			{
				long bytesWritten = 0;

				progress.Report(new WriteProgress { Operation = WriteProgress.OperationType.Write, TotalBytes = imageSize });

				try
				{
					_logger.Information("Writing {TotalBytes} bytes...", imageSize);

					while (totalBytesWritten < image.Size)
					{
						cancelToken.ThrowIfCancellationRequested();

						// fill read buffer from file the max amount possible
						_logger.Verbose("Buffering data from image (offset: {BufferOffset}, count: {Count})...", buffered, buffer.Length - buffered);
						int bufferStreamRead;
						// Read may return fewer bytes than asked, so reading repeats until the
						// buffer is full or the stream returns 0 at its end.
						do
						{
							bufferStreamRead = sourceReader.Read(buffer, buffered, buffer.Length - buffered);
							buffered += bufferStreamRead;
						} while (buffered < _maxBufferSize && bufferStreamRead != 0);

						int writeBytes = buffered;
						int bufferResidue = 0;


						// We can only write on a sector alignment, so try to write as much
						// as we can and save the rest in the beginning of our read buffer 
						if (!IsPowerOfTwo((ulong)buffered))
						{
							// Finds the highest set bit of buffered to round it down to a power of
							// two. With buffered at 3,000 this gives bit 11, so 2,048 bytes are
							// written and 952 are kept as residue.
							int bit = 31;
							while ((buffered & (1 << bit)) == 0 && bit >= 0)
							{
								bit--;
							}

							int flooredPow2 = (1 << bit);
							writeBytes = flooredPow2;
							bufferResidue = buffered - flooredPow2;
						}

						_logger.Verbose("Writing {BytesToWrite} bytes...", writeBytes);

						// A failed WriteFile becomes an IOException carrying the HRESULT's text,
						// and a short write is treated as an error too.
						if (!WriteBufferToDisk(handle, buffer, writeBytes, out int actualWriteLength))
						{
							int hResult = Marshal.GetHRForLastWin32Error();
							throw new IOException($"Failed to write data: {Marshal.GetExceptionForHR(hResult)}");
						}

						if (actualWriteLength != writeBytes)
						{
							_logger.Error("Expected bytes count ({BytesToWrite}) and actual written mismatch ({WroteBytes})!", writeBytes, actualWriteLength);
							throw new IOException($"Error writing data, expected {writeBytes} bytes but only {actualWriteLength} were written. Past EOF?");
						}

						// The residue is moved to the front of the buffer so the next read appends
						// after it; in the example, 952 bytes land at offset 0 and buffered
						// becomes 952.
						if (bufferResidue > 0)
						{
							_logger.Verbose("Writing {TrailingBytes} trailing bytes...", bufferResidue);
							Buffer.BlockCopy(buffer, buffered - bufferResidue, buffer, 0, bufferResidue);
							buffered = bufferResidue;
						}
						else
						{
							buffered = 0;
						}

						bytesWritten += actualWriteLength;
						totalBytesWritten += actualWriteLength;

						_logger.Verbose("Wrote {TotalWrittenBytes}/{TotalSize} bytes", bytesWritten, imageSize);
						progress.Report(new WriteProgress { Operation = WriteProgress.OperationType.Write, TotalBytes = imageSize, BytesWritten = bytesWritten });
					}

					_logger.Information("Write finished");
					// On success the drive handle is closed before the volume handles are
					// released, the same order the catch below uses.
					handle.Dispose();
					ReleasePartitions(partitionHandles);
				}
				catch (Exception e)
				{
					_logger.Error(e, "Failed to write image (Written {WrittenBytes}/{TotalBytes})", bytesWritten, imageSize);
					handle.Dispose();
					ReleasePartitions(partitionHandles);
					throw;
				}
			}
		}


		/// <summary>
		/// Loads the embedded template, fills it from config and writes the result as rig.conf in
		/// dirPath, overwriting any existing file.
		/// </summary>
		public async Task WriteRigConfig(RigConfig config, string dirPath)
		{
			string templateContent = await GetRigConfigTemplate();

			string content = config.ApplyTemplate(templateContent);

			string configPath = System.IO.Path.Combine(dirPath, RigConfigFileName);
			_logger.Information("Writing rig config to {RigConfigFile}: {@RigConfig}", configPath, config);

			using (var fileWriter = new StreamWriter(configPath, false))
			{
				await fileWriter.WriteAsync(content);
			}
		}


		/// <summary>
		/// Reads the whole embedded template text; a missing resource throws
		/// InvalidOperationException instead of giving back a null stream.
		/// </summary>
		private async Task<string> GetRigConfigTemplate()
		{
			var assembly = Assembly.GetExecutingAssembly();
			using (Stream templateResource = assembly.GetManifestResourceStream(ConfigTemplateResourceName) ??
			                                 throw new InvalidOperationException(
				                                 "Cannot find rig template in resources"))
			using (var reader = new StreamReader(templateResource))
			{
				return await reader.ReadToEndAsync();
			}
		}


		/// <summary>
		/// A null or empty list does nothing. Each handle is disposed, which closes it and so ends
		/// its volume lock. A failing Dispose is only logged, so the remaining handles are still
		/// released.
		/// </summary>
		private void ReleasePartitions(List<SafeFileHandle> partitionHandles)
		{
			if (partitionHandles == null || partitionHandles.Count == 0)
			{
				return;
			}

			_logger.Debug("Releasing {HandleCount} handles...", partitionHandles.Count);
			foreach (SafeFileHandle handle in partitionHandles)
			{
				try
				{
					handle.Dispose();
				}
				// ReSharper disable once CatchAllClause
				catch (Exception e)
				{
					_logger.Warning(e, "Failed to release a handle: {Message}", e.Message);
				}
			}
		}


		/// <summary>
		/// Returns false with 0 bytes written for a null handle. Otherwise a nonzero result from
		/// WriteFile means success, and bytesWritten holds the count it reports.
		/// </summary>
		private static bool WriteBufferToDisk(SafeFileHandle hDisk, byte[] buffer, int bytesToWrite, out int bytesWritten)
		{
			bytesWritten = 0;

			if (hDisk == null)
			{
				return false;
			}

			return Kernel32.WriteFile(hDisk, buffer, bytesToWrite, out bytesWritten, IntPtr.Zero) != 0;
		}


		/// <summary>
		/// x &amp; (x - 1) clears the lowest set bit, so the result is 0 only when a single bit is
		/// set: 1,024 &amp; 1,023 is 0, while 3,000 keeps bits set. 0 is excluded explicitly.
		/// </summary>
		private static bool IsPowerOfTwo(ulong x)
		{
			return x != 0 && ((x & (x - 1)) == 0);
		}
	}
}
