/*
 * A plain holder for two path strings, with no defaults or checks.
 */
namespace Evbetro.Hub.Utility;

public class DatabaseSettings
{
    public string DBPath { get; set; }
    public string ConfigDBPath { get; set; }
}
