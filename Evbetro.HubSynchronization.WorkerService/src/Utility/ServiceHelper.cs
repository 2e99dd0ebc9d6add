/*
 * Holds a settable static service provider, null until some code assigns it.
 */
using System;

namespace Evbetro.HubSynchronization.WorkerService.Utility
{
    public static class ServiceHelper
    {
        public static IServiceProvider ServiceProvider { get; set; }
    }
}
