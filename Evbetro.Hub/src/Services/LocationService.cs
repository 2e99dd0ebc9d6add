using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace Evbetro.Hub.Services;

/// <summary>
/// Where this machine is, in the form the activity records store (ip, city, "lat,long").
/// </summary>
public class LocationInfo
{
    public string Ip { get; set; } = "";
    public string City { get; set; } = "";
    public string Loc { get; set; } = "";
}

public static class LocationService
{
    private const string LookupUrl = "https://ipinfo.io/json";

    /// <summary>
    /// Asks the IP lookup service for the public address and its place; throws when offline.
    /// </summary>
    public static async Task<LocationInfo> GetLocationInfoAsync()
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var json = await client.GetStringAsync(LookupUrl);
        var root = JsonDocument.Parse(json).RootElement;
        string Read(string name) => root.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";
        return new LocationInfo { Ip = Read("ip"), City = Read("city"), Loc = Read("loc") };
    }

    /// <summary>
    /// Offline answer: the first IPv4 address of an active adapter, place unknown.
    /// </summary>
    public static LocationInfo GetLocationInfoFast()
    {
        var ip = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        return new LocationInfo { Ip = ip?.ToString() ?? "", City = "Unknown", Loc = "" };
    }
}
