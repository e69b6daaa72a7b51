using System;

namespace Flasher.Downloads
{
    /// <summary>
    /// Raised when a downloaded package does not match its listed MD5 hash sum.
    /// </summary>
    public class HashSumMismatchException : Exception
    {
        public HashSumMismatchException(string message) : base(message)
        {
        }
    }
}
