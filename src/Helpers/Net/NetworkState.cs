using System.Net.NetworkInformation;

namespace Flasher.Helpers.Net
{
    public static class NetworkState
    {
        /// <summary>
        /// True when any network interface is up, which does not prove a server can be reached.
        /// </summary>
        public static bool IsInternetAvailable() => NetworkInterface.GetIsNetworkAvailable();
    }
}
