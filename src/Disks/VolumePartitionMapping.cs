namespace Flasher.Disks
{
	/// <summary>
	/// Holds one volume together with the partition it lives on, so the writer can unmount every
	/// volume of a drive.
	/// </summary>
	public class VolumePartitionMapping
	{
		public string DevicePath { get; }
		public Volume Volume { get; }
		public Partition Partition { get; }


		/// <summary>
		/// Maps parsed WMI objects containing volume, partition and drive ids mapping data
		/// </summary>
		/// <param name="devicePath">Drive device path</param>
		/// <param name="volume">JSON-serializable volume object</param>
		/// <param name="partition">JSON-serializable partition object</param>
		public VolumePartitionMapping(string devicePath, Volume volume, Partition partition)
		{
			Volume = volume;
			DevicePath = devicePath;
			Partition = partition;
		}
	}
}
