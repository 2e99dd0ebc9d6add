/*
 * Maps a LiteDB configuration settings record onto its Scylla counterpart, keyed by client ID.
 * Transform builds a Scylla repository over the injected session on each call and looks for an
 * existing row. If none exists, it copies all five fields from the source; otherwise it replays
 * the supplied property changes onto the stored row and returns it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Cassandra;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb;
using Evbetro.HubSynchronization.WorkerService.Repositories;

namespace Evbetro.HubSynchronization.WorkerService.Transform
{

  public class ConfigurationSettingsLiteToScylla : IDataTransformer<LiteDbModel.ConfigurationSettings, ScyllaDbModel.ConfigurationSettings>
  {
    private readonly ISession _session;
    public ConfigurationSettingsLiteToScylla(ISession session)
    {
      _session = session;
    }
    public ScyllaDbModel.ConfigurationSettings Transform(LiteDbModel.ConfigurationSettings source,List<ModifiedChanges> modifiedChanges)
    {
      try
      {
        IRepository<ScyllaDbModel.ConfigurationSettings> repo = new ConfigurationSettingsScyllaDBRepo(_session);
        // The lookup uses the raw ClientID string. A null result is the only path that builds a
        // new entity, and that path ignores modifiedChanges; new Guid throws FormatException if
        // ClientID is not a GUID.
        ScyllaDbModel.ConfigurationSettings existingEntity = repo.GetObject(source.ClientID);
        if (existingEntity == null)
        {
          existingEntity = new ScyllaDbModel.ConfigurationSettings
          {
            ClientID = new Guid(source.ClientID),
            BlobContainerName = source.BlobContainerName,
            BlobStorageName = source.BlobStorageName,
            StorageConnectionString = source.StorageConnectionString,
            ModuleInstallationPath = source.ModuleInstallationPath
          };
        }
        else if (existingEntity != null && modifiedChanges != null)
        {
          // Changes are applied in list order, so the later entry wins when two name the same
          // property. An existing entity with null modifiedChanges is returned unchanged.
          foreach (var change in modifiedChanges)
          {
            switch (change.PropertyName)
            {
              case "BlobContainerName":
                existingEntity.BlobContainerName = change.NewValue;
                break;
              case "BlobStorageName":
                existingEntity.BlobStorageName = change.NewValue;
                break;
              case "StorageConnectionString":
                existingEntity.StorageConnectionString = change.NewValue;
                break;
              case "ModuleInstallationPath":
                existingEntity.ModuleInstallationPath = change.NewValue;
                break;
              default:
                // Names outside the four above are resolved by reflection; an unknown name yields
                // null and is skipped. NewValue is assigned as is, so only string-typed properties
                // accept it.
                PropertyInfo propertyInfo = typeof(ScyllaDbModel.ConfigurationSettings).GetProperty(change.PropertyName);
                propertyInfo?.SetValue(existingEntity, change.NewValue);
                break;
            }
          }
        }
        return existingEntity;
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    public IEnumerable<ScyllaDbModel.ConfigurationSettings> TransformMany(IEnumerable<LiteDbModel.ConfigurationSettings> sources)
    {
      throw new NotSupportedException();
    }
  }
}
