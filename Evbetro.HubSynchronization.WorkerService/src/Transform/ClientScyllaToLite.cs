/*
 * Turns a ScyllaDB Clients row into the LiteDB Client document with the same client ID. With a
 * SharedLiteDbService, the stored document is read first. The parameterless constructor leaves
 * that service null, so every call then builds a fresh document from the row. A fresh document
 * copies the row's address, contacts, machines and audit fields, while an existing one only
 * receives the listed changes. Address, Contacts and Machines changes carry JSON, and other names
 * are set by reflection, with conversion for the boolean, date and integer fields. The result is
 * not saved here.
 */
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.Service;
using Evbetro.HubSynchronization.WorkerService.Data.LiteDb;
using Evbetro.HubSynchronization.WorkerService.Repositories;
using Newtonsoft.Json;
using System.Reflection;
using ScyllaClients = Evbetro.HubSynchronization.ScyllaDbModel.Clients;

namespace Evbetro.HubSynchronization.WorkerService.Transform
{
    public class ClientScyllaToLite : IDataTransformer<ScyllaClients, LiteDbModel.Client>
    {
        private readonly SharedLiteDbService _sharedDbService;

        public ClientScyllaToLite(SharedLiteDbService sharedDbService)
        {
            _sharedDbService = sharedDbService;
        }

        public ClientScyllaToLite()
        {
            _sharedDbService = null!;
        }

        public LiteDbModel.Client Transform(ScyllaClients source, List<ModifiedChanges>? modifiedChanges)
        {
            try
            {
                if (source == null)
                {
                    // A null row yields null before any lookup happens.
                    return null;
                }

                // Stays null when no shared service was given, which routes the call to the
                // fresh-document branch.
                LiteDbModel.Client target = null!;

                if (_sharedDbService is not null)
                {
                    target = _sharedDbService.Execute(db =>
                    {
                        IRepository<LiteDbModel.Client> clientRepository = new ClientLiteDBRepo(db);
                        // ClientID is matched in its string form, the same form written into
                        // ClientID of new documents below.
                        return clientRepository.GetObject(Convert.ToString(source.ClientID));
                    });
                }


                if (target == null)
                {
                    // A null contact or machine list in the row becomes an empty list, so a new
                    // document holds an empty list rather than null.
                    List<ContactPerson> contacts = source.Contacts?.Select(contact => new ContactPerson
                    {
                        Name = new FullName
                        {
                            FirstName = contact.Name.FirstName,
                            LastName = contact.Name.LastName
                        },
                        Title = contact.Title,
                        Email = contact.Email,
                        Numbers = contact.Numbers.Select(number => new ContactNumber
                        {
                            Country = number.Country,
                            Number = number.Number,
                            Type = number.Type
                        }).ToList()
                    }).ToList() ?? new List<ContactPerson>();


                    List<LiteDbModel.Machines> machines = source.Machines?.Select(machine => new LiteDbModel.Machines
                    {
                        Name = machine.Name,
                        MachineID = machine.MachineID,
                        Type = machine.Type,
                        IsActive = machine.IsActive
                    }).ToList() ?? new List<LiteDbModel.Machines>();

                    // The row's single address becomes a one-element list, or an empty list when
                    // absent. CreatedBy splits the (GUID, text) pair into UserId and System,
                    // UpdatedBy keeps only the GUID as text, and a null UpdatedOn is stored as
                    // DateTime.MinValue.
                    target = new Client
                    {
                        ClientID = Convert.ToString(source.ClientID),
                        Name = source.Name,
                        Address = source.Address != null ? new List<LiteDbModel.Addres>()
                        {
                        new Addres
                        {
                            Street1 = source.Address.Street1,
                            Street2 = source.Address.Street2,
                            Area = source.Address.Area,
                            City = source.Address.City,
                            State = source.Address.State,
                            Zip = source.Address.Zip,
                            Country = source.Address.Country
                        }
                        } : new List<LiteDbModel.Addres>(),
                        Contacts = contacts,
                        NoOfMachines = source.NoOfMachines!,
                        Machines = machines,
                        Type = source.Type!,
                        IsActive = source.IsActive,
                        IsDeleted = source.IsDeleted,
                        CreatedBy = source.CreatedBy != null ? new CreatedBy
                        {
                            UserId = Convert.ToString(source.CreatedBy.Item1),
                            System = source.CreatedBy.Item2,
                        } : null,
                        CreatedOn = source.CreatedOn,
                        UpdatedBy = source.UpdatedBy != null ? Convert.ToString(source.UpdatedBy.Item1) : null,
                        UpdatedOn = source.UpdatedOn != null ? source.UpdatedOn.GetValueOrDefault() : DateTime.MinValue,
                        Logo = source.Logo,
                    };
                }
                else if (target != null && modifiedChanges != null)
                {
                    // Changes are only applied to a document that was already stored; a freshly
                    // built one ignores the change list.
                    foreach (ModifiedChanges change in modifiedChanges)
                    {
                        // Any name starting with "Address" replaces the whole address list with
                        // one entry filled from NewValue, parsed as a ScyllaDB Address. JSON
                        // "null" yields an entry copied from a default Address.
                        if (change.PropertyName.StartsWith("Address"))
                        {
                            target.Address = new List<LiteDbModel.Addres>() { new Addres() };
                            var address = JsonConvert.DeserializeObject<ScyllaDbModel.Address>(change.NewValue!) ?? new ScyllaDbModel.Address();
                            target.Address[0].Street1 = address.Street1;
                            target.Address[0].Street2 = address.Street2;
                            target.Address[0].Area = address.Area;
                            target.Address[0].City = address.City;
                            target.Address[0].State = address.State;
                            target.Address[0].Country = address.Country;
                            target.Address[0].Zip = address.Zip;
                        }
                        else if (change.PropertyName.StartsWith("Contacts"))
                        {
                            // Contacts and Machines changes carry the whole list as JSON and
                            // replace the stored list, e.g. "[]" or null empties it.
                            target.Contacts = new List<LiteDbModel.ContactPerson>();
                            var contacts = JsonConvert.DeserializeObject<List<LiteDbModel.ContactPerson>>(change.NewValue!) ?? new List<LiteDbModel.ContactPerson>();
                            target.Contacts.AddRange(contacts);
                        }
                        else if (change.PropertyName.StartsWith("Machines"))
                        {
                            // Each Machines change discards the previous list, so only the last
                            // such change in the list survives.
                            target.Machines = new List<LiteDbModel.Machines>();
                            var machines = JsonConvert.DeserializeObject<List<LiteDbModel.Machines>>(change.NewValue!) ?? new List<LiteDbModel.Machines>();
                            target.Machines.AddRange(machines);
                        }
                        else
                        {
                            // GetProperty needs an exact public property name, so dotted names
                            // such as "CreatedBy.UserId" find nothing and change nothing.
                            var property = typeof(Client).GetProperty(change.PropertyName);
                            // Values go through Convert, which maps a null string to false,
                            // DateTime.MinValue or 0. Text like "yes" or "abc" throws
                            // FormatException, which reaches the caller.
                            if (change.PropertyName == "IsActive" || change.PropertyName == "IsDeleted")
                            {
                                // A missing property skips only this change, and the loop
                                // continues with the next one.
                                if (property == null) continue;
                                property.SetValue(target, Convert.ToBoolean(change.NewValue));
                            }
                            else if (change.PropertyName == "UpdatedOn" || change.PropertyName == "CreatedOn")
                            {
                                if (property == null) continue;
                                property.SetValue(target, Convert.ToDateTime(change.NewValue));
                            }
                            else if (change.PropertyName == "NoOfMachines")
                            {
                                if (property == null) continue;
                                property.SetValue(target, Convert.ToInt32(change.NewValue));
                            }
                            else
                            {
                                // Remaining names receive the raw string, which suits string-typed
                                // properties.
                                property?.SetValue(target, change.NewValue);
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
        public IEnumerable<LiteDbModel.Client> TransformMany(IEnumerable<ScyllaClients> sources)
        {
            throw new NotSupportedException();
        }
    }
}
