namespace Flasher.Disks
{
	/// <summary>
	/// POCO class used as JSON container to parse `wmic volume` command results to
	/// </summary>
	public class Volume
	{
		/// <summary>
		/// Volume ID, e.g. '\\?\Volume{722c4683-c8aa-41c8-9de0-bc8873cfc9a1}\'
		/// </summary>
		public string Id { get; set; }
		/// <summary>
		/// Partition path
		/// </summary>
		public string Path { get; set; }
		/// <summary>
		/// File system used in a partition
		/// </summary>
		public string FileSystem { get; set; }
		/// <summary>
		/// Drive letter if the drive is mounted and has fs and not encrypted, e.g. `C:\`
		/// </summary>
		public string DriveLetter { get; set; }
		public string Name { get; set; }
		public string Label { get; set; }

		/// <summary>
		/// True for any non-empty file system name, whatever the name is.
		/// </summary>
		public bool HasKnownFileSystem => !string.IsNullOrEmpty(FileSystem);
		/// <summary>
		/// When this is false, the writer falls back to the volume id to open the volume.
		/// </summary>
		public bool HasDriveLetter => !string.IsNullOrEmpty(DriveLetter);
	}
}
