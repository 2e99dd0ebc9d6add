/*
 * Reads and writes the update-related options held in one ConfigurationSettings record through the
 * repository. Every public method first calls GetConfigurationSettingsAsync, which returns the
 * first stored record or inserts a default one. Getters return a single field. Setters change one
 * field and write the whole record back with UpdateAsync. Any exception is logged and swallowed:
 * getters return a fallback that matches the inserted default, and setters return normally. A
 * caller therefore cannot tell a failed read or write from a successful one.
 */
using System;
using System.Threading.Tasks;
using Evbetro.Hub.Repository;
using Evbetro.HubSynchronization.LiteDbModel;
using Microsoft.Extensions.Logging;

namespace Evbetro.Hub.Services
{
    /// <summary>
    /// Service for managing update-related settings stored in LiteDB
    /// </summary>
    public class UpdateSettingsService : IUpdateSettingsService
    {
        /// <summary>
        /// Only the first record returned by GetFirstAsync is used. Any other records are ignored.
        /// </summary>
        private readonly ConfigurationSettingsRepository _configRepository;
        private readonly ILogger<UpdateSettingsService> _logger;
        
        public UpdateSettingsService(ConfigurationSettingsRepository configRepository, ILogger<UpdateSettingsService> logger)
        {
            _configRepository = configRepository;
            _logger = logger;
        }
        
        /// <summary>
        /// Even a read can write to the store: on an empty store it inserts the default record
        /// before returning.
        /// </summary>
        public async Task<bool> GetAutoUpdateEnabledAsync()
        {
            try
            {
                var settings = await GetConfigurationSettingsAsync();
                return settings.AutoUpdateEnabled;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting auto update enabled setting");
                // This matches the default inserted by GetConfigurationSettingsAsync, so a failed
                // read gives the same answer as a fresh store.
                return true; // Default to enabled
            }
        }
        
        public async Task SetAutoUpdateEnabledAsync(bool enabled)
        {
            try
            {
                // The whole record is loaded here and then written back in full. Only the one
                // field is changed, so the other settings keep their stored values.
                var settings = await GetConfigurationSettingsAsync();
                settings.AutoUpdateEnabled = enabled;
                // On an empty store this updates the record that GetConfigurationSettingsAsync has
                // just inserted.
                await _configRepository.UpdateAsync(settings);
                _logger.LogInformation("Auto update enabled set to: {Enabled}", enabled);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error setting auto update enabled: {Enabled}", enabled);
            }
        }
        
        /// <summary>
        /// The value is returned as stored. Zero or negative hours are not rejected here or by the
        /// setter.
        /// </summary>
        public async Task<int> GetUpdateCheckIntervalHoursAsync()
        {
            try
            {
                var settings = await GetConfigurationSettingsAsync();
                return settings.UpdateCheckIntervalHours;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting update check interval");
                // This matches the default interval inserted when no record exists.
                return 24; // Default to 24 hours
            }
        }
        
        public async Task SetUpdateCheckIntervalHoursAsync(int hours)
        {
            try
            {
                var settings = await GetConfigurationSettingsAsync();
                // No range check is made, so any int, including zero or a negative value, is saved
                // as given.
                settings.UpdateCheckIntervalHours = hours;
                await _configRepository.UpdateAsync(settings);
                _logger.LogInformation("Update check interval set to: {Hours} hours", hours);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error setting update check interval: {Hours}", hours);
            }
        }
        
        public async Task<string> GetUpdateManifestUrlAsync()
        {
            try
            {
                var settings = await GetConfigurationSettingsAsync();
                return settings.UpdateManifestUrl;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting update manifest URL");
                // This is the same address the default record is created with, so a failed read
                // falls back to the initial value.
                return "https://api.github.com/repos/yourorg/valrotro-hub/releases/latest";
            }
        }
        
        public async Task SetUpdateManifestUrlAsync(string url)
        {
            try
            {
                var settings = await GetConfigurationSettingsAsync();
                // The value is saved unchanged. A null, empty or malformed address is not
                // rejected.
                settings.UpdateManifestUrl = url;
                await _configRepository.UpdateAsync(settings);
                _logger.LogInformation("Update manifest URL set to: {Url}", url);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error setting update manifest URL: {Url}", url);
            }
        }
        
        public async Task<DateTime> GetLastUpdateCheckAsync()
        {
            try
            {
                var settings = await GetConfigurationSettingsAsync();
                return settings.LastUpdateCheck;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting last update check");
                // DateTime.MinValue is also the default stored for a new record, so callers see
                // the same value for "never checked" and for a failed read.
                return DateTime.MinValue;
            }
        }
        
        public async Task SetLastUpdateCheckAsync(DateTime dateTime)
        {
            try
            {
                var settings = await GetConfigurationSettingsAsync();
                settings.LastUpdateCheck = dateTime;
                await _configRepository.UpdateAsync(settings);
                // This setter logs at Debug level, while the other setters log at Information.
                _logger.LogDebug("Last update check set to: {DateTime}", dateTime);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error setting last update check: {DateTime}", dateTime);
            }
        }
        
        public async Task<bool> GetAllowPreReleaseUpdatesAsync()
        {
            try
            {
                var settings = await GetConfigurationSettingsAsync();
                return settings.AllowPreReleaseUpdates;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting allow pre-release updates setting");
                // The fallback matches the default of false in a newly created record.
                return false; // Default to stable releases only
            }
        }
        
        public async Task SetAllowPreReleaseUpdatesAsync(bool allow)
        {
            try
            {
                var settings = await GetConfigurationSettingsAsync();
                settings.AllowPreReleaseUpdates = allow;
                await _configRepository.UpdateAsync(settings);
                _logger.LogInformation("Allow pre-release updates set to: {Allow}", allow);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error setting allow pre-release updates: {Allow}", allow);
            }
        }
        
        public async Task<bool> GetAutoDownloadUpdatesAsync()
        {
            try
            {
                var settings = await GetConfigurationSettingsAsync();
                return settings.AutoDownloadUpdates;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting auto download updates setting");
                // The fallback matches the default of true in a newly created record.
                return true; // Default to auto-download
            }
        }
        
        public async Task SetAutoDownloadUpdatesAsync(bool autoDownload)
        {
            try
            {
                var settings = await GetConfigurationSettingsAsync();
                settings.AutoDownloadUpdates = autoDownload;
                await _configRepository.UpdateAsync(settings);
                _logger.LogInformation("Auto download updates set to: {AutoDownload}", autoDownload);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error setting auto download updates: {AutoDownload}", autoDownload);
            }
        }
        
        /// <summary>
        /// Get or create configuration settings with defaults
        /// </summary>
        private async Task<ConfigurationSettings> GetConfigurationSettingsAsync()
        {
            // Exceptions from the repository are not caught here. They reach the calling public
            // method, which logs them and applies its fallback.
            var settings = await _configRepository.GetFirstAsync();
            // A null result means no record exists yet. This happens the first time any method
            // runs against an empty store.
            if (settings == null)
            {
                // Create default configuration
                settings = new ConfigurationSettings
                {
                    AutoUpdateEnabled = true,
                    UpdateCheckIntervalHours = 24,
                    UpdateManifestUrl = "https://api.github.com/repos/yourorg/valrotro-hub/releases/latest",
                    AllowPreReleaseUpdates = false,
                    AutoDownloadUpdates = true,
                    LastUpdateCheck = DateTime.MinValue
                };
                
                // Inserting the record means later calls find and return it rather than building
                // fresh defaults each time. A setter then updates this same object.
                await _configRepository.InsertAsync(settings);
            }
            
            // The caller mutates this instance directly before passing it to UpdateAsync.
            return settings;
        }
    }
}
