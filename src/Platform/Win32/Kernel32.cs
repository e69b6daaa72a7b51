using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Flasher.Platform.Win32
{
	/// <summary>
	/// Flags, so access rights combine with '|', e.g. GenericRead | GenericWrite.
	/// </summary>
	[Flags]
	public enum EFileAccess : uint
	{
		GenericRead = 0x80000000,
		GenericWrite = 0x40000000
	}

	[Flags]
	public enum EFileShareMode : uint
	{
		FileShareRead = 0x00000001,
		FileShareWrite = 0x00000002
	}

	public enum CreationDisposition : uint
	{
		OpenExisting = 3
	}

	public enum IoControlCode : uint
	{
		FSCTL_LOCK_VOLUME = 0x00090018,
		FSCTL_UNLOCK_VOLUME = 0x0009001C,
		FSCTL_DISMOUNT_VOLUME = 0x00090020
	}

	public static class Kernel32
	{
		/// <summary>
		/// The returned SafeFileHandle closes itself on Dispose. On failure it is invalid, and
		/// Marshal.GetLastWin32Error gives the cause.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateFileW")]
		public static extern SafeFileHandle CreateFile(
			string fileName,
			EFileAccess desiredAccess,
			EFileShareMode shareMode,
			IntPtr securityAttributes,
			CreationDisposition creationDisposition,
			uint flagsAndAttributes,
			IntPtr templateFile);

		/// <summary>
		/// Returns false on failure; SetLastError keeps the error code for
		/// Marshal.GetLastWin32Error.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool DeviceIoControl(
			SafeFileHandle device,
			IoControlCode ioControlCode,
			IntPtr inBuffer,
			uint inBufferSize,
			IntPtr outBuffer,
			uint outBufferSize,
			out int bytesReturned,
			IntPtr overlapped);

		/// <summary>
		/// Nonzero means success. numberOfBytesWritten can still be less than numberOfBytesToWrite.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern int WriteFile(
			SafeFileHandle file,
			byte[] buffer,
			int numberOfBytesToWrite,
			out int numberOfBytesWritten,
			IntPtr overlapped);
	}
}
