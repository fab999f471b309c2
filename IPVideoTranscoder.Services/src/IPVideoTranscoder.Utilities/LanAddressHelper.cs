using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace IPVideoTranscoder.Utilities;

/// <summary>The IPv4 addresses of this PC's active network interfaces.</summary>
public static class LanAddressHelper
{
    /// <summary>
    /// Null when no active IPv4 address exists.
    /// </summary>
    public static string? GetPreferredLanAddress() => GetAllLanAddresses().FirstOrDefault();

    /// <summary>Active non-loopback IPv4 addresses, those of interfaces with a gateway first.</summary>
    public static IReadOnlyList<string> GetAllLanAddresses()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(nic => nic.GetIPProperties())
                .OrderByDescending(properties => properties.GatewayAddresses.Any(gateway => !gateway.Address.Equals(IPAddress.Any)))
                .SelectMany(properties => properties.UnicastAddresses)
                .Select(unicast => unicast.Address)
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
                .Select(address => address.ToString())
                .Distinct()
                .ToList();
        }
        catch (NetworkInformationException)
        {
            return [];
        }
    }

    /// <summary>
    /// Compares parsed addresses, not text. Active entries that fail to parse never match.
    /// </summary>
    public static bool IsActiveLocalAddress(string address, IReadOnlyList<string> activeAddresses) =>
        IPAddress.TryParse(address.Trim(), out var parsed) && activeAddresses.Any(active => IPAddress.TryParse(active, out var candidate) && candidate.Equals(parsed));
}
