/*
 * Turns a Scylla Users row into a LiteDB User. When a shared LiteDB service is present, the stored
 * User with the same id is looked up first. If there is none, or no service, a new User is built
 * from the source row together with the ClientUsers row read from Scylla through the session. If a
 * stored User is found, source fields are not copied; each ModifiedChanges entry is applied to it
 * by property name, using JSON for the nested address, contacts, full name and roles, and
 * conversions for flags and dates.
 */
using Cassandra;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Evbetro.HubSynchronization.Service;
using Evbetro.HubSynchronization.WorkerService.Data.LiteDb;
using Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Evbetro.HubSynchronization.WorkerService.Transform
{
    public class UserScyllaToLite : IDataTransformer<Users, User>
    {
        /// <summary>
        /// Used only to read the ClientUsers row for the user.
        /// </summary>
        private readonly ISession _session;
        /// <summary>
        /// May be null; without it no stored user is read, so every call builds a new User and
        /// modifiedChanges is never applied.
        /// </summary>
        private readonly SharedLiteDbService _sharedDbService;
        public UserScyllaToLite(ISession session, SharedLiteDbService sharedDbService)
        {
            _session = session;
            _sharedDbService = sharedDbService;
        }

        public UserScyllaToLite(ISession session)
        {
            _session = session;
            _sharedDbService = null;
        }

        /// <summary>
        /// Returns null for a null source; when the stored user exists and modifiedChanges is null,
        /// that stored user is returned unchanged.
        /// </summary>
        public User Transform(Users source, List<ModifiedChanges> modifiedChanges)
        {
            try
            {
                if (source == null)
                {
                    return null;
                }

                User dest = null;

                if (_sharedDbService != null)
                {
                    dest = _sharedDbService.Execute<User>(db =>
                    {
                        // The key is the source UserID as a string, the same key used for
                        // ClientUsers below.
                        IRepository<User> repo = new UserLiteDBRepository(db);
                        return repo.GetObject(Convert.ToString(source.UserID));
                    });
                }

                IRepository<ClientUsers> repoClientUsers = new ClientUsersScyllaDBRepo(_session);
                // Fetched on every call but used only when a new User is built, for ClientId, Pin
                // and the two area ids.
                ClientUsers clientUsers = repoClientUsers.GetObject(Convert.ToString(source.UserID));

                if (dest == null)
                {
                    // Contacts are copied field by field, and a null source list gives an empty
                    // list.
                    List<LiteDbModel.ContactNumber> contacts = new List<LiteDbModel.ContactNumber>();
                    if (source.Contacts != null)
                    {
                        foreach (ScyllaDbModel.ContactNumber contact in source.Contacts)
                        {
                            contacts.Add(new LiteDbModel.ContactNumber() { Type = contact.Type, Number = contact.Number, Country = contact.Country });
                        }
                    }
                    // Nulls get defaults: empty Address and FullName objects, an empty Roles list,
                    // ClientId "" and Pin null without a ClientUsers row, and Guid.Empty for
                    // AreaID and SpecialityID. From the CreatedBy tuple, Item1 becomes the user id
                    // string and Item2 the system; from UpdatedBy only Item1 is kept.
                    dest = new Evbetro.HubSynchronization.LiteDbModel.User()
                    {
                        UserId = Convert.ToString(source.UserID),
                        ClientId = clientUsers != null ? Convert.ToString(clientUsers.ClientID) :"",
                        Address = source.Address == null ? new LiteDbModel.Address() : new LiteDbModel.Address()
                        {
                            Street1 = source.Address.Street1,
                            Street2 = source.Address.Street2,
                            Area = source.Address.Area,
                            City = source.Address.City,
                            State = source.Address.State,
                            Zip = source.Address.Zip,
                            Country = source.Address.Country
                        },
                        Contacts = contacts,
                        CreatedBy = source.CreatedBy == null ? null : new LiteDbModel.CreatedBy
                        {
                            UserId = Convert.ToString(source.CreatedBy.Item1),
                            System = source.CreatedBy.Item2
                        },
                        CreatedOn = source.CreatedOn,
                        Email = source.Email,
                        FullName = source.FullName == null ? new LiteDbModel.FullName() : new LiteDbModel.FullName() { FirstName = source.FullName.FirstName, LastName = source.FullName.LastName },
                        IsActive = source.IsActive,
                        IsDeleted = source.IsDeleted,
                        IsLocked = source.IsLocked,
                        LastLogin = source.LastLogin,
                        LastPassword = source.LastPassword,
                        Password = source.Password,
                        Roles = source.Roles == null ? new List<string>() : source.Roles,
                        Title = source.Title,
                        Type = source.Type,
                        UpdatedBy = source.UpdatedBy != null ? Convert.ToString(source.UpdatedBy.Item1) : null,
                        UpdatedOn = source.UpdatedOn ?? DateTime.MinValue, // Provide a default value if UpdatedOn is null
                        UserName = source.UserName,
                        IsTermsAccepted = source.IsTermsAccepted,
                        IsUserGuide = source.IsUserGuide,
                        Pin = clientUsers?.UserPin,
                        AreaID = clientUsers?.Speciality?.Item1 ?? Guid.Empty,
                        SpecialityID = clientUsers?.Speciality?.Item2 ?? Guid.Empty
                    };
                }
                else if (dest != null && modifiedChanges != null)
                {
                    // Changes are applied in list order, so a later change to the same property
                    // wins.
                    foreach (LiteDbModel.ModifiedChanges change in modifiedChanges)
                    {
                        // Any name starting with "Address", such as "Address.City", is read as the
                        // whole Address in JSON; NewValue {"City":"X"} leaves Street1 and the
                        // other fields null.
                        if (change.PropertyName.StartsWith("Address"))
                        {
                            dest.Address = new LiteDbModel.Address();
                            var address = JsonConvert.DeserializeObject<LiteDbModel.Address>(change.NewValue) ?? new LiteDbModel.Address();
                            dest.Address.Street1 = address.Street1;
                            dest.Address.Street2 = address.Street2;
                            dest.Address.Area = address.Area;
                            dest.Address.City = address.City;
                            dest.Address.State = address.State;
                            dest.Address.Country = address.Country;
                            dest.Address.Zip = address.Zip;
                        }
                        else if (change.PropertyName.StartsWith("Contacts"))
                        {
                            // The list is replaced, not merged; a JSON null in NewValue leaves
                            // an empty list.
                            dest.Contacts = new List<LiteDbModel.ContactNumber>();
                            var contacts = JsonConvert.DeserializeObject<List<LiteDbModel.ContactNumber>>(change.NewValue) ?? new List<LiteDbModel.ContactNumber>();
                            dest.Contacts.AddRange(contacts);
                        }
                        else if (change.PropertyName.StartsWith("FullName"))
                        {
                            // Keeps the untouched half of the name when only the first or last
                            // name changes.
                            if (dest.FullName == null)
                            {
                                dest.FullName = new LiteDbModel.FullName();
                            }
                            switch (change.PropertyName)
                            {
                                // First and last names take NewValue as plain text, not JSON.
                                case "FullName.FirstName":
                                    dest.FullName.FirstName = change.NewValue;
                                    break;
                                case "FullName.LastName":
                                    dest.FullName.LastName = change.NewValue;
                                    break;
                                // Any other "FullName..." name is read as the whole object in
                                // JSON; a JSON null gives an empty FullName.
                                default:
                                    dest.FullName = new LiteDbModel.FullName();
                                    var fullName = JsonConvert.DeserializeObject<LiteDbModel.FullName>(change.NewValue) ?? new LiteDbModel.FullName();
                                    dest.FullName = fullName;
                                    break;
                            }
                        }
                        else if (change.PropertyName == "Roles")
                        {
                            // Unlike the other JSON cases, a JSON null here sets Roles to null,
                            // not to an empty list.
                            var roles = JsonConvert.DeserializeObject<List<string>>(change.NewValue);
                            dest.Roles = roles;
                        }
                        else if (change.PropertyName == "UpdatedBy")
                        {
                            // Stored as the raw string, matching the new-user branch, where only
                            // the id part of the tuple is kept.
                            dest.UpdatedBy = change.NewValue;
                        }
                        else
                        {
                            // Other names are matched by reflection against User's public
                            // properties, exactly and case-sensitively; names with no match leave
                            // dest unchanged.
                            PropertyInfo prop = typeof(LiteDbModel.User).GetProperty(change.PropertyName);

                            switch (change.PropertyName)
                            {
                                case "IsActive":
                                case "IsLocked":
                                case "IsDeleted":
                                case "IsTermsAccepted":
                                case "IsUserGuide":
                                    if (prop == null) continue;
                                    // Convert.ToBoolean accepts "True" or "false" in any case and
                                    // gives false for null; other text throws FormatException,
                                    // which reaches the catch below and is rethrown.
                                    prop.SetValue(dest, Convert.ToBoolean(change.NewValue));
                                    break;

                                case "UpdatedOn":
                                case "LastLogin":
                                case "CreatedOn":
                                case "LastPassword":
                                    if (prop == null) continue;
                                    // Convert.ToDateTime parses with the current culture and gives
                                    // DateTime.MinValue for null.
                                    prop.SetValue(dest, Convert.ToDateTime(change.NewValue));
                                    break;

                                default:
                                    // The string is assigned as it is, so this suits only string
                                    // properties; SetValue throws ArgumentException for another
                                    // type.
                                    prop?.SetValue(dest, change.NewValue);
                                    break;
                            }
                        }
                    }
                }
                // Nothing here writes dest back to LiteDB; it is only returned.
                return dest;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public IEnumerable<User> TransformMany(IEnumerable<Users> sources)
        {
            throw new NotSupportedException();
        }
    }
}
