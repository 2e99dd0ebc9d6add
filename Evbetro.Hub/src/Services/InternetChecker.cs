/*
 * Reports connectivity by requesting CheckUrl with a new HttpClient and a five-second timeout.
 * Only a success status returns true; a failure status, a timeout, a DNS error or any other
 * exception returns false.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Evbetro.Hub.Services
{
    public class InternetChecker
    {
        /// <summary>The address asked; App sets it from appsettings.json (DatabaseSettings:InternetCheckUrl).</summary>
        public static string CheckUrl { get; set; } = "https://www.google.com";

        public static async Task<bool> IsInternetAvailableAsync()
        {
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(5);
                using var response = await client.GetAsync(CheckUrl);
                return response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
