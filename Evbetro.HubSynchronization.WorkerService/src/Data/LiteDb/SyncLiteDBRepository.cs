/*
 * Tracks sync activity logs in the LiteDB collection "SyncActivityLog" for one machine and client
 * at a time. Callers set MachineID and ClientID before calling GetAll, which returns that pair's
 * pending logs (Status "P") oldest first. Update marks a log as sent by stamping SyncedOn and
 * setting Status to "S", which drops it from later GetAll results.
 */
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using LiteDB;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Evbetro.HubSynchronization.WorkerService.Data.LiteDb
{
    public class SyncLiteDBRepository : IRepository<SyncActivityLog>
    {
        private readonly ILiteCollection<SyncActivityLog> _syncActivityLog;
        /// <summary>
        /// Mutable filter state read by GetAll, so one instance serves one machine and client pair
        /// at a time.
        /// </summary>
        private string _clientID;
        private string _machineID;
        private DateTime _lastSyncedOn;
        private readonly LiteDatabase _liteDb;
        public string ClientID
        {
            get
            {
                return _clientID;
            }
            set
            {
                _clientID = value;
            }
        }
        public string MachineID
        {
            get
            {
                return _machineID;
            }
            set
            {
                _machineID = value;
            }
        }
        public DateTime LastSyncedOn
        {
            get
            {
                return _lastSyncedOn;
            }
            set
            {
                _lastSyncedOn = value;
            }
        }
        public SyncLiteDBRepository(LiteDatabase liteDb)
        {
           _liteDb = liteDb;
         // ObjectId auto-id lets LiteDB assign ids to logs inserted without one.
         _syncActivityLog = _liteDb.GetCollection<SyncActivityLog>("SyncActivityLog",BsonAutoId.ObjectId);
        }
        

        public void Delete(SyncActivityLog item)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<SyncActivityLog> GetAll()
        {
           // ClientID is parsed with Guid.Parse, so it must hold a GUID string because Guid.Parse
           // rejects null or malformed text. LiteDB filters the matches, and OrderBy then sorts
           // them in memory by CreatedOn, ascending.
           return _syncActivityLog.Find(x=>x.MachineID==MachineID && x.ClientID==Guid.Parse( ClientID )&& x.Status=="P").OrderBy(x=>x.CreatedOn);
        }

        public SyncActivityLog GetObject(string id)
        {
            throw new NotImplementedException();
        }

        public void Insert(SyncActivityLog item)
        {
            throw new NotImplementedException();
        }

        public void Update(SyncActivityLog item)
        {
            // DateTime.Now stamps local time, not UTC.
            item.SyncedOn = DateTime.Now;
            // Moving the log out of "P" keeps GetAll from returning it again, so it is sent only
            // once.
            item.Status = "S";
            _syncActivityLog.Update(item);
        }
    }
}
