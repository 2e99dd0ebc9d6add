/*
 * Converts a LiteDB user into the Scylla user model, either building a full new row or patching an
 * existing one. Transform reads the Scylla row by UserId through a repository over the injected
 * session, and uses the shared LiteDB service to load the creator's local record, whose UserName
 * fills the CreatedBy tuple. A missing Scylla row produces a complete copy of the source, with
 * address, name and contacts rebuilt as Scylla types. An existing row instead has each change
 * applied, routed by property-name prefix, with a further LiteDB lookup for the updater's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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
  /// The UserLiteToScyllaTransformer class implements data transformation from LiteDB model to Scylla database model for Users.
  /// It utilizes a shared service for database operations and a session for Scylla repository access.
  /// </summary>
  public class UserLiteToScyllaTransformer: IDataTransformer<LiteDbModel.User, ScyllaDbModel.Users>
  {
    /// <summary>
    /// Used for LiteDB lookups of creator and updater records; each Execute call passes the
    /// database handle to its lambda.
    /// </summary>
    private readonly SharedLiteDbService _sharedDbService;
    private readonly ISession _session;
    /// <summary>
    /// Constructor for creating a UserLiteToScyllaTransformer instance.
    /// </summary>
    /// <param name="sharedDbService">The shared database service.</param>
    /// <param name="session">The session for Scylla repository access.</param>
    public UserLiteToScyllaTransformer(SharedLiteDbService sharedDbService, ISession session)
    {
      _sharedDbService = sharedDbService;
      _session = session;
    }

    /// <summary>
    /// Transforms a User instance from the LiteDB model to a Users instance for Scylla.
    /// It checks for modifications and updates corresponding properties.
    /// </summary>
    /// <param name="source">The source User instance to transform.</param>
    /// <param name="modifiedChanges">List of modified changes if the object is an update.</param>
    /// <returns>The transformed Users instance for Scylla.</returns>
    public ScyllaDbModel.Users Transform(LiteDbModel.User source,List<LiteDbModel.ModifiedChanges> modifiedChanges)
    {
      try
      {
        IRepository<ScyllaDbModel.Users> userRepo = new UserScyllaDBRepository(_session);
        // Only a null result here leads to building a new entity, and in that case modifiedChanges
        // is not consulted.
        ScyllaDbModel.Users existingUserEntity = userRepo.GetObject(source.UserId);
        // The creator is looked up by source.CreatedBy.UserId, so the CreatedBy name comes from the
        // creator's local record.
        var existingCreator = _sharedDbService.Execute(
        db =>
        {
          IRepository<LiteDbModel.User> userLiteRepo = new UserLiteDBRepository(db);
          // With no CreatedBy, the lambda returns null without querying; otherwise the creator is
          // fetched by its UserId.
          return source.CreatedBy == null ? null : userLiteRepo.GetObject(source.CreatedBy.UserId);
        });

        // This path dereferences source.Contacts, Address, FullName and CreatedBy plus the creator
        // record loaded above, so each must be present; a null raises NullReferenceException,
        // which the catch rethrows.
        if (existingUserEntity == null)
        {
          var contacts = new List<ScyllaDbModel.ContactNumber>();
          foreach (var contactNumber in source.Contacts)
          {
            // Each contact is copied field by field into a new Scylla ContactNumber, keeping
            // source order.
            contacts.Add(new ScyllaDbModel.ContactNumber
            {
              Type = contactNumber.Type,
              Number = contactNumber.Number,
              Country = contactNumber.Country
            });
          }
          // Set properties based on source model
          existingUserEntity = new ScyllaDbModel.Users
          {
            UserID = new Guid(source.UserId),
            Address = new ScyllaDbModel.Address() { 
              Street1 = source.Address.Street1,
              Street2=source.Address.Street2,
              Area = source.Address.Area,
              City = source.Address.City,
              State = source.Address.State,
              Zip = source.Address.Zip,
              Country = source.Address.Country
            },
            Contacts = contacts,
            CreatedBy = new Tuple<Guid, string>(new Guid(source.CreatedBy.UserId),existingCreator.UserName),
            CreatedOn = DateTime.Now,
            Email = source.Email,
            FullName = new ScyllaDbModel.FullName {
              FirstName = source.FullName.FirstName,
              LastName = source.FullName.LastName
            },
            IsActive = source.IsActive,
            IsDeleted = source.IsDeleted,
            IsLocked = source.IsLocked,
            LastLogin = Convert.ToDateTime(source.LastLogin),
            LastPassword = Convert.ToDateTime(source.LastPassword),
            Password = source.Password,
            Roles = source.Roles,
            Title = source.Title,
            UpdatedBy = source.UpdatedBy == null ? null : new Tuple<Guid, string>(new Guid(source.UpdatedBy),""),
            UpdatedOn = Convert.ToDateTime(source.UpdatedOn),
            UserName=source.UserName,
            IsTermsAccepted = source.IsTermsAccepted,
            IsUserGuide = source.IsUserGuide,
          };
        }
        else if (existingUserEntity != null && modifiedChanges != null)
        {

          // Changes apply in list order. Under the Address., ContactNumber. and FullName.
          // prefixes, names must match a case exactly, or the change is ignored.
          foreach (var change in modifiedChanges)
          {
            if (change.PropertyName.StartsWith("Address."))
            {
              switch (change.PropertyName)
              {
                case "Address.Zip":
                  existingUserEntity.Address.Zip = change.NewValue;
                  break;
                case "Address.Street1":
                  existingUserEntity.Address.Street1 = change.NewValue;
                  break;
                case "Address.Street2":
                  existingUserEntity.Address.Street2 = change.NewValue;
                  break;
                case "Address.Area":
                  existingUserEntity.Address.Area = change.NewValue;
                  break;
                case "Address.City":
                  existingUserEntity.Address.City = change.NewValue;
                  break;
                case "Address.State":
                  existingUserEntity.Address.State = change.NewValue;
                  break;
                case "Address.Country":
                  existingUserEntity.Address.Country = change.NewValue;
                  break;
              }
            }
            else if (change.PropertyName.StartsWith("ContactNumber."))
            {
              // NewValue packs two '~'-separated parts: the first picks the stored contact by its
              // current Number, the second is the new value. For example, "555-0100~Mobile" under
              // ContactNumber.Type finds the contact numbered 555-0100 and sets its Type to
              // Mobile. Find returns null when nothing matches, and the assignment then throws.
              var contact = existingUserEntity.Contacts.Find(x => x.Number == change.NewValue.Split('~')[0]);

              switch (change.PropertyName)
              {
                case "ContactNumber.Type":
                  contact.Type = change.NewValue.Split('~')[1];
                  break;
                case "ContactNumber.Country":
                  contact.Country = change.NewValue.Split('~')[1];
                  break;
                case "ContactNumber.Number":
                  contact.Number = change.NewValue.Split('~')[1];
                  break;
              }
            }
            else if (change.PropertyName.StartsWith("FullName."))
            {
              switch (change.PropertyName)
              {
                case "FullName.FirstName":
                  existingUserEntity.FullName.FirstName = change.NewValue;
                  break;
                case "FullName.LastName":
                  existingUserEntity.FullName.LastName = change.NewValue;
                  break;
              }
            }
            else if (change.PropertyName == "Roles")
            {
              // Roles arrive as one '~'-joined string and replace the whole list, so
              // "Admin~Editor" becomes two roles.
              List<string> roles = change.NewValue.Split('~').ToList();
              existingUserEntity.Roles = roles;
            }
            else if (change.PropertyName == "UpdatedBy")
            {
              // NewValue serves both as the LiteDB lookup key and, parsed, as the Guid in the
              // UpdatedBy tuple; the looked-up record supplies the name.
              var user = _sharedDbService.Execute(
              db =>
              {
                IRepository<LiteDbModel.User> userLiteRepo = new UserLiteDBRepository(db);
                return userLiteRepo.GetObject(change.NewValue);
              });
              existingUserEntity.UpdatedBy = new Tuple<Guid, string>(new Guid(change.NewValue), user.UserName);
            }
            else
            {
              // GetProperty returns null for names the Scylla model lacks, and the ?. calls below
              // then skip them.
              PropertyInfo propertyInfo = typeof(ScyllaDbModel.Users).GetProperty(change.PropertyName);
              switch (change.PropertyName)
              {
                case "IsActive":
                case "IsLocked":
                case "IsDeleted":
                case "IsTermsAccepted":
                case "IsUserGuide":
                    // Flags arrive as strings; Convert.ToBoolean accepts only true or false in any
                    // letter case and throws FormatException otherwise.
                    propertyInfo?.SetValue(existingUserEntity, Convert.ToBoolean(change.NewValue));
                  break;
                case "UpdatedOn":
                case "LastLogin":
                case "LastPassword":
                  // Dates are parsed with Convert.ToDateTime using the current culture's formats.
                  propertyInfo?.SetValue(existingUserEntity, Convert.ToDateTime(change.NewValue));
                  break;
                default:
                  // The raw string is assigned unchanged, which only string-typed properties
                  // accept.
                  propertyInfo?.SetValue(existingUserEntity, change.NewValue);
                  break;
              }
            }
          }
        }
        return existingUserEntity;
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    public IEnumerable<ScyllaDbModel.Users> TransformMany(IEnumerable<LiteDbModel.User> sources)
    {
      // Always throws; only single-record conversion through Transform is offered.
      throw new NotSupportedException();
    }
  }
}
