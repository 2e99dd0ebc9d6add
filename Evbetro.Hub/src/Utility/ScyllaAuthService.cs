/*
 * Checks a user name and password against the users table in a Scylla/Cassandra cluster and
 * returns either a mapped LiteDB User or a failure message. The constructor opens one session to a
 * fixed keyspace and registers UDT mappings on it. ValidateUserAsync then reads through that
 * shared session, and GetSession hands the same session to other callers. AuthValidationResult
 * carries the outcome, and the legacy method reduces it to a User or null.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cassandra;
using Evbetro.Core.Services;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.ScyllaDbModel;
using ScyllaAddress = Evbetro.HubSynchronization.ScyllaDbModel.Address;
using ScyllaContactNumber = Evbetro.HubSynchronization.ScyllaDbModel.ContactNumber;
using ScyllaFullName = Evbetro.HubSynchronization.ScyllaDbModel.FullName;
using Cassandra.Data.Linq;

namespace Evbetro.Hub.Utility;

/// <summary>
/// Result of authentication validation with detailed failure reasons
/// </summary>
public class AuthValidationResult
{
    public bool IsSuccess { get; set; }
    public string Message { get; set; }
    public User User { get; set; }

    /// <summary>
    /// Success sets IsSuccess and User together, while Failed leaves User null, so callers can test
    /// IsSuccess alone before reading User.
    /// </summary>
    public static AuthValidationResult Success(User user) => new()
        { IsSuccess = true, User = user, Message = "Authentication successful" };

    public static AuthValidationResult Failed(string message) => new()
        { IsSuccess = false, Message = message, User = null };
}

public class ScyllaAuthService
{
    /// <summary>
    /// Created once in the constructor and shared by every call. GetSession returns this same
    /// instance.
    /// </summary>
    private readonly ISession _session;

    public ScyllaAuthService()
    {
        // The connect timeout is 60 seconds and the read timeout is 30 seconds. Build only
        // configures the cluster, and the network connection is made by Connect below.
        var cluster = Cassandra.Cluster.Builder()
            .AddContactPoint("scylla.cluster.example")
            .WithPort(9042)
            .WithCredentials("<SCYLLA_USERNAME>", "<SCYLLA_PASSWORD>")
            .WithSocketOptions(new SocketOptions().SetConnectTimeoutMillis(60000).SetReadTimeoutMillis(30000))
            .Build();

        // Binds the session to the keyspace, so the Users table lookup needs no keyspace prefix. A
        // connection failure here throws out of the constructor.
        _session = cluster.Connect("evbetro_qa");

        // Configure UDT mappings for ScyllaDB/Cassandra
        ConfigureUdtMappings();
    }

    private void ConfigureUdtMappings()
    {
        try
        {
            // Maps each model property to its UDT field name, so columns of type address,
            // full_name and contact_number deserialize into the Scylla model classes.
            _session.UserDefinedTypes.Define(
                UdtMap.For<ScyllaAddress>("address")
                    .Map(a => a.Street1, "street1")
                    .Map(a => a.Street2, "street2")
                    .Map(a => a.Area, "area")
                    .Map(a => a.City, "city")
                    .Map(a => a.State, "state")
                    .Map(a => a.Zip, "zip")
                    .Map(a => a.Country, "country"),

                UdtMap.For<ScyllaFullName>("full_name")
                    .Map(fn => fn.FirstName, "first_name")
                    .Map(fn => fn.LastName, "last_name"),

                UdtMap.For<ScyllaContactNumber>("contact_number")
                    .Map(c => c.Type, "type")
                    .Map(c => c.Country, "country")
                    .Map(c => c.Number, "number")
            );
        }
        catch (Exception)
        {
            // Don't throw - authentication might still work without UDT mapping
        }
    }

    public ISession GetSession()
    {
        return _session;
    }

    /// <summary>
    /// Returns a result instead of throwing: any exception, including a failed read, becomes a
    /// Failed result that carries the exception message.
    /// </summary>
    public async Task<AuthValidationResult> ValidateUserAsync(string userName, string password)
    {
        // The entered password is hashed with SHA3-256 and compared with the stored hash. All rows
        // are read into memory, and the first one matching both user name and hash is taken.
        try
        {
            // Hash the entered password using SHA3-256
            var hashedPassword = SecurityService.HashSHA3_256(password);

            // Get all users and filter in memory to avoid ALLOW FILTERING
            var user = _session.GetTable<Users>()
                .Execute()
                .ToList()
                .Where(u => u.UserName == userName && u.Password == hashedPassword)
                .FirstOrDefault();

            // A wrong user name and a wrong password give the same message, because both fail the
            // single combined match.
            if (user == null)
            {
                return AuthValidationResult.Failed("Invalid username or password.");
            }

            // Status checks run in the order deleted, inactive, locked, so an account that is both
            // deleted and locked reports only the deletion.
            if (user.IsDeleted)
            {
                return AuthValidationResult.Failed("User account has been deleted.");
            }

            if (!user.IsActive)
            {
                return AuthValidationResult.Failed("User account is not active.");
            }

            if (user.IsLocked)
            {
                return AuthValidationResult.Failed("User account is locked.");
            }

            // Convert Scylla User to LiteDB User for compatibility
            var convertedUser = new User
            {
                UserId = user.UserID.ToString(),
                Email = user.Email,
                UserName = user.UserName,
                FullName = user.FullName != null ? new Evbetro.HubSynchronization.LiteDbModel.FullName
                {
                    FirstName = user.FullName.FirstName,
                    LastName = user.FullName.LastName
                } : null,
                Address = user.Address != null ? new Evbetro.HubSynchronization.LiteDbModel.Address
                {
                    Street1 = user.Address.Street1,
                    Street2 = user.Address.Street2,
                    Area = user.Address.Area,
                    City = user.Address.City,
                    State = user.Address.State,
                    Zip = user.Address.Zip,
                    Country = user.Address.Country
                } : null,
                Contacts =
                    user.Contacts?.Select(c =>
                        new Evbetro.HubSynchronization.LiteDbModel.ContactNumber
                        {
                            Type = c.Type,
                            Country = c.Country,
                            Number = c.Number
                        }).ToList() ?? [],
                IsActive = user.IsActive,
                IsDeleted = user.IsDeleted,
                IsLocked = user.IsLocked,
                IsTermsAccepted = user.IsTermsAccepted,
                IsUserGuide = user.IsUserGuide,
                Roles = user.Roles ?? [],
                Title = user.Title,
                Type = user.Type,
                CreatedOn = user.CreatedOn,
                LastLogin = user.LastLogin,
                LastPassword = user.LastPassword,
                UpdatedOn = user.UpdatedOn ?? DateTime.MinValue,
                CreatedBy = user.CreatedBy != null ? new Evbetro.HubSynchronization.LiteDbModel.CreatedBy
                {
                    UserId = user.CreatedBy.Item1.ToString(),
                    System = user.CreatedBy.Item2
                } : null
            };

            // The returned User is a field-by-field copy. A null FullName, Address or CreatedBy
            // stays null, missing Contacts and Roles become empty lists, and a null UpdatedOn
            // becomes DateTime.MinValue. The CreatedBy tuple splits into UserId text and System.
            return AuthValidationResult.Success(convertedUser);
        }
        catch (Exception ex)
        {
            return AuthValidationResult.Failed($"Authentication failed due to system error: {ex.Message}");
        }
    }

    /// <summary>
    /// Legacy method for backward compatibility. Returns null on validation failure.
    /// </summary>
    [Obsolete("Use ValidateUserAsync(string, string) that returns AuthValidationResult instead")]
    public async Task<User> ValidateUserLegacyAsync(string userName, string password)
    {
        // The message is dropped, so every failure reason collapses into null.
        var result = await ValidateUserAsync(userName, password);
        return result.IsSuccess ? result.User : null;
    }
}
