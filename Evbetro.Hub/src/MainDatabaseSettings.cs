namespace Evbetro.Hub
{
    /// <summary>
    /// Settings for the main database
    /// </summary>
    public class MainDatabaseSettings
    {
        public string DBPath { get; set; }
        /// <summary>
        /// Password for the main database, kept as plain text.
        /// </summary>
        public string Password { get; set; }
    }
}
