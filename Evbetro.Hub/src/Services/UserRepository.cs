/*
 * Reads and updates User records in the shared LiteDB "User" collection, and for two consent flags
 * also writes the same flag to a remote users table through the Cassandra driver session. Every
 * LiteDB access goes through the base class's Execute, which hands each lambda the database; the
 * lambdas open the collection and query by UserName, Email or Pin. The lookups differ in how they
 * fail: most rethrow, while GetUserByPin and GetAllUsers turn any exception into null or an empty
 * list. The async consent methods need the internet check to pass, then update LiteDB before the
 * remote row keyed by the user's UserId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cassandra;
using Evbetro.Core.Services;
using Evbetro.Hub.Repository;
using Evbetro.Hub.Utility;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.Service;
using LiteDB;

namespace Evbetro.Hub.Services
{
    /// <summary>
    /// Holds no state of its own; all local storage access is delegated to BaseRepository through
    /// the shared LiteDB service passed to the constructor.
    /// </summary>
    public class UserRepository : BaseRepository
    {
        public UserRepository(SharedLiteDbService sharedDbService) : base(sharedDbService)
        {
        }
        /// <summary>
        /// Compares the argument against UserName, so for the same string it finds the same record
        /// as GetUserByUsername; exceptions pass through unchanged.
        /// </summary>
        public User GetUserByEmail(string userName)
        {
            try
            {
                return Execute(db =>
                {
                    var users = db.GetCollection<User>("User");
                    // If multiple users have the same email, FindOne might return any. Ideally they are unique.
                    return users.FindOne(u => u.UserName == userName);
                });
            }
            catch (Exception)
            {
                throw;
            }
        }

        public User GetUserByUsername(string username)
        {
            try
            {
                return Execute(db =>
                {
                    var users = db.GetCollection<User>("User");
                    return users.FindOne(u => u.UserName == username);
                });
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// One query tests both fields, so a single call accepts either form of login name and
        /// returns one match even if the Email of one user equals the UserName of another.
        /// </summary>
        public User GetUserByEmailOrUsername(string emailOrUsername)
        {
            try
            {
                return Execute(db =>
                {
                    var users = db.GetCollection<User>("User");
                    return users.FindOne(u => u.Email == emailOrUsername || u.UserName == emailOrUsername);
                });
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the user whose Pin equals the argument, or null when none matches; unlike
        /// GetUserByPin, query errors reach the caller.
        /// </summary>
        public User ValidateUserPin(string Pin)
        {
            try
            {
                return Execute(db =>
                {
                    var users = db.GetCollection<User>("User");
                    return users.FindOne(u => u.Pin == Pin);
                });
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Matches by Email, sets IsTermsAccepted and writes the whole document back with Update; a
        /// missing user raises a plain Exception inside Execute, which the outer catch rethrows as
        /// is.
        /// </summary>
        public User AcceptTermsandCondition(string email, bool accept)
        {
            try
            {
                return Execute(db =>
                {
                    var users = db.GetCollection<User>("User");
                    var user = users.FindOne(u => u.Email == email);
                    if (user != null)
                    {
                        user.IsTermsAccepted = accept;
                        users.Update(user);
                        return user;
                    }
                    throw new Exception("User not found.");
                });
            }
            catch (Exception)
            {
                throw;
            }
        } public User AcceptUserGuide(string email, bool accept)
        {
            try
            {
                return Execute(db =>
                {
                    var users = db.GetCollection<User>("User");
                    // Same flow as AcceptTermsandCondition but for IsUserGuide: find by Email, set
                    // the flag, Update, or throw "User not found.".
                    var user = users.FindOne(u => u.Email == email);
                    if (user != null)
                    {
                        user.IsUserGuide = accept;
                        users.Update(user);
                        return user;
                    }
                    throw new Exception("User not found.");
                });
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Any exception from the query, not only an unknown PIN, yields null, so callers cannot
        /// tell a failed read from no match.
        /// </summary>
        public User? GetUserByPin(string userPin)
        {
            try
            {
                return Execute(db =>
                {
                    var users = db.GetCollection<User>("User");
                    var user = users.FindOne(u => u.Pin == userPin);
                    return user;
                });
            }
            catch (Exception)
            {
                return null;
            }
        } public List<User> GetAllUsers()
        {
            // Loads the whole collection into a list; on any exception an empty list is returned,
            // which looks the same as having no users.
            try
            {
                return Execute(db =>
                {
                    var users = db.GetCollection<User>("User");
                    return users.FindAll().ToList();
                });
            }
            catch (Exception)
            {
                return new List<User>();
            }
        }

        /// <summary>
        /// Updates terms and conditions acceptance in both LiteDB and ScyllaDB
        /// CRITICAL: Requires internet connectivity
        /// </summary>
        public async Task<bool> AcceptTermsandConditionWithScyllaAsync(string userName, bool accept)
        {
            // CRITICAL: Check internet connectivity first
            if (!await InternetChecker.IsInternetAvailableAsync())
            {
                // Thrown before any write, so with no connectivity neither store changes.
                throw new InvalidOperationException("INTERNET_REQUIRED");
            }
            
            try
            {
                // Update LiteDB first
                var user = Execute(db =>
                {
                    // The lambda either returns the updated user or throws; this overload matches
                    // on UserName, whereas the synchronous AcceptTermsandCondition matches on
                    // Email.
                    var users = db.GetCollection<User>("User");
                    var userToUpdate = users.FindOne(u => u.UserName == userName);
                    if (userToUpdate != null)
                    {
                        userToUpdate.IsTermsAccepted = accept;
                        users.Update(userToUpdate);
                        return userToUpdate;
                    }
                    throw new Exception("User not found.");
                });

                // CRITICAL: Update ScyllaDB (must succeed)
                if (user != null)
                {
                    // UserId is a string that the helper parses as a Guid; a malformed value
                    // throws there, after the LiteDB write has already been made.
                    await UpdateScyllaDbUserTermsAsync(user.UserId, accept);
                }

                return true; // Both updates successful
            }
            catch (InvalidOperationException)
            {
                // Re-throw internet/Scylla specific errors
                throw;
            }
            catch (Exception ex)
            {
                // Helper failures arrive here as plain Exception, so the final message reads like
                // "Error updating terms and conditions: Failed to update ScyllaDB: <driver
                // message>"; the local change made earlier stays in place.
                throw new Exception("Error updating terms and conditions: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Updates user guide acceptance in both LiteDB and ScyllaDB
        /// CRITICAL: Requires internet connectivity
        /// </summary>
        public async Task<bool> AcceptUserGuideWithScyllaAsync(string userName, bool accept)
        {
            // CRITICAL: Check internet connectivity first
            if (!await InternetChecker.IsInternetAvailableAsync())
            {
                throw new InvalidOperationException("INTERNET_REQUIRED");
            }
            
            try
            {
                // Update LiteDB first
                var user = Execute(db =>
                {
                    var users = db.GetCollection<User>("User");
                    var userToUpdate = users.FindOne(u => u.UserName == userName);
                    if (userToUpdate != null)
                    {
                        userToUpdate.IsUserGuide = accept;
                        users.Update(userToUpdate);
                        return userToUpdate;
                    }
                    throw new Exception("User not found.");
                });

                // CRITICAL: Update ScyllaDB (must succeed)
                if (user != null)
                {
                    // Mirrors the terms flow: IsUserGuide is set locally first, then the
                    // is_user_guide column is updated for the same UserId.
                    await UpdateScyllaDbUserGuideAsync(user.UserId, accept);
                }

                return true; // Both updates successful
            }
            catch (InvalidOperationException)
            {
                // Re-throw internet/Scylla specific errors
                throw;
            }
            catch (Exception ex)
            {
                // Same wrapping as the terms method, so a remote failure reads "Error updating
                // user guide: Failed to update ScyllaDB: ...".
                throw new Exception("Error updating user guide: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Updates user terms acceptance in ScyllaDB using UserId
        /// </summary>
        private async Task UpdateScyllaDbUserTermsAsync(string userId, bool isTermsAccepted)
        {
            try
            {
                // A new auth service is created on each call, and its GetSession supplies the
                // driver session used to prepare and execute the statement.
                var authService = new Evbetro.Hub.Utility.ScyllaAuthService();
                ISession scyllaSession = authService.GetSession();
                
                var userGuid = Guid.Parse(userId);
                
                // Update terms acceptance for the specific user
                var query = $"UPDATE users SET is_terms_accepted = ? WHERE user_id = ?";
                // The statement uses positional markers bound in order, flag first and then the
                // Guid key, matching the SET and WHERE placeholders.
                var preparedStmt = await scyllaSession.PrepareAsync(query);
                await scyllaSession.ExecuteAsync(preparedStmt.Bind(isTermsAccepted, userGuid));
            }
            catch (Exception ex)
            {
                // Every failure, including Guid.Parse on a malformed id, surfaces as a plain
                // Exception with the original kept as InnerException.
                throw new Exception($"Failed to update ScyllaDB: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Updates user guide acceptance in ScyllaDB using UserId
        /// </summary>
        private async Task UpdateScyllaDbUserGuideAsync(string userId, bool isUserGuide)
        {
            try
            {
                // Same steps as UpdateScyllaDbUserTermsAsync, targeting the is_user_guide column
                // instead.
                var authService = new Evbetro.Hub.Utility.ScyllaAuthService();
                ISession scyllaSession = authService.GetSession();
                
                var userGuid = Guid.Parse(userId);
                
                // Update user guide acceptance for the specific user
                var query = $"UPDATE users SET is_user_guide = ? WHERE user_id = ?";
                var preparedStmt = await scyllaSession.PrepareAsync(query);
                await scyllaSession.ExecuteAsync(preparedStmt.Bind(isUserGuide, userGuid));
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to update ScyllaDB: {ex.Message}", ex);
            }
        }


        /// <summary>
        /// Validates user status for authentication (active, locked, deleted)
        /// </summary>
        public async Task<AuthValidationResult> ValidateUserStatusAsync(User user)
        {
            try
            {
                // Checks run in a fixed order and the first hit decides the message: a user who is
                // both deleted and locked is reported as deleted.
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
                
                // The method contains no await, so it completes synchronously and returns an
                // already finished task.
                return AuthValidationResult.Success(user);
            }
            catch (Exception ex)
            {
                // A null user throws on the first property read and ends up here as a failed
                // result rather than an exception.
                return AuthValidationResult.Failed($"Validation failed: {ex.Message}");
            }
        }

    }
}
