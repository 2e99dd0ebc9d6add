/*
 * Stores User documents in the LiteDB collection "User". Lookups go by the string UserId, and
 * documents can be listed, inserted and updated.
 */
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using LiteDB;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Evbetro.HubSynchronization.WorkerService.Data.LiteDb
{
    public class UserLiteDBRepository : IRepository<User>
    {
        private readonly ILiteCollection<User> _user;
        private readonly LiteDatabase _liteDb;
        public UserLiteDBRepository(LiteDatabase liteDb)
        {
            _liteDb = liteDb;
            _user = _liteDb.GetCollection<User>("User");
        }

        public void Delete(User item)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<User> GetAll()
        {
            return _user.FindAll();
        }

        public User GetObject(string id)
        {
           // Returns the first User whose UserId equals id, or null when none does.
           return  _user.Find(x=>x.UserId==id).FirstOrDefault();
        }

        public void Insert(User item)
        {
            // Adds a new document, and an id already in the collection makes LiteDB raise a
            // duplicate key error.
            _user.Insert(item);
        }

        public void Update(User item)
        {
            // Replaces the stored User with the same document id; a user never inserted is not
            // added.
            _user.Update(item);
        }
    }
}
