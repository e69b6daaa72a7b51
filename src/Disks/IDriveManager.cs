using System;
using System.Collections.Generic;
using System.Threading.Tasks;
#if WINDOWS
using System.Windows.Interop;
#endif

namespace Flasher.Disks
{
	/// <summary>
	/// The system's drives, their partitions and volumes.
	/// </summary>
	public interface IDriveManager
	{
		event Action DeviceChange;

#if WINDOWS
		/// <summary>
		/// Raises DeviceChange on the window's device change messages.
		/// </summary>
		void ListenDeviceEvents(HwndSource source);
#endif

		/// <summary>
		/// Drives that can be flashed: USB, SD and MMC, with their partitions.
		/// </summary>
		Task<List<Drive>> GetFlashableDrivesAsync();

		List<VolumePartitionMapping> GetPartitionVolumes(List<Partition> partitions);

		/// <summary>
		/// Root of the drive's volume that rig.conf goes to, or null; rescan reads the drive's
		/// partitions afresh (after a write).
		/// </summary>
		Task<string?> FindRigConfigVolumeAsync(Drive drive, bool rescan);

		/// <summary>
		/// Throws InsufficientSpaceException where the volume that holds the path has less free
		/// space than bytes.
		/// </summary>
		void CheckAvailableSpace(string path, long bytes);
	}
}
