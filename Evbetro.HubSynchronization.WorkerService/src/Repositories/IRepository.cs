using System.Collections.Generic;

namespace Evbetro.HubSynchronization.WorkerService.Repositories
{
    /// <summary>
    /// One store's table or collection; GetObject looks a record up by its id as text.
    /// </summary>
    public interface IRepository<T>
    {
        void Delete(T item);
        IEnumerable<T> GetAll();
        T GetObject(string id);
        void Insert(T item);
        void Update(T item);
    }
}
