/*
 * Like VolumeLockException, a bare VolumeException subtype whose constructors pass the volume,
 * message and optional hResult straight through.
 */
namespace Flasher.Disks
{
    public class VolumeUnmountException: VolumeException
    {
        public VolumeUnmountException(string volume, string message)
            : base(volume, message){}
        
        public VolumeUnmountException(string volume, string message, int hResult)
            : base(volume, message, hResult) {}
    }
}
