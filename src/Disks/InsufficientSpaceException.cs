/*
 * Reports a destination without enough space, keeping the raw byte count while the message shows
 * it formatted by UnitFormatter.
 */
using System;

namespace Flasher.Disks
{
	public class InsufficientSpaceException : Exception
	{
		public long RequestedSize { get; }
		public string Destination { get; }


		public InsufficientSpaceException(string destination, long requestedSize) : base($"No enough space on {destination}, at least {Helpers.UnitFormatter.FormatByteSize(requestedSize)} is required.")
		{
			RequestedSize = requestedSize;
			Destination = destination;
		}
	}
}
