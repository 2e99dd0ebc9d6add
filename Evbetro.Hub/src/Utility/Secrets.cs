/*
 * Exposes a single compile-time string constant shared across the app.
 */
namespace Evbetro.Hub.Utility;

public static class Secrets
{
    public const string ConfigDbPassword = "<CONFIG_DB_PASSWORD>";
}
