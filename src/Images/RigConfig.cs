namespace Flasher.Images
{
    /// <summary>
    /// Settings written into rig.conf on the flashed drive.
    /// </summary>
    public class RigConfig
    {
        private const string FarmHashPlaceholder = "%FARM_HASH%";

        public string FarmHash { get; set; } = "";

        public string ApplyTemplate(string template) => template.Replace(FarmHashPlaceholder, FarmHash);
    }
}
