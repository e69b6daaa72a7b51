/*
 * VolumeException subtype that names the volume by a string; both constructors forward their
 * arguments to the base unchanged.
 */
namespace Flasher.Disks
{
    public class VolumeLockException: VolumeException
    {
        public VolumeLockException(string volume, string message)
            : base(volume, message){}
        
        public VolumeLockException(string volume, string message, int hResult)
            : base(volume, message, hResult) {}
    }
}
