using System;
using System.Collections.Generic;
using System.Linq;

namespace Flasher.Disks
{
	/// <summary>
	/// POCO class used as JSON container to parse `wmic volume` command results to
	/// </summary>
	public class Partition
	{
		public string Id { get; set; }
		public ulong Size { get; set; }
		public uint Index { get; set; }
		public uint DiskIndex { get; set; }
		public string Path { get; set; }
		public List<MountPoint> MountPoints { get; set; }


		/// <summary>
		/// The first mount point is treated as primary; null when there are none.
		/// </summary>
		public MountPoint PrimaryMountPoint()
		{
			if (MountPoints == null || MountPoints.Count == 0)
			{
				return null;
			}

			return MountPoints.First();
		}


		public sealed class MountPoint
		{
			public string Destination { get; set; }
			public string Name { get; set; }
			public ulong Size { get; set; }
		}
	}
}
