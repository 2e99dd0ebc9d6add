using System;
using System.Collections.Generic;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Evbetro.HubSynchronization.Service;
using Evbetro.HubSynchronization.WorkerService.Data.LiteDb;
using Evbetro.HubSynchronization.WorkerService.Repositories;

namespace Evbetro.HubSynchronization.WorkerService.Transform
{
  /// <summary>
  /// The UserActivityLogScyllaToLite class implements data transformation from Scylla database model to LiteDB model for User Activity Logs.
  /// It utilizes a shared service for database operations.
  /// </summary>
  public class UserActivityLogScyllaToLite : IDataTransformer<UserLog, UserActivityLog>
  {
    private readonly SharedLiteDbService _sharedDbService;
    /// <summary>
    /// Constructor for creating a UserActivityLogScyllaToLite instance with a shared database service.
    /// </summary>
    /// <param name="sharedDbService">The shared database service.</param>
    public UserActivityLogScyllaToLite(SharedLiteDbService sharedDbService)
    {
      _sharedDbService = sharedDbService;
    }

    /// <summary>
    /// Default constructor for creating a UserActivityLogScyllaToLite instance.
    /// </summary>
    public UserActivityLogScyllaToLite()
    {
      _sharedDbService = null;
    }
    /// <summary>
    /// Transforms a UserLog instance from the Scylla database model to a UserActivityLog instance for LiteDB.
    /// It checks for modifications and updates corresponding properties.
    /// </summary>
    /// <param name="source">The source UserLog instance to transform.</param>
    /// <param name="modifiedChanges">List of modified changes if the object is an update.</param>
    /// <returns>The transformed UserActivityLog instance for LiteDB.</returns>
    public UserActivityLog Transform(UserLog source, List<ModifiedChanges> modifiedChanges)
    {
      try
      {

        UserActivityLog existingEntity = null;
        if (_sharedDbService is not null)
        {
          existingEntity = _sharedDbService.Execute(db =>
          {
            IRepository<UserActivityLog> repo = new UserActivityLogLiteDBRepo(db);
            return repo.GetObject(Convert.ToString(source.LogID));
          });
        }
        // A null result here means either the record is absent locally or no shared service was
        // provided.
        if (existingEntity == null)
        {
          existingEntity = new UserActivityLog
          {
            UserActivityLogID = source.LogID,
            ClientID = source.ClientID.ToString(),
            UserID = source.UserID.ToString(),
            ModuleID = source.ModuleID?.ToString(),
            MachineID = source.MachineID,
            Action = source.Action,
            CreatedOn = source.CreatedOn
          };
        }
        else if (modifiedChanges != null)
        {
          foreach (var change in modifiedChanges)
          {
            switch (change.PropertyName)
            {
              case "ClientID":
                existingEntity.ClientID = change.NewValue;
                break;
              case "UserID":
                existingEntity.UserID = change.NewValue;
                break;
              case "ModuleID":
                existingEntity.ModuleID = change.NewValue;
                break;
              case "MachineID":
                existingEntity.MachineID = change.NewValue;
                break;
              case "Action":
                existingEntity.Action = change.NewValue;
                break;
              case "CreatedOn":
                // An unparseable CreatedOn is skipped, so the earlier value is kept instead of an
                // exception being raised.
                if (DateTime.TryParse(change.NewValue, out DateTime createdOn))
                {
                  existingEntity.CreatedOn = createdOn;
                }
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

    public IEnumerable<UserActivityLog> TransformMany(IEnumerable<UserLog> sources)
    {
      throw new NotSupportedException();
    }
  }

}
