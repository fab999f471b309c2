using System.Net;
using System.Net.Sockets;

namespace IPVideoTranscoder.Utilities;

/// <summary>Reads udp://host:port, udp://nic@host:port, udp://@host:port and ?localaddr=nic destinations.</summary>
public static class UdpDestinationUrl
{
    public static bool TryParse(string value, out string address, out string interfaceAddress,
        out IReadOnlyDictionary<string, string> query)
    {
        // Out values are set before any check, so a false result still leaves empty strings and an
        // empty, case-insensitive dictionary.
        address = ""; interfaceAddress = "";
        var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        query = parameters;
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != "udp"
            || string.IsNullOrWhiteSpace(uri.Host) || uri.IsDefaultPort || uri.Port is <= 0 or > 65_535)
            return false;
        foreach (var pair in uri.Query.TrimStart('?').Split(['&'], StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split(['='], 2);
            parameters[Uri.UnescapeDataString(parts[0])] = parts.Length == 2 ? Uri.UnescapeDataString(parts[1]) : "";
        }
        if (parameters.TryGetValue("localaddr", out var localAddress))
        {
            interfaceAddress = localAddress;
            parameters.Remove("localaddr");
        }
        if (!string.IsNullOrEmpty(uri.UserInfo)) interfaceAddress = Uri.UnescapeDataString(uri.UserInfo);
        address = $"udp://{uri.Authority}";
        return true;
    }

    public static bool IsMulticastHost(string host) =>
        IPAddress.TryParse(host.Trim('[', ']'), out var ip) && (ip.AddressFamily == AddressFamily.InterNetworkV6
            ? ip.IsIPv6Multicast
            : ip.GetAddressBytes()[0] is >= 224 and <= 239);

    public static string NormalizeForFfmpeg(string address, IReadOnlyDictionary<string, string> parameters) =>
        parameters.Count == 0
            ? address
            : address + "?" + string.Join("&", parameters.Select(pair => $"{pair.Key}={Uri.EscapeDataString(pair.Value)}"));
}
