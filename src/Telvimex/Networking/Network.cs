using System.Linq;
using Windows.Networking;
using Windows.Networking.Connectivity;

namespace Telvimex.Networking
{
    public static class Network
    {
        /// <summary>"address:port" of this machine's first host name of the type; throws when there is none.</summary>
        public static string IpAddressPlusPort(int port, HostNameType type) =>
            $"{NetworkInformation.GetHostNames().First(h => h.Type == type).CanonicalName}:{port}";
    }
}
