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
  /// The PracticalActivityLogScyllaToLite class implements data transformation from Scylla database model to LiteDB model for Practical Activity Logs.
  /// It utilizes a shared service for database operations.
  /// </summary>
  public class PracticalActivityLogScyllaToLite : IDataTransformer<PracticalLog, PracticalActivityLog>
  {
    private readonly SharedLiteDbService _sharedDbService;
    /// <summary>
    /// Constructor for creating a PracticalActivityLogScyllaToLite instance.
    /// </summary>
    /// <param name="sharedDbService">The shared database service.</param>
    public PracticalActivityLogScyllaToLite(SharedLiteDbService sharedDbService)
    {
      _sharedDbService = sharedDbService;
    }
    /// <summary>
    /// Transforms a PracticalLog instance from the Scylla database model to a PracticalActivityLog instance for LiteDB.
    /// It checks for modifications and updates corresponding properties.
    /// </summary>
    /// <param name="source">The source PracticalLog instance to transform.</param>
    /// <param name="modifiedChanges">List of modified changes if the object is an update.</param>
    /// <returns>The transformed PracticalActivityLog instance for LiteDB.</returns>
    public PracticalActivityLog Transform(PracticalLog source, List<ModifiedChanges> modifiedChanges)
    {
      try
      {
        PracticalActivityLog existingEntity = _sharedDbService.Execute(db =>
        {
          IRepository<PracticalActivityLog> repo = new PracticalActivityLogLiteDBRepo(db);
          // LiteDB records are keyed by the string form of LogID, matching the key used when
          // reading them from Scylla.
          return repo.GetObject(Convert.ToString(source.LogID));
        });
        if (existingEntity == null)
        {
          // Duration and FormattedDuration are not copied; the local record derives them from
          // StartTime and EndTime.
          existingEntity = new PracticalActivityLog
          {
            LogId = source.LogID,
            LoggedInUser = source.LoggedInUser.ToString(),
            PracticalUser = source.PracticalUser?.ToString(),
            PracticalID = source.PracticalID.ToString(),
            PackageID = source.PackageID?.ToString(),
            ClientID = source.ClientID.ToString(),
            MachineID = source.MachineID,
            ModuleID = source.ModuleID.ToString(),
            StartTime = source.StartTime,
            EndTime = source.EndTime,
            CreatedOn = source.CreatedOn
          };
        }
        else if (modifiedChanges != null)
        {
          foreach (var change in modifiedChanges)
          {
            // Property names outside these cases are ignored; there is no reflection fallback in
            // this direction.
            switch (change.PropertyName)
            {
              case "LoggedInUser":
                existingEntity.LoggedInUser = change.NewValue;
                break;
              case "PracticalUser":
                existingEntity.PracticalUser = change.NewValue;
                break;
              case "PracticalID":
                existingEntity.PracticalID = change.NewValue;
                break;
              case "PackageID":
                existingEntity.PackageID = change.NewValue;
                break;
              case "ClientID":
                existingEntity.ClientID = change.NewValue;
                break;
              case "MachineID":
                existingEntity.MachineID = change.NewValue;
                break;
              case "ModuleID":
                existingEntity.ModuleID = change.NewValue;
                break;
              case "StartTime":
                // Convert.ToDateTime returns DateTime.MinValue for a null value and throws
                // FormatException for text it cannot parse.
                existingEntity.StartTime = Convert.ToDateTime(change.NewValue);
                break;
              case "EndTime":
                existingEntity.EndTime = Convert.ToDateTime(change.NewValue);
                break;
              case "CreatedOn":
                existingEntity.CreatedOn = Convert.ToDateTime(change.NewValue);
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

    public IEnumerable<PracticalActivityLog> TransformMany(IEnumerable<PracticalLog> sources)
    {
      throw new NotSupportedException();
    }
  }
}
