/*
 * Represents a login session stored in LiteDB under snake_case field names, tying a user and
 * client to a machine identity and caching the user's data and roles as JSON text. The constructor
 * fills the ID, timestamps, active flag and a random token, and CreateNew adds the login details
 * with a six-day expiry. IsValid combines the active flag, the expiry and the logout time.
 */
using System;
using LiteDB;

namespace Evbetro.HubSynchronization.LiteDbModel
{
    public class UserSession
    {
        [BsonId]
        public ObjectId Id { get; set; }
        
        [BsonField("user_id")]
        public string UserId { get; set; }
        
        [BsonField("client_id")]
        public string ClientId { get; set; }
        
        [BsonField("machine_mac_id")]
        public string MachineMacId { get; set; }
        
        [BsonField("tpm_hash")]
        public string TPMHash { get; set; }
        
        [BsonField("login_time")]
        public DateTime LoginTime { get; set; }
        
        [BsonField("logout_time")]
        public DateTime? LogoutTime { get; set; }
        
        [BsonField("expires_at")]
        public DateTime ExpiresAt { get; set; }
        
        [BsonField("is_active")]
        public bool IsActive { get; set; }
        
        [BsonField("session_token")]
        public string SessionToken { get; set; }
        
        [BsonField("created_on")]
        public DateTime CreatedOn { get; set; }
        
        [BsonField("updated_on")]
        public DateTime UpdatedOn { get; set; }
        
        [BsonField("cached_user_data")]
        public string CachedUserData { get; set; } // JSON
        
        [BsonField("cached_roles")]
        public string CachedRoles { get; set; } // JSON array
        
        public UserSession()
        {
            Id = ObjectId.NewObjectId();
            CreatedOn = DateTime.UtcNow;
            UpdatedOn = DateTime.UtcNow;
            IsActive = true;
            // Format "N" gives 32 hex digits without hyphens, and each instance gets a new value.
            SessionToken = Guid.NewGuid().ToString("N");
        }
        
        /// <summary>
        /// The object initializer runs after the constructor, so the session keeps the
        /// constructor's ID, token and IsActive = true. LoginTime and ExpiresAt each read the clock
        /// separately.
        /// </summary>
        public static UserSession CreateNew(string userId, string clientId, string machineMacId, string tpmHash, string cachedUserData, string cachedRoles)
        {
            var session = new UserSession
            {
                UserId = userId,
                ClientId = clientId,
                MachineMacId = machineMacId,
                TPMHash = tpmHash,
                LoginTime = DateTime.UtcNow,
                ExpiresAt = DateTime.UtcNow.AddDays(6), // 6 days validity
                CachedUserData = cachedUserData,
                CachedRoles = cachedRoles
            };
            return session;
        }
        
        public bool IsExpired()
        {
            return DateTime.UtcNow > ExpiresAt;
        }
        
        public bool IsValid()
        {
            // All three conditions must hold, so a logged-out session whose IsActive is set back
            // to true is still invalid because of LogoutTime.
            return IsActive && !IsExpired() && !LogoutTime.HasValue;
        }
        
        public void Logout()
        {
            LogoutTime = DateTime.UtcNow;
            IsActive = false;
            UpdatedOn = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Only UpdatedOn changes; ExpiresAt is not extended, so activity does not prolong a
        /// session.
        /// </summary>
        public void UpdateActivity()
        {
            UpdatedOn = DateTime.UtcNow;
        }
    }
}
