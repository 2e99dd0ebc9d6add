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
  /// The UserActivityLogLiteToScylla class implements data transformation from LiteDB model to Scylla database model for User Activity Logs.
  /// It utilizes a shared service for database operations.
  /// </summary>
  public class UserActivityLogLiteToScylla : IDataTransformer<UserActivityLog, UserLog>
  {
    private readonly ISession _session;
    private readonly SharedLiteDbService _sharedDbService;
    /// <summary>
    /// Constructor for creating a UserActivityLogLiteToScylla instance.
    /// </summary>
    /// <param name="sharedDbService">The shared database service.</param>
    /// <param name="session">The session for database operations.</param>
    public UserActivityLogLiteToScylla(SharedLiteDbService sharedDbService, ISession session)
    {
      _session = session;
      _sharedDbService = sharedDbService;
    }
    /// <summary>
    /// Transforms a UserActivityLog instance from the LiteDB model to a UserLog instance for Scylla.
    /// </summary>
    /// <param name="source">The source UserActivityLog instance to transform.</param>
    /// <param name="modifiedChanges">List of modified changes if the object is an update.</param>
    /// <returns>The transformed UserLog instance for Scylla.</returns>
    public UserLog Transform(UserActivityLog source, List<ModifiedChanges> modifiedChanges)
    {
      try
      {
        IRepository<UserLog> repo = new UserActivityLogScyllaDBRepo(_session);
        // The Scylla lookup key is the string form of UserActivityLogID.
        UserLog existingEntity = repo.GetObject(source.UserActivityLogID.ToString());

        var activityLog = _sharedDbService.Execute(
          db =>
          {
            IRepository<UserActivityLog> userActivityLogLiteRepo = new UserActivityLogLiteDBRepo(db);
            return userActivityLogLiteRepo.GetObject(source.UserActivityLogID.ToString());
          });


        if (existingEntity == null)
        {
          existingEntity = new UserLog
          {
            LogID = source.UserActivityLogID,
            ClientID = Guid.Parse(source.ClientID),
            UserID = Guid.Parse(source.UserID),
            ModuleID = string.IsNullOrEmpty(source.ModuleID) ? (Guid?)null : Guid.Parse(source.ModuleID),
            MachineID = source.MachineID,
            Action = source.Action,
            CreatedOn = Convert.ToDateTime(source.CreatedOn)
          };
        }
        return existingEntity;
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    public IEnumerable<UserLog> TransformMany(IEnumerable<UserActivityLog> sources)
    {
      throw new NotSupportedException();
    }
  }
}
