/*
 * Stores configuration settings in the "settings" collection of a separate password-protected
 * LiteDB file, apart from the shared database the other repositories use. Each call opens the
 * file, does one read or write and disposes the connection, so no connection is held between
 * calls. Reads return the first document found, Update(ConfigurationSettings) acts as an upsert
 * keyed on Id, and the async methods wrap the same synchronous work in Task.Run.
 */
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.Service;
using LiteDB;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Evbetro.Hub.Repository
{
    public class ConfigurationSettingsRepository
    {
        /// <summary>
        /// Path of the LiteDB file, null-checked in the constructor and read on each OpenDatabase
        /// call.
        /// </summary>
        private readonly string _configDbPath;
        private const string CollectionName = "settings";
        public ConfigurationSettingsRepository(string configDbPath)
        {
            _configDbPath = configDbPath ?? throw new ArgumentNullException(nameof(configDbPath));
        }
        /// <summary>
        /// Builds a fresh LiteDatabase on each call; the caller owns it and disposes it with using.
        /// </summary>
        private LiteDatabase OpenDatabase()
        {
            var connectionString = new ConnectionString
            {
                Filename = _configDbPath,
                Password = "<config-db-password>"
            };

            return new LiteDatabase(connectionString);
        }

        /// <summary>
        /// Returns the first stored document, or null when the collection is empty; exceptions
        /// propagate unchanged.
        /// </summary>
        public ConfigurationSettings GetConfigurationSettings()
        {
            try
            {
                using (var db = OpenDatabase())
                {
                    var collection = db.GetCollection<ConfigurationSettings>(CollectionName);
                    return collection.FindAll().FirstOrDefault();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Changes only ModuleInstallationPath on the first document; when no document exists
        /// nothing is written, so this overload never creates settings.
        /// </summary>
        public void Update(string moduleInstallationNewPath)
        {
            if (string.IsNullOrWhiteSpace(moduleInstallationNewPath))
                throw new ArgumentException("Module installation path cannot be null or empty.", nameof(moduleInstallationNewPath));

            try
            {
                using (var db = OpenDatabase())
                {
                    var collection = db.GetCollection<ConfigurationSettings>(CollectionName);
                    var existingSettings = collection.FindAll().FirstOrDefault();
                    if (existingSettings != null)
                    {
                        existingSettings.ModuleInstallationPath = moduleInstallationNewPath;
                        collection.Update(existingSettings);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        public void Update(ConfigurationSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            try
            {
                using (var db = OpenDatabase())
                {
                    var collection = db.GetCollection<ConfigurationSettings>(CollectionName);
                    // Unique index on Id. When Update finds no document with the settings' Id it
                    // returns false and the document is inserted instead, so a first save into an
                    // empty file ends in Insert.
                    collection.EnsureIndex(x => x.Id, true);

                    if (!collection.Update(settings))
                    {
                        collection.Insert(settings);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        public void SaveConfigurationSettings(ConfigurationSettings settings)
        {
            Update(settings);
        }
        /// <summary>
        /// Runs the synchronous read on a thread-pool thread so callers can await it.
        /// </summary>
        public async Task<ConfigurationSettings?> GetFirstAsync()
        {
            return await Task.Run(() => GetConfigurationSettings());
        }
        public async Task UpdateAsync(ConfigurationSettings settings)
        {
            await Task.Run(() =>
            {
                Update(settings);
            });
        }

        /// <summary>
        /// Unlike UpdateAsync this always inserts, so a document whose Id already exists breaks the
        /// unique Id index and the insert throws.
        /// </summary>
        public async Task InsertAsync(ConfigurationSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            await Task.Run(() =>
            {
                try
                {
                    using (var db = OpenDatabase())
                    {
                        var collection = db.GetCollection<ConfigurationSettings>(CollectionName);
                        collection.EnsureIndex(x => x.Id, true);
                        collection.Insert(settings);
                    }
                }
                catch (Exception)
                {

                    throw;
                }

            });
        }

    }
}
