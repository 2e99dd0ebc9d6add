/*
 * Opens or creates a LiteDB file and brings its schema up to CURRENT_DATABASE_VERSION. A new file
 * is stamped with the current version directly. An existing file reads its version record and runs
 * each later migration from MigrationConfigBuilder in ascending order, applying the listed
 * operations to documents. The stored version is raised only after all migrations return, so a
 * migration that throws leaves the old version in place and the remaining steps run again on the
 * next start.
 */
using Evbetro.Hub.Services;
using Evbetro.HubSynchronization.LiteDbModel;
using LiteDB;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Evbetro.Hub.Utility
{
    public static partial class DatabaseInitializer
    {
        // Current expected database version
        private const int CURRENT_DATABASE_VERSION = 4;

        public static void Initialize(string dbPath, string? password = null)
        {
            var directory = Path.GetDirectoryName(dbPath);
            // A bare file name has no directory part, so no folder is created and the file goes in
            // the working directory.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var connectionString = new LiteDB.ConnectionString
            {
                Filename = dbPath,
                Password = password
            };

            // This is checked before the database is opened, because opening creates the file. If
            // it were checked afterwards, a new file would be treated as version 1 and would run
            // every migration.
            bool isNewDatabase = !File.Exists(dbPath);

            using var db = new LiteDatabase(connectionString);
            
            if (isNewDatabase)
            {
                // For new databases, create all collections with current schema
                CreateInitialCollections(db);
            }
            else
            {
                // For existing databases, check and apply migrations
                EnsureDatabaseVersion(db, dbPath, password);
            }
        }
        
        private static void CreateInitialCollections(LiteDatabase db)
        {
            // Create all collections needed for the current version
            db.GetCollection("User");
            db.GetCollection("Client");
            
            // Create database version collection and set current version for new databases
            var versionCollection = db.GetCollection<DatabaseVersion>("_DatabaseVersion");
            // Id 1 is the key EnsureDatabaseVersion looks up. Recording CURRENT_DATABASE_VERSION
            // here means a fresh file skips every migration.
            versionCollection.Insert(new DatabaseVersion { Id = 1, Version = CURRENT_DATABASE_VERSION, LastUpdated = DateTime.UtcNow });
        }
        
        private static void EnsureDatabaseVersion(LiteDatabase database, string dbPath, string? password)
        {
            var versionCollection = database.GetCollection<DatabaseVersion>("_DatabaseVersion");
            var dbVersion = versionCollection.FindOne(x => x.Id == 1);
            
            // If no version record exists, this is likely an old database (version 1)
            if (dbVersion == null)
            {
                // A file without the record is treated as version 1, and the record is inserted
                // now. Every migration from 2 upward then runs; with CURRENT_DATABASE_VERSION at
                // 4, that is 2, 3 and 4.
                dbVersion = new DatabaseVersion { Id = 1, Version = 1 }; // Start from version 1 for old databases
                versionCollection.Insert(dbVersion);
            }
            
            // Apply migrations if needed
            ApplyMigrations(database, dbVersion.Version, CURRENT_DATABASE_VERSION, dbPath, password);
            
            // Update the version to current
            if (dbVersion.Version < CURRENT_DATABASE_VERSION)
            {
                // A stored version above the current one is neither migrated nor lowered.
                dbVersion.Version = CURRENT_DATABASE_VERSION;
                versionCollection.Update(dbVersion);
            }
        }
        
        private static void ApplyMigrations(LiteDatabase database, int fromVersion, int toVersion, string dbPath, string? password)
        {
            // Runs fromVersion+1 through toVersion inclusive: from 2 to 4 applies 3 then 4, and
            // from 4 to 4 applies none.
            for (int version = fromVersion + 1; version <= toVersion; version++)
            {
                ApplyMigration(database, version, dbPath, password);
            }
        }
        
        private static void ApplyMigration(LiteDatabase database, int version, string dbPath, string? password)
        {
            // Logging is optional because initialization can run before the service provider
            // exists, and every log call below checks for null.
            LoggingService? loggingService = null;
            try
            {
                // Try to get logging service, but don't fail if it's not available yet
                loggingService = App.ServiceProvider?.GetService<LoggingService>();
            }
            catch
            {
                // Logging service not available, continue with basic logging
            }

            try
            {
                // Load migration configuration from configuration system
                var migrationConfig = MigrationConfigBuilder.GetAllMigrations()
                                                           .FirstOrDefault(m => m.Version == version);
                
                // Only the first config with a matching Version is used. A version with no config
                // is only logged and still counts as done.
                if (migrationConfig != null)
                {
                    ExecuteMigrationConfig(database, migrationConfig, loggingService);
                }
                else
                {
                    // Log that this version has no specific migration configuration
                    if (loggingService != null)
                    {
                        loggingService.LogInformation("DatabaseMigration.ApplyMigration", 
                            $"No migration configuration found for version {version}");
                    }
                }
            }
            catch (Exception ex)
            {
                if (loggingService != null)
                {
                    loggingService.LogError("DatabaseMigration.ApplyMigration", ex);
                }
                // Rethrowing stops the remaining versions and propagates out of Initialize, so the
                // stored version is not raised.
                throw;
            }
        }
        
        private static void ExecuteMigrationConfig(LiteDatabase database, MigrationConfig config, LoggingService loggingService)
        {
            foreach (var operation in config.Operations)
            {
                // Operations run in list order, and an operation type not handled below is skipped
                // without notice.
                switch (operation.OperationType)
                {
                    case MigrationOperationType.AddColumn:
                        // DefaultValue is typed object, so T becomes object and the value's
                        // runtime type decides how it is stored.
                        AddColumnToCollection(database, operation.CollectionName, operation.ColumnName, operation.DefaultValue);
                        break;
                        
                    case MigrationOperationType.RemoveColumn:
                        RemoveColumnFromCollection(database, operation.CollectionName, operation.ColumnName);
                        break;
                        
                    case MigrationOperationType.RenameColumn:
                        RenameColumnInCollection(database, operation.CollectionName, operation.ColumnName, operation.NewColumnName);
                        break;
                        
                    case MigrationOperationType.SyncNewTable:
                        // The discarded task is already complete when the call returns: the method
                        // contains no await, so its whole body runs synchronously here. Its own
                        // catch logs any failure instead of failing the migration.
                        _ = SyncNewTableFromScylla(operation.CollectionName, loggingService, database);
                        break;
                        
                    case MigrationOperationType.RemoveTable:
                        RemoveTableFromDatabase(database, operation.CollectionName, loggingService);
                        break;
                }
            }
            
            loggingService?.LogInformation("DatabaseMigration.ExecuteMigrationConfig", 
                $"Migration completed successfully - Version: {config.Version}, Operations: {config.Operations.Count}");
        }

        /// <summary>
        /// Creates the collection locally and leaves a pending-sync marker; no data is fetched
        /// here. Errors are logged and swallowed, so the migration still counts as applied.
        /// </summary>
        private static async Task SyncNewTableFromScylla(string tableName, LoggingService loggingService, LiteDatabase database)
        {
            try
            {
                loggingService?.LogInformation("DatabaseMigration.SyncNewTable", "Creating table structure for new table: " + tableName);
                
                // The name match ignores case, so "UserPreferences" and "userpreferences" both get
                // the non-unique UserId index, while other names get a bare collection.
                if (tableName.ToLower() == "userpreferences")
                {
                    // create the UserPreferences table structure and the base indexes
                    var userPrefsCollection = database.GetCollection("UserPreferences");
                    userPrefsCollection.EnsureIndex("UserId", unique: false);
                    
                    loggingService?.LogInformation("DatabaseMigration.SyncNewTable", "Created UserPreferences table structure with UserId index");
                }
                else
                {
                    // just create a empty table
                    var tableCollection = database.GetCollection(tableName);
                    loggingService?.LogInformation("DatabaseMigration.SyncNewTable", "Created basic table structure for: " + tableName);
                }
                
                // add a marker document that tells the sync engine to pull data next time the app starts
                var markersCollection = database.GetCollection("_MigrationMarkers");
                var syncMarker = new BsonDocument
                {
                    ["_id"] = MigrationConstants.PendingSyncMarkerPrefix + tableName,
                    ["table_name"] = tableName,
                    ["created_at"] = DateTime.UtcNow,
                    ["status"] = "pending_initial_sync"
                };
                // The marker _id is the prefix plus the table name, so on a rerun Upsert replaces
                // the marker instead of adding a second one. RemoveTableFromDatabase deletes by
                // this same id.
                markersCollection.Upsert(syncMarker);
                
                loggingService?.LogInformation("DatabaseMigration.SyncNewTable", "Table '" + tableName + "' marked for initial sync after user login");
            }
            catch (Exception syncEx)
            {
                loggingService?.LogError("DatabaseMigration.SyncNewTable", 
                    new Exception($"Exception during table sync for '{tableName}': {syncEx.Message}", syncEx));
            }
        }
        
        /// <summary>
        /// Sets the column only on documents that lack it, so existing values are kept and a second
        /// run changes nothing more. With a null default, the field is written as BSON null.
        /// </summary>
        private static void AddColumnToCollection<T>(LiteDatabase database, string collectionName, string columnName, T defaultValue)
        {
            var collection = database.GetCollection(collectionName);
            var documents = collection.FindAll();
            
            foreach (var doc in documents)
            {
                var bsonDoc = doc.AsDocument;
                if (!bsonDoc.ContainsKey(columnName))
                {
                    bsonDoc[columnName] = ConvertToBsonValue(defaultValue);
                    collection.Update(bsonDoc);
                }
            }
        }

        /// <summary>
        /// Documents without the column are not rewritten, so repeating the step changes nothing.
        /// </summary>
        private static void RemoveColumnFromCollection(LiteDatabase database, string collectionName, string columnName)
        {
            var collection = database.GetCollection(collectionName);
            var documents = collection.FindAll();
            
            foreach (var doc in documents)
            {
                var bsonDoc = doc.AsDocument;
                if (bsonDoc.ContainsKey(columnName))
                {
                    bsonDoc.Remove(columnName);
                    collection.Update(bsonDoc);
                }
            }
        }

        /// <summary>
        /// For each document that has the old key, moves its value under the new key. If the new
        /// key already exists, it is overwritten with the old value.
        /// </summary>
        private static void RenameColumnInCollection(LiteDatabase database, string collectionName, string oldColumnName, string newColumnName)
        {
            var collection = database.GetCollection(collectionName);
            var documents = collection.FindAll();
            
            foreach (var doc in documents)
            {
                var bsonDoc = doc.AsDocument;
                if (bsonDoc.ContainsKey(oldColumnName))
                {
                    var value = bsonDoc[oldColumnName];
                    bsonDoc.Remove(oldColumnName);
                    bsonDoc[newColumnName] = value;
                    collection.Update(bsonDoc);
                }
            }
        }

        /// <summary>
        /// Drops the collection and any pending-sync marker left for it by an earlier migration.
        /// </summary>
        private static void RemoveTableFromDatabase(LiteDatabase database, string collectionName, LoggingService? loggingService)
        {
            // On an old file that runs migrations 2 then 3, version 2 creates UserPreferences and
            // its marker, and version 3 drops both, leaving neither.
            database.DropCollection(collectionName);
            database.GetCollection("_MigrationMarkers").Delete(MigrationConstants.PendingSyncMarkerPrefix + collectionName);
            loggingService?.LogInformation("DatabaseMigration.RemoveTable", "Removed table: " + collectionName);
        }

        private static BsonValue ConvertToBsonValue<T>(T value)
        {
            // Null becomes BsonValue.Null; any other value is serialized by BsonMapper.Global
            // using its runtime type rather than T.
            return value == null ? BsonValue.Null : BsonMapper.Global.Serialize(value.GetType(), value);
        }
    }
}
