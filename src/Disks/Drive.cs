/*
 * Holds one disk drive's data as a settable record and derives display text from its partitions.
 * MountPoints collects the first mount point of each partition, and ToString builds a label from
 * the first of them. ParseInterfaceType maps an interface name to the nested enum.
 * DeviceIdModelSizeComparer treats two drives as equal when DeviceId, Model and Size match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flasher.Disks
{
	/// <summary>
	/// POCO class used as JSON container to parse `wmic diskdrive` command results to
	/// </summary>
	public class Drive
	{
		public string DeviceId { get; set; }
		public string Caption { get; set; }
		public string Model { get; set; }
		public string Description { get; set; }
		public uint BytesPerSector { get; set; }
		public uint Index { get; set; }
		public ulong Size { get; set; }
		public InterfaceType Interface { get; set; }
		public List<Partition> Partitions { get; set; }


		public enum InterfaceType
		{
			Other = 0,
			Usb = 1,
			Scsi = 2,
			Ide = 3,
			Mmc = 4,
			SdCard = 5
		}


		public List<Partition.MountPoint> MountPoints()
		{
			// Returns null when there are no partitions, but an empty list when partitions exist
			// and none has a mount point, so callers must handle both.
			if (Partitions == null || Partitions.Count == 0)
			{
				return null;
			}

			var results = new List<Partition.MountPoint>();
			foreach (Partition p in Partitions)
			{
				Partition.MountPoint mountPoint = p.PrimaryMountPoint();
				if (mountPoint != null)
				{
					results.Add(mountPoint);
				}
			}

			return results;
		}


		public override string ToString()
		{
			List<Partition.MountPoint> mountPoints = MountPoints();
			if (mountPoints == null || mountPoints.Count == 0)
			{
				return Caption;
			}

			Partition.MountPoint mp = mountPoints.First();
			// A first mount point named "DATA" at "E:\" gives "DATA (E:\)"; a null or empty name
			// uses Caption in its place.
			return (mp.Name?.Length > 0 ? mp.Name : Caption) + $" ({mp.Destination})";
		}


		/// <summary>
		/// Matching is exact and case-sensitive, so "usb", null or any unknown name gives Other.
		/// </summary>
		public static InterfaceType ParseInterfaceType(string ifaceName)
		{
			switch (ifaceName)
			{
				case @"USB":
					return InterfaceType.Usb;
				case @"SCSI":
					return	InterfaceType.Scsi;
				case @"IDE":
					return	InterfaceType.Ide;
				case @"MMC":
					return	InterfaceType.Mmc;
				case @"SD":
					return	InterfaceType.SdCard;
				default:
					return	InterfaceType.Other;
			}
		}


		public static IEqualityComparer<Drive> DeviceIdModelSizeComparer { get; } = new DeviceIdModelSizeEqualityComparer();
		private sealed class DeviceIdModelSizeEqualityComparer : IEqualityComparer<Drive>
		{
			public bool Equals(Drive x, Drive y)
			{
				if (ReferenceEquals(x, y))
				{
					return true;
				}
				if (ReferenceEquals(x, null))
				{
					return false;
				}
				if (ReferenceEquals(y, null))
				{
					return false;
				}
				// A subclass instance and a Drive never compare equal, even with matching fields.
				if (x.GetType() != y.GetType())
				{
					return false;
				}
				return x.DeviceId == y.DeviceId && x.Model == y.Model && x.Size == y.Size;
			}

			public int GetHashCode(Drive obj)
			{
				unchecked
				{
					return ((((obj.DeviceId != null ? obj.DeviceId.GetHashCode() : 0) * 397) ^ (obj.Model != null ? obj.Model.GetHashCode() : 0)) * 397) ^ obj.Size.GetHashCode();
				}
			}
		}
	}
}
