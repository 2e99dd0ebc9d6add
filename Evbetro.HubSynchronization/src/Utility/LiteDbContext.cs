using LiteDB;

namespace Evbetro.HubSynchronization.Utility
{
    public class LiteDbContext
    {
        public LiteDatabase Database { get; }

        /// <summary>
        /// Opens the file with the Password from the settings.
        /// </summary>
        public LiteDbContext(LiteDbSettings settings)
        {
            Database = new LiteDatabase(new ConnectionString
            {
                Filename = settings.DatabasePath,
                Password = settings.Password
            });
        }
    }
}
