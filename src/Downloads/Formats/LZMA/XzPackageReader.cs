using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SharpCompress.Compressors.Xz;
using Serilog;

namespace Flasher.Downloads.Formats.LZMA
{
	/// <summary>
	/// Selected for archives ending in .xz; the image is the whole decompressed stream.
	/// </summary>
	public class XzPackageReader : IPackageReader
	{
		private readonly ILogger _logger;


		public string FileExtension => ".xz";


		public XzPackageReader(ILogger logger)
		{
			this._logger = logger;
		}


		public async Task<ArchiveInfo> ReadPackageArchive(Package.FileInfo fileInfo, Stream fileStream, CancellationToken cancelToken)
		{
			ulong uncompressedSize = 0;

			try
			{
				// The size lookup also rewinds the stream to the start, which the decompressor
				// below depends on.
				uncompressedSize = await Task.Run(() => XzFileInfo.GetUncompressedSize(fileStream), cancelToken);
			}
			catch (Exception e)
			{
				// A failed size lookup is only logged, leaving the size at zero, so callers may
				// receive a size of zero. It may have left the stream anywhere, so it is rewound here.
				_logger.Warning(e, "Failed to calculate uncompressed XZ archive size of file {FileName}", fileInfo.FileName);
				fileStream.Seek(0, SeekOrigin.Begin);
			}

			Stream imageStream = await Task.Run(() => new XZStream(fileStream), cancelToken);

			// Sizes above long.MaxValue become negative in this cast.
			return new ArchiveInfo(imageStream, (long)uncompressedSize);
		}
	}
}
