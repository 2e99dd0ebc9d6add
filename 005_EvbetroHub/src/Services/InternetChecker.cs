using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Evbetro.Hub.Services
{
    /// <summary>
    /// Reachability is checked by a single request, so a blocked or slow site counts as offline.
    /// </summary>
    public class InternetChecker
    {
        public static async Task<bool> IsInternetAvailableAsync()
        {
            try
            {
                // A new HttpClient is created on each call; the 5 second timeout bounds the wait,
                // and a timeout returns false.
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(5);
                using var response = await client.GetAsync("https://www.google.com");
                // Non-success status codes return false, even though the network answered.
                return response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
