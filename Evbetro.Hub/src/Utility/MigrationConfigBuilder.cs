/*
 * Returns a freshly built list of migrations keyed by target version, which ApplyMigration
 * searches once per version. A version runs only while it is at most CURRENT_DATABASE_VERSION in
 * DatabaseInitializer, so a new entry also needs that constant raised. Only the first entry for a
 * version is used.
 */
using System;
using System.Collections.Generic;

namespace Evbetro.Hub.Utility
{
    public static class MigrationConfigBuilder
    {
        public static List<MigrationConfig> GetAllMigrations()
        {
            return new List<MigrationConfig>
            {
                new MigrationConfig
                {
                    // A file upgraded from version 1 runs this entry and the next two in turn.
                    Version = 2,
                    Operations = new List<MigrationOperation>
                    {
                        new MigrationOperation
                        {
                            // Creates the UserPreferences collection and queues it for initial
                            // sync.
                            OperationType = MigrationOperationType.SyncNewTable,
                            CollectionName = "UserPreferences",
                            DefaultValue = null,
                            DataType = "table_sync"
                        }
                    }
                },
                new MigrationConfig
                {
                    Version = 3,
                    Operations = new List<MigrationOperation>
                    {
                        new MigrationOperation
                        {
                            // Drops the UserPreferences collection and the pending-sync marker
                            // that version 2 created for it.
                            OperationType = MigrationOperationType.RemoveTable,
                            CollectionName = "UserPreferences",
                            DefaultValue = null,
                            DataType = "table_removal"
                        }
                    }
                },
                new MigrationConfig
                {
                    Version = 4,
                    Operations = new List<MigrationOperation>
                    {
                        new MigrationOperation
                        {
                            // A collection with no documents gets no changes.
                            OperationType = MigrationOperationType.AddColumn,
                            CollectionName = "Client",
                            ColumnName = "Logo" ,
                            DefaultValue = null,
                            DataType = "string"
                        }
                    }
                } 
            };
        }

    }
}
