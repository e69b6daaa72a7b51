using System.Collections.Generic;

namespace Flasher.Downloads
{
    /// <summary>
    /// The server's package list; Hash tells an unchanged list.
    /// </summary>
    public class Manifest
    {
        public string Hash { get; set; } = "";

        public List<Package> Packages { get; set; } = new List<Package>();
    }
}
