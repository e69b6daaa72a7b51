/*
 * Adds no state of its own; both constructors pass the drive, message and optional hResult to
 * DriveException.
 */
namespace Flasher.Disks
{
    public class DriveLockException: DriveException
    {
        public DriveLockException(Drive drive, string message)
            : base(drive, message){}
        
        public DriveLockException(Drive drive, string message, int hResult)
            : base(drive, message, hResult) {}

        
    }
}
