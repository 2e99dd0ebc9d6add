/*
 * Keeps a hash in a LiteDB file under the data directory and uses that same hash as the file's
 * password. The hash is stored only when the file is missing, so an existing file is never
 * rewritten. Reading opens the file with the supplied hash and returns the stored entry.
 */
using LiteDB;
using System.IO;

namespace Evbetro.Hub.Utility;

public static class ConfigurationDbManager
{
    public static string ConfigDbPath => Path.Combine(AppState.DataDirectory, "Configuration.db");

    public class ConfigEntry
    {
        public int Id { get; set; }
        public string Key { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }

    public static void EnsureAndStoreTPMHash(string tpmHash)
    {
        if (!File.Exists(ConfigDbPath))
        {
            var connectionString = new LiteDB.ConnectionString
            {
                Filename = ConfigDbPath,
                Password = tpmHash
            };

            using var db = new LiteDatabase(connectionString);
            var col = db.GetCollection<ConfigEntry>("Configuration");
            col.Insert(new ConfigEntry { Key = "TPMHash", Value = tpmHash });
        }
    }

    /// <summary>
    /// Any exception while opening or querying, such as a password that does not match the file,
    /// yields null, as does a file with no TPMHash entry.
    /// </summary>
    public static string? ReadStoredTPMHash(string tpmHash)
    {
        try
        {
            var connectionString = new LiteDB.ConnectionString
            {
                Filename = ConfigDbPath,
                Password = tpmHash 
            };

            using var db = new LiteDatabase(connectionString);

            var col = db.GetCollection<ConfigEntry>("Configuration");
            var entry = col.FindOne(x => x.Key == "TPMHash");
            return entry?.Value;
        }
        catch
        {
            return null;
        }
    }

}
