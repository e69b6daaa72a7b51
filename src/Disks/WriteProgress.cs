/*
 * Progress report for an image write: Operation names the stage, and the byte counts are set only
 * on Write reports.
 */
namespace Flasher.Disks
{
	public class WriteProgress
	{
		public enum OperationType
		{
			None,
			LockDrive,
			OpenDrive,
			Write
		}

		public OperationType Operation;
		public long TotalBytes { get; set; }
		public long BytesWritten { get; set; }
	}
}
