/*
 * Carries no message; the image download path throws it when no internet connection is detected.
 */
using System;

namespace Flasher.UI.Exceptions
{
    public class NetworkOfflineException: Exception
    {
        public NetworkOfflineException() { }
    }
}
