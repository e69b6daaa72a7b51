using System;
using System.Linq;

namespace Flasher.Helpers
{
    public static class Validation
    {
        private const int FarmHashLength = 40;

        /// <summary>
        /// A farm hash is exactly 40 hexadecimal digits.
        /// </summary>
        public static bool FarmHashValid(string? farmHash)
        {
            return farmHash != null && farmHash.Length == FarmHashLength && farmHash.All(Uri.IsHexDigit);
        }
    }
}
