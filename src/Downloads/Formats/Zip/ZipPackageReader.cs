/*
 * Opens a zip archive from a stream and returns, in an ArchiveInfo, the stream and size of the
 * entry named by the package's ImageFileName.
 */
using System;
using SharpCompress.Archives.Zip;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SharpCompress.Readers;
using Serilog;


namespace Flasher.Downloads.Formats.Zip
{
	public class ZipPackageReader : IPackageReader
	{
		private readonly ILogger _logger;


		public string FileExtension => ".zip";


		public ZipPackageReader(ILogger logger)
		{
			this._logger = logger;
		}


		public async Task<ArchiveInfo> ReadPackageArchive(Package.FileInfo fileInfo, Stream fileStream, CancellationToken cancelToken)
		{
			string imageFileName = fileInfo.ImageFileName;

			ZipArchive archive = await Task.Run(() => ZipArchive.Open(fileStream), cancelToken);

			try
			{
				// SingleOrDefault throws if more than one entry has that exact key, and a missing
				// entry becomes an IOException naming the file.
				ZipArchiveEntry imageFileEntry = archive.Entries.SingleOrDefault(entry => entry.Key == imageFileName);
				if (imageFileEntry == null)
				{
					throw new IOException($"Image file {imageFileName} not found in archive");
				}

				Stream imageStream = await Task.Run(() => imageFileEntry.OpenEntryStream(), cancelToken);

				return new ArchiveInfo(imageStream, imageFileEntry.Size);
			}
			finally
			{
				// The archive is disposed on every path, including right after the entry stream is
				// returned.
				archive?.Dispose();
			}
		}
	}
}
