/*
 * Carries the Drive an operation failed on and names it in the message: one constructor appends
 * DeviceId and Caption, the other the HRESULT's exception text and the drive's ToString.
 */
using System;
using System.Runtime.InteropServices;
using Flasher.Disks;

namespace Flasher.Disks
{
	public class DriveException : Exception
	{
		public Drive Drive { get; private set; }


		public DriveException(Drive drive, string message) : base(message + $" (drive {drive.DeviceId} '{drive.Caption}')")
		{
			Drive = drive;
		}


		public DriveException(Drive drive, string message, int hResult) : base($"{message}: {Marshal.GetExceptionForHR(hResult)} (drive: {drive})")
		{
			Drive = drive;
		}
	}
}
