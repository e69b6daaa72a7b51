using System;

namespace Flasher.Downloads
{
    public class ManifestParseException : Exception
    {
        /// <summary>
        /// The text that failed to parse.
        /// </summary>
        public string Context { get; }

        public ManifestParseException(string message, string context) : base(message)
        {
            Context = context;
        }
    }
}
