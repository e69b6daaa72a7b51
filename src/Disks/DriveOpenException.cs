/*
 * Distinct DriveException subtype that can be caught on its own; its constructors forward drive,
 * message and optional hResult unchanged.
 */
namespace Flasher.Disks
{
    public class DriveOpenException: DriveException
    {
        public DriveOpenException(Drive drive, string message)
            : base(drive, message){}
        
        public DriveOpenException(Drive drive, string message, int hResult)
            : base(drive, message, hResult) {}
    }
}
