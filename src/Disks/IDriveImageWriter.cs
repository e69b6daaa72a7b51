using System;
using System.Threading;
using System.Threading.Tasks;
using Flasher.Downloads;
using Flasher.Images;

namespace Flasher.Disks
{
	/// <summary>
	/// Puts an image onto a drive, and a rig config into a folder.
	/// </summary>
	public interface IDriveImageWriter
	{
		void WriteImage(Drive drive, ImageFile image, IProgress<WriteProgress> progress, CancellationToken cancelToken);

		Task WriteRigConfig(RigConfig config, string dirPath);
	}
}
