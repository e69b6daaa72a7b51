using System;

namespace Flasher.Helpers.Extensions
{
    public enum Casing
    {
        Lower,
        Upper
    }

    public static class ByteArrayExtensions
    {
        public static string ToHexString(this byte[] bytes, Casing casing)
        {
            // The same bytes give "0a1b" with Lower and "0A1B" with Upper.
            return casing == Casing.Lower ? Convert.ToHexStringLower(bytes) : Convert.ToHexString(bytes);
        }
    }
}
