using System;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;

namespace Evbetro.Hub.Services
{
    /// <summary>
    /// Where a practical was run, stored with its analytics (VRAnalytics.LocationData).
    /// </summary>
    public class LocationInfo
    {
        public string Ip { get; set; } = "";
        public string City { get; set; } = "";
        public string Loc { get; set; } = "";
    }

    /// <summary>
    /// Looks the machine's public address and city up online, and falls back to what the machine
    /// knows by itself, so an import never waits on the network.
    /// </summary>
    public static class LocationService
    {
        private const string LookupUrl = "https://ipinfo.io/json";

        public static async Task<LocationInfo> GetLocationInfoAsync()
        {
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                using var document = JsonDocument.Parse(await client.GetStringAsync(LookupUrl));
                var root = document.RootElement;
                string Read(string name) => root.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";
                return new LocationInfo { Ip = Read("ip"), City = Read("city"), Loc = Read("loc") };
            }
            catch (Exception)
            {
                return GetLocationInfoFast();
            }
        }

        /// <summary>
        /// Offline answer: the first local IPv4 address of an interface that is up, and the city
        /// part of the local time zone's id (e.g. "Europe/London" gives "London").
        /// </summary>
        public static LocationInfo GetLocationInfoFast()
        {
            var info = new LocationInfo();
            try
            {
                info.Ip = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => a.Address.ToString())
                    .FirstOrDefault() ?? "";
                var zone = TimeZoneInfo.Local.Id;
                info.City = zone.Contains('/') ? zone[(zone.LastIndexOf('/') + 1)..].Replace('_', ' ') : "";
            }
            catch (Exception)
            {
                // Leave the fields empty.
            }
            return info;
        }
    }
}
