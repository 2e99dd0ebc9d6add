/*
 * Exposes the ConfigurationSettings documents held in the LiteDB collection named "settings",
 * which GetAll returns in full with no filtering.
 */
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using LiteDB;
using System;
using System.Collections.Generic;

namespace Evbetro.HubSynchronization.WorkerService.Data.LiteDb
{
    public class ConfigurationSettingsLiteDBRepo : IRepository<ConfigurationSettings>
    {
        private readonly ILiteCollection<ConfigurationSettings> _configSettings;
        private readonly LiteDatabase _liteDb;
        public ConfigurationSettingsLiteDBRepo(LiteDatabase liteDb)
        {
            _liteDb = liteDb;
            // This collection is named "settings", not after its type as in the sibling
            // repositories, so anything that writes these documents must use this name.
            _configSettings = _liteDb.GetCollection<ConfigurationSettings>("settings");
        }

        public void Delete(ConfigurationSettings item)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<ConfigurationSettings> GetAll()
        {
            // Returns every stored settings document; an empty collection yields an empty
            // sequence, not null.
            return _configSettings.FindAll();
        }

        public ConfigurationSettings GetObject(string id)
        {
            throw new NotImplementedException();
        }

        public void Insert(ConfigurationSettings item)
        {
            throw new NotImplementedException();
        }

        public void Update(ConfigurationSettings item)
        {
            throw new NotImplementedException();
        }
    }
}
