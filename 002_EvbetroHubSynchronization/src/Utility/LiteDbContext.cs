using LiteDB;

namespace Evbetro.HubSynchronization.Utility
{
    public class LiteDbContext
    {
        public LiteDatabase Database { get; }

        /// <summary>
        /// Opens the file without a password, so Password from the settings is never applied here.
        /// </summary>
        public LiteDbContext(LiteDbSettings settings)
        {
            Database = new LiteDatabase(settings.DatabasePath);
        }
    }
}
