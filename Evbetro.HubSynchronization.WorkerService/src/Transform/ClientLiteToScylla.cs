/*
 * Builds a ScyllaDB Clients row from a LiteDB Client, then overlays a list of changed properties.
 * The creator and last-updater IDs each become a pair of GUID and user name, with the name read
 * from the LiteDB user collection through SharedLiteDbService. No stored row is read for the
 * client itself, so every call builds a new row from the source.
 */
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.Service;
using Evbetro.HubSynchronization.WorkerService.Data.LiteDb;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using ScyllaClients = Evbetro.HubSynchronization.ScyllaDbModel.Clients;

namespace Evbetro.HubSynchronization.WorkerService.Transform
{
    public class ClientLiteToScylla : IDataTransformer<LiteDbModel.Client, ScyllaClients>
    {
        private readonly SharedLiteDbService _sharedDbService;

        public ClientLiteToScylla(SharedLiteDbService sharedDbService)
        {
            _sharedDbService = sharedDbService;
        }

        public ScyllaClients Transform(LiteDbModel.Client source, List<ModifiedChanges>? modifiedChanges)
        {
            try
            {

                // new Guid throws FormatException when ClientID, CreatedBy.UserId or a non-empty
                // UpdatedBy is not GUID text, and the exception reaches the caller.
                ScyllaClients client = new()
                {
                    ClientID = new Guid(source.ClientID!),
                    Name = source.Name,
                    IsActive = source.IsActive,
                    CreatedOn = source.CreatedOn,

                    CreatedBy = source.CreatedBy != null
                        ? new Tuple<Guid, string>(new Guid(source.CreatedBy.UserId!), GetUserNameById(source.CreatedBy.UserId!))
                        : null,

                    UpdatedOn = source.UpdatedOn,
                    UpdatedBy = string.IsNullOrEmpty(source.UpdatedBy)
                        ? null
                        : new Tuple<Guid, string>(new Guid(source.UpdatedBy), GetUserNameById(source.UpdatedBy)),
                };

                // Change values are strings converted per property; "Address", "ModulesEnrolled"
                // and any unlisted name leave the row as built.
                if (modifiedChanges != null)
                {
                    foreach (var m in modifiedChanges)
                    {
                        switch (m.PropertyName)
                        {
                            case "Name":
                                client.Name = m.NewValue!;
                                break;
                            case "IsActive":
                                // Convert.ToBoolean accepts "True" or "false" in any case, and a
                                // null value gives false.
                                client.IsActive = Convert.ToBoolean(m.NewValue);
                                break;
                            case "CreatedOn":
                                client.CreatedOn = Convert.ToDateTime(m.NewValue);
                                break;
                            case "CreatedBy.UserId":
                                client.CreatedBy = new Tuple<Guid, string>(
                                    new Guid(m.NewValue!),
                                    GetUserNameById(m.NewValue!)
                                );
                                break;
                            case "UpdatedOn":
                                client.UpdatedOn = Convert.ToDateTime(m.NewValue);
                                break;
                            case "UpdatedBy":
                                // An empty or null new updater clears UpdatedBy instead of
                                // reaching the Guid constructor.
                                client.UpdatedBy = string.IsNullOrEmpty(m.NewValue)
                                    ? null
                                    : new Tuple<Guid, string>(
                                        new Guid(m.NewValue),
                                        GetUserNameById(m.NewValue)
                                    );
                                break;
                            case "Address":
                                break;
                            case "ModulesEnrolled":
                                break;


                        }
                    }
                }

                return client;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns an empty string for an empty ID, an unknown user or any failure during lookup,
        /// so a missing name never stops the mapping.
        /// </summary>
        private string GetUserNameById(string userId)
        {
            try
            {
                if (string.IsNullOrEmpty(userId))
                {
                    return "";
                }

                return _sharedDbService.Execute(db =>
                {
                    IRepository<User> userLiteRepo = new UserLiteDBRepository(db);
                    var userInfo = userLiteRepo.GetObject(userId);
                    return userInfo?.UserName ?? "";
                });
            }
            catch (Exception)
            {
                return "";
            }
        }

        public IEnumerable<ScyllaClients> TransformMany(IEnumerable<LiteDbModel.Client> sources)
        {
            throw new NotSupportedException();
        }
    }
}
