using System.IO;
using Flasher.Helpers.Extensions;

namespace Flasher.Downloads
{
    /// <summary>
    /// One image package of the server's list; cached with XmlSerializer.
    /// </summary>
    public class Package
    {
        private const string ImageExtension = ".img";

        public string Version { get; set; } = "";

        public FileInfo File { get; set; } = new FileInfo();

        public class FileInfo
        {
            /// <summary>
            /// The archive's name on the server, e.g. "cyreto-1.2.img.xz".
            /// </summary>
            public string FileName { get; set; } = "";

            /// <summary>
            /// MD5 of the archive, lower-case hex.
            /// </summary>
            public string Md5 { get; set; } = "";

            /// <summary>
            /// The file name less its archive extension, ending in ".img": "cyreto-1.3.zip" gives
            /// "cyreto-1.3.img".
            /// </summary>
            public string ImageFileName
            {
                get
                {
                    string name = FileName.TrimEnd(Path.GetExtension(FileName));
                    return name.EndsWith(ImageExtension) ? name : name + ImageExtension;
                }
            }
        }
    }
}
