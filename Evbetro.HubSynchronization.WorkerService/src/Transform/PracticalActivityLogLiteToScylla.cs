using System;
using System.Collections.Generic;
using Cassandra;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Evbetro.HubSynchronization.Service;
using Evbetro.HubSynchronization.WorkerService.Data.LiteDb;
using Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb;
using Evbetro.HubSynchronization.WorkerService.Repositories;

namespace Evbetro.HubSynchronization.WorkerService.Transform
{
  /// <summary>
  /// Builds a Scylla PracticalLog from a LiteDB PracticalActivityLog; records already in Scylla
  /// have their timing fields refreshed from the source.
  /// </summary>
  public class PracticalActivityLogLiteToScylla : IDataTransformer<PracticalActivityLog, PracticalLog>
  {
    private readonly ISession _session;
    private readonly SharedLiteDbService _sharedDbService;
    public PracticalActivityLogLiteToScylla(SharedLiteDbService sharedDbService, ISession session)
    {
      _session = session;
      _sharedDbService = sharedDbService;
    }
    public PracticalLog Transform(PracticalActivityLog source, List<ModifiedChanges> modifiedChanges)
    {
      try
      {
        IRepository<PracticalLog> repo = new PracticalActivityLogScyllaDBRepo(_session);
        // A null result is the only case that produces a new record; an existing Scylla entity has
        // its timing fields refreshed from the source.
        PracticalLog existingEntity = repo.GetObject(source.LogId.ToString());
        var practicalActivityLite = _sharedDbService.Execute(
          db =>
          {
            IRepository<PracticalActivityLog> practicalActivityLogLiteRepo = new PracticalActivityLogLiteDBRepo(db);
            return practicalActivityLogLiteRepo.GetObject(source.LogId.ToString());
          });

        if (existingEntity == null)
        {
          existingEntity = new PracticalLog
          {
            LogID = source.LogId,
            LoggedInUser = new Guid(source.LoggedInUser),
            PracticalUser = source.PracticalUser,
            PracticalID = new Guid(source.PracticalID),
            PackageID = string.IsNullOrEmpty(source.PackageID) ? null : new Guid(source.PackageID),
            ClientID = new Guid(source.ClientID),
            MachineID = string.IsNullOrEmpty(source.MachineID) ? "" : source.MachineID,
            ModuleID = new Guid(source.ModuleID),
            CreatedOn = source.CreatedOn,
          };
        }
        // New and existing records alike take their timing fields from the source.
        existingEntity.StartTime = source.StartTime;
        existingEntity.EndTime = source.EndTime;
        existingEntity.Duration = source.Duration.HasValue ? source.Duration.Value.Ticks : (long?)null;
        existingEntity.FormattedDuration = source.FormattedDuration;
        


        return existingEntity;
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    public IEnumerable<PracticalLog> TransformMany(IEnumerable<PracticalActivityLog> sources)
    {
      throw new NotSupportedException();
    }
  }
}
