using System.Net.NetworkInformation;

namespace Internet
{
    public static class CheckConnection
    {
        // true when this machine has a network connection up
        public static bool IsConnectedToInternet()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
    }
}
