using System;
using System.IO;
using System.Linq;
using SharpCompress.Compressors.Xz;


namespace Flasher.Downloads.Formats.LZMA
{
	/// <summary>
	/// Reads the uncompressed size from the XZ index without decompressing, so the stream must
	/// support seeking.
	/// </summary>
	public class XzFileInfo
	{
		private const int XzFooterSize = 12;

		/// <summary>
	    /// Gets uncompressed size of seekable XZ archive stream
	    /// 
	    /// NOTES:
		/// - Index can be unpadded and padded. Index here means a Index Indicator encoded bits, stamping series
		///   of Index Records with Unpadded Sizes and Uncompressed Sizes fields.
		/// - Padding is irrelevant when backward seeking stream from end because seek relative to Footer (known size present)
	    /// </summary>
	    /// <param name="fileStream">Source stream of file being queried</param>
	    /// <returns>Uncompressed size in bytes</returns>
		public static ulong GetUncompressedSize(Stream fileStream)
		{
			if (!fileStream.CanSeek)
			{
				throw new InvalidOperationException("Cannot calculate XZ archive contents size, non-seekable stream passed");
			}

			// read stream footer - fixed size (12 bytes) part of stream at stream end
			fileStream.Seek(-XzFooterSize, SeekOrigin.End);
			// The footer's backward size gives how far the index sits before the footer.
			XZFooter footer = XZFooter.FromStream(fileStream);

			// read index data - dynamic size part of file
			fileStream.Seek(-(XzFooterSize + footer.BackwardSize), SeekOrigin.End);
			// The index starts 12 footer bytes plus backward size before the end, e.g. a 40-byte
			// index sits 52 bytes from the end.
			XZIndex index = XZIndex.FromStream(fileStream, indexMarkerAlreadyVerified: false);

			// reset stream for other consumers
			fileStream.Seek(0, SeekOrigin.Begin);

			// sum block sizes
			ulong uncompressedSize = index.Records.Select(r => r.UncompressedSize)
				.Aggregate((acc, x) => acc + x);

			// Aggregate without a seed throws on an index with no records; the sum wraps silently
			// if it exceeds ulong.
			return uncompressedSize;
		}
	}
}
