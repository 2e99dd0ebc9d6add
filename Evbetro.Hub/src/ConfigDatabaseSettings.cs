namespace Evbetro.Hub
{
    /// <summary>
    /// Settings for the config database
    /// </summary>
    public class ConfigDatabaseSettings
    {
        /// <summary>
        /// Path to the config database file; nothing here checks that it is set.
        /// </summary>
        public string DBPath { get; set; }
    }
}
