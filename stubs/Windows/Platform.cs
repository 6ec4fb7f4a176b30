// Stand-in for the Windows platform: API presence, device family/version, display scale and host names.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Windows.Foundation.Metadata
{
    public static partial class ApiInformation
    {
        const ushort UniversalApiContractVersion = 8;

        /// <summary>
        /// Only UniversalApiContract up to major version 8 counts as present in this stub, while
        /// Windows reports every contract the running system has.
        /// </summary>
        public static bool IsApiContractPresent(string contractName, ushort majorVersion) =>
            contractName == "Windows.Foundation.UniversalApiContract" && majorVersion <= UniversalApiContractVersion;

        /// <summary>
        /// Looks only in this stub's own assembly, where Windows checks its metadata for the type.
        /// </summary>
        public static bool IsTypePresent(string typeName) => typeof(ApiInformation).Assembly.GetType(typeName) != null;

        public static bool IsPropertyPresent(string typeName, string propertyName) =>
            typeof(ApiInformation).Assembly.GetType(typeName)?.GetProperty(propertyName) != null;
    }
}

namespace Windows.System.Profile
{
    public partial class AnalyticsVersionInfo
    {
        public string DeviceFamily { get; set; } = "Windows.Desktop";
        public string DeviceFamilyVersion { get; set; } = (10UL << 48 | 0UL << 32 | 19041UL << 16).ToString();
    }

    public static partial class AnalyticsInfo
    {
        public static AnalyticsVersionInfo VersionInfo { get; } = new AnalyticsVersionInfo();
    }
}

namespace Windows.Graphics.Display
{
    public partial class DisplayInformation
    {
        public static double Scale { get; set; } = 1;
        public static DisplayInformation GetForCurrentView() => new DisplayInformation();
        public double RawPixelsPerViewPixel => Scale;
    }
}

namespace Windows.Networking
{
    public enum HostNameType { DomainName, Ipv4, Ipv6 }

    public partial class HostName
    {
        public HostName(string hostName)
        {
            DisplayName = hostName;
            Type = IPAddress.TryParse(hostName, out var a)
                ? a.AddressFamily == AddressFamily.InterNetworkV6 ? HostNameType.Ipv6 : HostNameType.Ipv4
                : HostNameType.DomainName;
        }
        public string CanonicalName => Type == HostNameType.DomainName ? DisplayName.ToLowerInvariant() : IPAddress.Parse(DisplayName).ToString();
        public string DisplayName { get; }
        public HostNameType Type { get; }
    }
}

namespace Windows.Networking.Connectivity
{
    public static partial class NetworkInformation
    {
        public static IReadOnlyList<HostName> GetHostNames()
        {
            var names = new List<HostName> { new HostName(Dns.GetHostName()) };
            names.AddRange(NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address)
                .Where(a => !IPAddress.IsLoopback(a))
                .Select(a => new HostName(a.ToString())));
            return names;
        }
    }
}
