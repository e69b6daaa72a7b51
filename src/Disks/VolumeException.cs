/*
 * Carries the volume name an operation failed on and appends it to the message, optionally with
 * the exception text for a Win32 HRESULT.
 */
using System;
using System.Runtime.InteropServices;


namespace Flasher.Disks
{
	public class VolumeException : Exception
	{
		public string Volume { get; }


		public VolumeException(string volume, string message) : base(message + $" (volume {volume})")
		{
			Volume = volume;
		}


		public VolumeException(string volume, string message, int hResult) : base($"{message}: {Marshal.GetExceptionForHR(hResult)} (volume: {volume})")
		{
			Volume = volume;
		}
	}
}
