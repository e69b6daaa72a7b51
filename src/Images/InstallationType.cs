namespace Flasher.Images
{
    /// <summary>
    /// Only one member, so BootImage is also the default value.
    /// </summary>
    public enum InstallationType
    {
        BootImage
    }
}
