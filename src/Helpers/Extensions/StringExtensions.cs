/*
 * Removes a given prefix or suffix once when present, returning the input unchanged otherwise.
 */
using System;

namespace Flasher.Helpers.Extensions
{
    public static class StringExtensions
    {
        public static string TrimStart(this string str, string prefix)
        {
            // StartsWith here is culture-sensitive; "vv1".TrimStart("v") gives "v1".
            return str.StartsWith(prefix)
                ? str.Substring(prefix.Length)
                : str;
        }

        public static string TrimEnd(this string str, string suffix)
        {
            return str.EndsWith(suffix)
                ? str.Substring(0, str.Length - suffix.Length)
                : str;
        }
    }
}
