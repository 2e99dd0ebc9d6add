/*
 * Produces the ScyllaDB ClientUsers row for a LiteDB User by reading the current row by user ID
 * through ClientUsersScyllaDBRepo. A missing row is built from the user's client ID, user ID and
 * PIN, and any change list is ignored. An existing row receives each change by reflection. Nothing
 * is written back here.
 */
using Cassandra;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.Service;
using Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using ScyllaClientUser = Evbetro.HubSynchronization.ScyllaDbModel.ClientUsers;

namespace Evbetro.HubSynchronization.WorkerService.Transform
{
    public class ClientUsersLiteToScylla : IDataTransformer<User, ScyllaClientUser>
    {
        private readonly ISession _session;
        private readonly SharedLiteDbService _sharedDbService;

        public ClientUsersLiteToScylla(ISession session, SharedLiteDbService sharedDbService)
        {
            _session = session;
            _sharedDbService = sharedDbService;
        }

        public ClientUsersLiteToScylla(ISession session)
        {
            _session = session;
            _sharedDbService = null!;
        }

        public ScyllaClientUser Transform(User source, List<ModifiedChanges>? modifiedChanges)
        {
            try
            {
                IRepository<ScyllaClientUser> repository = new ClientUsersScyllaDBRepo(_session);
                // source must be non-null and carry a UserId, and the lookup key is the raw UserId
                // string.
                ScyllaClientUser target = repository.GetObject(source.UserId!);

                if (target == null)
                {
                    // ClientId and UserId must be GUID text; otherwise the Guid constructor throws
                    // and the exception reaches the caller.
                    target = new ScyllaClientUser
                    {
                        ClientID = new Guid(source.ClientId!),
                        UserID = new Guid(source.UserId!),
                        UserPin = source.Pin!,
                    };
                }
                else if (target != null && modifiedChanges != null)
                {
                    foreach (var change in modifiedChanges)
                    {
                        var property = typeof(ScyllaClientUser).GetProperty(change.PropertyName!);
                        if (property != null)
                        {
                            // GUID properties accept only parseable text. An invalid value such as
                            // "abc" is skipped without failing, which leaves the old value in
                            // place.
                            if (property.PropertyType == typeof(Guid) || property.PropertyType == typeof(Guid?))
                            {
                                if (Guid.TryParse(change.NewValue, out Guid guidValue))
                                {
                                    property.SetValue(target, guidValue);
                                }
                            }
                            else
                            {
                                // Every other matching property receives NewValue as a string.
                                property.SetValue(target, change.NewValue);
                            }
                        }
                    }
                }

                return target;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public IEnumerable<ScyllaClientUser> TransformMany(IEnumerable<User> sources)
        {
            throw new NotSupportedException();
        }
    }
}
