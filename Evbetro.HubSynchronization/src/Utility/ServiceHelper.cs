using System;

namespace Evbetro.HubSynchronization.Utility
{
    public static class ServiceHelper
    {
        /// <summary>
        /// A process-wide settable provider that stays null until something assigns it.
        /// </summary>
        public static IServiceProvider ServiceProvider { get; set; }
    }
}
