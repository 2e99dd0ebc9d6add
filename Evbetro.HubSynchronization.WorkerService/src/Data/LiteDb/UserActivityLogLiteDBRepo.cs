/*
 * Stores user activity logs in the LiteDB collection "UserActivityLog", where each log is
 * identified by its GUID UserActivityLogID. Logs can be listed, looked up by that GUID in string
 * form, inserted and updated.
 */
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using LiteDB;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Evbetro.HubSynchronization.WorkerService.Data.LiteDb
{
    public class UserActivityLogLiteDBRepo : IRepository<UserActivityLog>
    {
        private readonly ILiteCollection<UserActivityLog> _userActivityLog;
        private readonly LiteDatabase _liteDb;
        public UserActivityLogLiteDBRepo(LiteDatabase liteDb)
        {
            _liteDb = liteDb;
            ILiteCollection<User> user = _liteDb.GetCollection<User>("User");
            _userActivityLog = _liteDb.GetCollection<UserActivityLog>("UserActivityLog");
        }

        public void Delete(UserActivityLog item)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<UserActivityLog> GetAll()
        {
            return _userActivityLog.FindAll();
        }

        public UserActivityLog GetObject(string id)
        {
            // id must be text the Guid constructor accepts, and that constructor rejects null or
            // malformed strings. The result is null when no log has that UserActivityLogID.
            return _userActivityLog.Find(x => x.UserActivityLogID == new Guid( id)).FirstOrDefault();
        }

        public void Insert(UserActivityLog item)
        {
            // Insert adds a new document, and an id already present in the collection makes LiteDB
            // raise a duplicate key error.
            _userActivityLog.Insert(item);
        }

        public void Update(UserActivityLog item)
        {
            // Replaces the stored log with the same document id and does not insert one that is
            // missing.
            _userActivityLog.Update(item);
        }
    }
}
