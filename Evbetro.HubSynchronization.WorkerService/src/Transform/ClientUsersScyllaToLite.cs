/*
 * Maps a Scylla client-user row onto the locally stored user. It looks the user up through the
 * shared LiteDB service, using the text form of the row's UserID, then applies each listed
 * property change to that user in list order. The row itself supplies only that key, and every new
 * value comes from the change list. Some changes are renamed or split into local fields. Any other
 * name is set by reflection after converting the text to the property's type. Errors from the
 * lookup, JSON parsing or conversion reach the caller.
 */
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.Service;
using Evbetro.HubSynchronization.WorkerService.Data.LiteDb;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using Newtonsoft.Json;
using System.Reflection;
using ScyllaClientsUsers = Evbetro.HubSynchronization.ScyllaDbModel.ClientUsers;

namespace Evbetro.HubSynchronization.WorkerService.Transform
{
    /// <summary>
    /// Applies Scylla user changes to the stored local user. It never creates a user: with no
    /// stored match or no shared database it returns null.
    /// </summary>
    public class ClientUsersScyllaToLite : IDataTransformer<ScyllaClientsUsers, User>
    {
        private readonly SharedLiteDbService _sharedDbService;

        public ClientUsersScyllaToLite(SharedLiteDbService sharedDbService)
        {
            _sharedDbService = sharedDbService;
        }
        /// <summary>
        /// Builds the transformer with no shared database, so Transform skips the lookup.
        /// </summary>
        public ClientUsersScyllaToLite()
        {
            _sharedDbService = null!;
        }

        public User Transform(ScyllaClientsUsers source, List<ModifiedChanges>? modifiedChanges)
        {
            try
            {
                if (source == null)
                {
                    return null;
                }

                User target = null!;

                if(_sharedDbService is not null)
                {
                     target = _sharedDbService.Execute(db =>
                    {
                        IRepository<User> userLiteRepo = new UserLiteDBRepository(db);
                        // The key is the text form of UserID, so the stored user must be keyed by
                        // that same text.
                        return userLiteRepo.GetObject(Convert.ToString(source.UserID));
                    });
                }

                // A stored user with a null change list is returned unchanged. Because changes run
                // in order, a later change to the same property overwrites an earlier one.
                if (target != null && modifiedChanges != null)
                {
                    foreach (var change in modifiedChanges)
                    {
                        switch (change.PropertyName)
                        {
                            // Scylla's UserPin is Pin in the local model.
                            case "UserPin":
                                target.Pin = change.NewValue;
                                break;

                            case "YearBatch":
                                // YearBatch arrives as JSON of a (short, string) pair, e.g.
                                // {"Item1":3,"Item2":"A"} gives Year "3" and Batch "A".
                                var yearBatchValues = JsonConvert.DeserializeObject<Tuple<short, string>>(change.NewValue);
                                target.Year = yearBatchValues.Item1.ToString();
                                target.Batch = yearBatchValues.Item2;
                                break;

                            case "Speciality":
                                // The pair holds the area id first, then the speciality id, both
                                // as GUIDs.
                                var specialityValues = JsonConvert.DeserializeObject<Tuple<Guid, Guid>>(change.NewValue);
                                target.AreaID = specialityValues.Item1;
                                target.SpecialityID = specialityValues.Item2;
                                break;

                            default:
                                // Other names go to the same-named User property, converted by its
                                // type. Unknown names are ignored.
                                var property = typeof(User).GetProperty(change.PropertyName);
                                if (property != null)
                                {
                                    // Null text gives false, and text other than true or false
                                    // throws FormatException.
                                    if (property.PropertyType == typeof(bool) || property.PropertyType == typeof(bool?))
                                    {
                                        property.SetValue(target, Convert.ToBoolean(change.NewValue));
                                    }
                                    else if (property.PropertyType == typeof(DateTime) || property.PropertyType == typeof(DateTime?))
                                    {
                                        // Parsing uses the current culture, and null text gives
                                        // DateTime.MinValue rather than a null value.
                                        property.SetValue(target, Convert.ToDateTime(change.NewValue));
                                    }
                                    else if (property.PropertyType == typeof(int) || property.PropertyType == typeof(int?))
                                    {
                                        // Null text gives 0 rather than a null value.
                                        property.SetValue(target, Convert.ToInt32(change.NewValue)); // Handle nullable int
                                    }
                                    else
                                    {
                                        // The raw string is assigned, so a property of another
                                        // type, such as the Guid AreaID, throws ArgumentException.
                                        property.SetValue(target, change.NewValue);
                                    }
                                }
                                break;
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
        public IEnumerable<User> TransformMany(IEnumerable<ScyllaClientsUsers> sources)
        {
            // Only single-row conversion is offered, so a batch call always throws.
            throw new NotSupportedException();
        }
    }
}
