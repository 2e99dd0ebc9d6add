/*
 * Scans the immediate subdirectories of an installation path and matches each one to a module from
 * the enrolled-module list, trying several strategies in a fixed order. Matches are returned as
 * DetectedModule entries. These are counted, listed for display, or inserted as
 * HubModuleManagement records when the repository holds none for that module. Records can be
 * created before a client or MAC ID is known, and UpdateModuleManagementAfterOnboarding later
 * fills in those missing IDs. The static entry points build their own detector, swallow every
 * exception and return 0 or nothing on failure.
 */
using Microsoft.Extensions.DependencyInjection;
using Evbetro.Hub.Repository;
using Evbetro.Hub.Utility;
using Evbetro.HubSynchronization.LiteDbModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Loader;
using Module = Evbetro.HubSynchronization.LiteDbModel.Module;

namespace Evbetro.Hub.Services
{
    /// <summary>
    /// Service for detecting existing modules during onboarding and registering them
    /// </summary>
    public class OnboardingModuleDetector
    {
        /// <summary>
        /// Supplies the enrolled-module list that every detection and update pass matches against.
        /// </summary>
        private readonly ModuleRepository _moduleRepository;
        private readonly HubModuleManagementRepository _hubModuleManagementRepository;
        private readonly LoggingService _loggingService;

        /// <summary>
        /// GetRequiredService throws if a repository or the logger is not registered, so
        /// App.ServiceProvider must be built before any detector is constructed, including by the
        /// static helpers.
        /// </summary>
        public OnboardingModuleDetector()
        {
            _moduleRepository = App.ServiceProvider.GetRequiredService<ModuleRepository>();
            _hubModuleManagementRepository = App.ServiceProvider.GetRequiredService<HubModuleManagementRepository>();
            _loggingService = App.ServiceProvider.GetRequiredService<LoggingService>();
        }

        /// <summary>
        /// Scan the installation directory for modules and register them in HubModuleManagement
        /// </summary>
        /// <param name="installationPath">The path to scan for modules</param>
        /// <returns>Number of modules detected and registered</returns>
        public int DetectAndRegisterExistingModules(string installationPath)
        {
            try
            {
                // A null, empty or missing path is logged and counts as zero modules, not as an
                // error thrown to the caller.
                if (string.IsNullOrEmpty(installationPath) || !Directory.Exists(installationPath))
                {
                    _loggingService.LogError("Installation path is invalid or doesn't exist: " + installationPath, null);
                    return 0;
                }

                _loggingService.LogInformation("DetectAndRegisterExistingModules - Starting module detection in path: " + installationPath);

                var detectedModules = new List<DetectedModule>();
                // The enrolled list is read once here and shared by every directory analysis in
                // this pass.
                var enrolledModules = _moduleRepository.GetModulesEnrolled();

                // Scan subdirectories for module executables
                foreach (string moduleDirectory in Directory.GetDirectories(installationPath))
                {
                    try
                    {
                        // Each subdirectory is analysed independently, so one unreadable folder
                        // only loses that folder.
                        var module = AnalyzeModuleDirectory(moduleDirectory, enrolledModules);
                        if (module != null)
                        {
                            detectedModules.Add(module);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failure is logged and the loop moves on to the next subdirectory.
                        _loggingService.LogError("AnalyzeModuleDirectory - Error analyzing module directory " + moduleDirectory, ex);
                    }
                }

                // Register detected modules
                int registeredCount = RegisterDetectedModules(detectedModules);

                _loggingService.LogInformation($"DetectAndRegisterExistingModules - Module detection completed. Found {detectedModules.Count} modules, registered {registeredCount}");
                // This can be smaller than the detected count, because modules that are already
                // registered and inserts that throw are not counted.
                return registeredCount;
            }
            catch (Exception ex)
            {
                // Any failure outside the per-directory loop, such as listing the directories,
                // yields 0.
                _loggingService.LogError("DetectAndRegisterExistingModules", ex);
                return 0;
            }
        }

        /// <summary>
        /// Count existing modules in the installation path (without registering them)
        /// </summary>
        /// <param name="installationPath">The path to scan for modules</param>
        /// <returns>Number of modules detected</returns>
        public int CountExistingModules(string installationPath)
        {
            try
            {
                if (string.IsNullOrEmpty(installationPath) || !Directory.Exists(installationPath))
                {
                    return 0;
                }

                // Runs the same matching as registration but writes nothing.
                var enrolledModules = _moduleRepository.GetModulesEnrolled();
                var moduleDirectories = Directory.GetDirectories(installationPath);
                int detectedCount = 0;

                foreach (string moduleDirectory in moduleDirectories)
                {
                    try
                    {
                        var module = AnalyzeModuleDirectory(moduleDirectory, enrolledModules);
                        if (module != null)
                        {
                            // This counts directories, not distinct modules, so two folders that
                            // both match ModA add 2.
                            detectedCount++;
                        }
                    }
                    catch (Exception)
                    {
                        // Continue counting other modules even if one fails
                    }
                }

                return detectedCount;
            }
            catch (Exception ex)
            {
                _loggingService.LogError("CountExistingModules", ex);
                return 0;
            }
        }

        /// <summary>
        /// Analyze a module directory to determine what module it contains
        /// </summary>
        private DetectedModule? AnalyzeModuleDirectory(string moduleDirectoryPath, List<Module> enrolledModules)
        {
            try
            {
                // For a path ending in ModA this yields ModA, which is then compared to each
                // ModuleID without regard to case.
                string directoryName = Path.GetFileName(moduleDirectoryPath);
                
                // First, try to match by directory name (most common case)
                var exactMatch = enrolledModules.FirstOrDefault(m => 
                    string.Equals(m.ModuleID, directoryName, StringComparison.OrdinalIgnoreCase));
                
                // The strategies run in order: exact directory name, executables, config files,
                // then partial name match. The first one to find a module decides the result.
                if (exactMatch != null)
                {
                    return new DetectedModule
                    {
                        Module = exactMatch,
                        DetectedPath = moduleDirectoryPath,
                        DetectionMethod = "DirectoryName"
                    };
                }

                // If no exact match by directory name, analyze executables
                foreach (string exeFile in Directory.GetFiles(moduleDirectoryPath, "*.exe", SearchOption.AllDirectories))
                {
                    // Executables are searched recursively through the whole directory tree. A
                    // file that fails is skipped so later executables are still tried.
                    try
                    {
                        var module = ExtractModuleInfoFromExecutable(exeFile, enrolledModules);
                        if (module != null)
                        {
                            return new DetectedModule
                            {
                                Module = module,
                                DetectedPath = moduleDirectoryPath,
                                DetectionMethod = "ExecutableAnalysis"
                            };
                        }
                    }
                    catch (Exception)
                    {
                        // Continue with next executable if this one fails
                    }
                }

                // Look for configuration files that might identify the module
                var configFiles = Directory.GetFiles(moduleDirectoryPath, "*.config", SearchOption.AllDirectories);
                // Config files are also searched recursively, and they are only reached when no
                // executable produced a match.
                foreach (string configFile in configFiles)
                {
                    try
                    {
                        var module = ExtractModuleInfoFromConfig(configFile, enrolledModules);
                        if (module != null)
                        {
                            return new DetectedModule
                            {
                                Module = module,
                                DetectedPath = moduleDirectoryPath,
                                DetectionMethod = "ConfigAnalysis"
                            };
                        }
                    }
                    catch (Exception)
                    {
                        // Continue with next config file if this one fails
                    }
                }

                // Last resort: try partial matching with directory name
                var partialMatch = enrolledModules.FirstOrDefault(m => 
                    directoryName.Contains(m.ModuleID, StringComparison.OrdinalIgnoreCase) ||
                    m.ModuleID.Contains(directoryName, StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrEmpty(m.Title) && directoryName.Contains(m.Title, StringComparison.OrdinalIgnoreCase)));

                // For example, a directory ModA_Setup matches ModuleID ModA through the first
                // clause, and a directory Mod matches ModA through the second clause. The first
                // enrolled module satisfying any clause wins.
                if (partialMatch != null)
                {
                    return new DetectedModule
                    {
                        Module = partialMatch,
                        DetectedPath = moduleDirectoryPath,
                        DetectionMethod = "PartialMatch"
                    };
                }

                // Null means the folder is not reported as a module at all.
                return null;
            }
            catch (Exception ex)
            {
                // Returning null here keeps a single bad folder from stopping the scan.
                _loggingService.LogError($"AnalyzeModuleDirectory - Error analyzing module directory {moduleDirectoryPath}", ex);
                return null;
            }
        }

        /// <summary>
        /// Extract module information from an executable file
        /// </summary>
        private Module? ExtractModuleInfoFromExecutable(string exeFilePath, List<Module> enrolledModules)
        {
            try
            {
                // This reads the file's version resource. ProductName can be empty, and in that
                // case the title check is skipped.
                var versionInfo = FileVersionInfo.GetVersionInfo(exeFilePath);
                
                // Try to match by product name
                if (!string.IsNullOrEmpty(versionInfo.ProductName))
                {
                    // A product name of ModA Suite matches a module titled ModA through the
                    // Contains clause, even when the names are not equal.
                    var matchedModule = enrolledModules.FirstOrDefault(m => 
                        string.Equals(m.Title, versionInfo.ProductName, StringComparison.OrdinalIgnoreCase) ||
                        (!string.IsNullOrEmpty(m.Title) && versionInfo.ProductName.Contains(m.Title, StringComparison.OrdinalIgnoreCase))
                    );
                    
                    if (matchedModule != null)
                        return matchedModule;
                }

                // Try to match by assembly GUID
                var assemblyInfo = ExtractAssemblyInfo(exeFilePath);
                // The GuidAttribute value of the managed assembly is compared directly with
                // ModuleID, so this only matches modules whose ID is that GUID string.
                if (assemblyInfo != null && !string.IsNullOrEmpty(assemblyInfo.Guid))
                {
                    var matchedModule = enrolledModules.FirstOrDefault(m => 
                        string.Equals(m.ModuleID, assemblyInfo.Guid, StringComparison.OrdinalIgnoreCase)
                    );
                    
                    if (matchedModule != null)
                        return matchedModule;
                }

                // Fallback: try to match by file name
                string fileName = Path.GetFileNameWithoutExtension(exeFilePath);
                // Last fallback: the file name ModA.exe becomes ModA and must equal a ModuleID,
                // ignoring case. Null is returned if nothing matches.
                return enrolledModules.FirstOrDefault(m => 
                    string.Equals(m.ModuleID, fileName, StringComparison.OrdinalIgnoreCase)
                );
            }
            catch (Exception)
            {
                // Any failure reading the file counts as no match, so the caller tries the next
                // executable.
                return null;
            }
        }

        /// <summary>
        /// Extract module information from a configuration file
        /// </summary>
        private Module? ExtractModuleInfoFromConfig(string configFilePath, List<Module> enrolledModules)
        {
            try
            {
                // The whole file is read as plain text. Modules are tested in enrolled-list order,
                // and the first whose ID or title appears anywhere in the text is returned.
                string configContent = File.ReadAllText(configFilePath);
                
                // Look for module ID in config file
                foreach (var module in enrolledModules)
                {
                    // This is a substring test, so an ID found inside a longer word or value still
                    // counts as a match.
                    if (configContent.Contains(module.ModuleID, StringComparison.OrdinalIgnoreCase) ||
                        (!string.IsNullOrEmpty(module.Title) && configContent.Contains(module.Title, StringComparison.OrdinalIgnoreCase)))
                    {
                        return module;
                    }
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Extract assembly information from an executable file
        /// </summary>
        private AssemblyInfo? ExtractAssemblyInfo(string exeFilePath)
        {
            try
            {
                // A separate collectible context lets the loaded assembly be unloaded afterwards,
                // instead of staying in the application's default context.
                var loadContext = new AssemblyLoadContext(null, isCollectible: true);
                try
                {
                    Assembly assembly;
                    // The stream is disposed right after LoadFromStream, because loading reads the
                    // image from the stream.
                    using (var stream = File.OpenRead(exeFilePath))
                    {
                        assembly = loadContext.LoadFromStream(stream);
                    }
                    // Each attribute may be absent, and then its field in the result stays null.
                    var guidAttribute = assembly.GetCustomAttribute<System.Runtime.InteropServices.GuidAttribute>();
                    var titleAttribute = assembly.GetCustomAttribute<AssemblyTitleAttribute>();
                    var descriptionAttribute = assembly.GetCustomAttribute<AssemblyDescriptionAttribute>();

                    return new AssemblyInfo
                    {
                        Guid = guidAttribute?.Value,
                        Title = titleAttribute?.Title,
                        Description = descriptionAttribute?.Description
                    };
                }
                finally
                {
                    // Unload sits in finally so the context is released whether attribute reading
                    // succeeds or throws.
                    loadContext.Unload();
                }
            }
            catch (Exception)
            {
                // An executable that is not a managed assembly fails to load and ends up here as
                // null, which makes the caller fall through to the file-name check.
                return null;
            }
        }

        /// <summary>
        /// Register detected modules in HubModuleManagement
        /// </summary>
        private int RegisterDetectedModules(List<DetectedModule> detectedModules)
        {
            int registeredCount = 0;

            foreach (var detectedModule in detectedModules)
            {
                try
                {
                    // Check if already registered
                    var existingManagements = _hubModuleManagementRepository.GetByModuleID(detectedModule.Module.ModuleID);
                    // Any existing record for the ModuleID, deleted or not, prevents a second
                    // insert, so repeated scans do not duplicate records.
                    if (existingManagements.Any())
                    {
                        continue; // Already registered, skip
                    }

                    // Get current user and machine info from AppState
                    string clientId = null!;
                    // The client and MAC IDs are read in separate try blocks, so a failure in one
                    // does not discard the other.
                    string macId = null!;
                    
                    try
                    {
                        // Without a current user the client ID stays null, and
                        // UpdateModuleManagementAfterOnboarding fills it in later.
                        clientId = Evbetro.Hub.Utility.AppState.Instance.CurrentUser?.ClientId ?? null!;
                    }
                    catch (Exception)
                    {
                        // If we can't get client ID, use null (will be updated later after onboarding)
                    }
                    
                    try
                    {
                        macId = Evbetro.Hub.Utility.AppState.Instance.MachineMacID ?? null!;
                    }
                    catch (Exception)
                    {
                        // If we can't get MAC ID, use null (will be updated later after onboarding)
                    }

                    // Create HubModuleManagement record
                    var hubModuleMgmt = new HubModuleManagement
                    {
                        ModuleID = detectedModule.Module.ModuleID,
                        CreatedOn = detectedModule.Module.CreatedOn,
                        UpdatedOn = detectedModule.Module.UpdatedOn,
                        ExpiryDate = detectedModule.Module.ExpiryDate,
                        InstalledOn = GetInstallationDate(detectedModule.DetectedPath),
                        MacID = macId, // May be null if onboarding not complete, will be updated later
                        ClientID = clientId!, // May be null if onboarding not complete, will be updated later
                        ButtonStatus = "Uninstall",
                        IsDeleted = false
                    };

                    // Insert into repository
                    _hubModuleManagementRepository.InsertHubModuleManagementdetail(hubModuleMgmt);
                    // Only inserts that return without throwing are counted.
                    registeredCount++;
                }
                catch (Exception ex)
                {
                    // The failure is logged with the ModuleID and the remaining detected modules
                    // are still processed.
                    _loggingService.LogError($"RegisterDetectedModules - Error registering module {detectedModule.Module.ModuleID}", ex);
                }
            }

            return registeredCount;
        }

        /// <summary>
        /// Get the installation date from directory creation time
        /// </summary>
        private DateTime GetInstallationDate(string moduleDirectoryPath)
        {
            try
            {
                var directoryInfo = new DirectoryInfo(moduleDirectoryPath);
                // CreationTime is local time. The catch below falls back to the current UTC time
                // when the directory cannot be inspected.
                return directoryInfo.CreationTime;
            }
            catch
            {
                return DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Update existing modules in HubModuleManagement with client and MAC ID after onboarding is complete
        /// </summary>
        /// <param name="clientId">The client ID to assign</param>
        /// <param name="machineMacId">The machine MAC ID to assign</param>
        /// <returns>Number of modules updated</returns>
        public int UpdateModuleManagementAfterOnboarding(string clientId, string machineMacId)
        {
            try
            {
                // Both IDs are required, because this pass exists to replace missing values.
                if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(machineMacId))
                {
                    return 0;
                }

                var enrolledModules = _moduleRepository.GetModulesEnrolled();
                int updatedCount = 0;

                // Only records of currently enrolled modules are examined. Records for other
                // module IDs are left unchanged.
                foreach (var module in enrolledModules)
                {
                    try
                    {
                        // Find existing HubModuleManagement records for this module that have null client/MAC ID
                        var existingManagements = _hubModuleManagementRepository.GetByModuleID(module.ModuleID)
                            .Where(hmm => string.IsNullOrEmpty(hmm.ClientID) || string.IsNullOrEmpty(hmm.MacID))
                            .ToList();

                        // The selected records are those where either the client ID or the MAC ID
                        // is empty. Both are overwritten, even if one of them already had a value.
                        foreach (var hubModuleMgmt in existingManagements)
                        {
                            try
                            {
                                // Create updated record
                                var updatedHubModuleMgmt = new HubModuleManagement
                                {
                                    ModuleID = hubModuleMgmt.ModuleID,
                                    CreatedOn = hubModuleMgmt.CreatedOn,
                                    UpdatedOn = hubModuleMgmt.UpdatedOn,
                                    ExpiryDate = hubModuleMgmt.ExpiryDate,
                                    InstalledOn = hubModuleMgmt.InstalledOn,
                                    MacID = machineMacId, // Update with actual MAC ID
                                    ClientID = clientId, // Update with actual Client ID
                                    ButtonStatus = hubModuleMgmt.ButtonStatus,
                                    IsDeleted = hubModuleMgmt.IsDeleted
                                };

                                // Update existing record
                                _hubModuleManagementRepository.UpdateModuleManagement(hubModuleMgmt.ModuleID, updatedHubModuleMgmt);
                                // Errors from a single record or module are silently ignored and
                                // not counted, so the result counts successful update calls only.
                                updatedCount++;
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // A module whose records already carry both IDs adds nothing to this count.
                return updatedCount;
            }
            catch (Exception ex)
            {
                _loggingService.LogError("UpdateModuleManagementAfterOnboarding", ex);
                return 0;
            }
        }

        /// <summary>
        /// Complete onboarding and update existing HubModuleManagement records with correct client/MAC IDs
        /// </summary>
        public static void UpdateModuleRecordsAfterOnboarding()
        {
            try
            {
                // With no current user or MAC ID the values stay null, and the check below skips
                // the update entirely.
                string clientId = Evbetro.Hub.Utility.AppState.Instance.CurrentUser?.ClientId ?? null!;
                string macId = Evbetro.Hub.Utility.AppState.Instance.MachineMacID ?? null!;
                
                if (!string.IsNullOrEmpty(clientId) && !string.IsNullOrEmpty(macId))
                {
                    var detector = new OnboardingModuleDetector();
                    // The count is discarded, and any exception from the update is swallowed by
                    // the outer catch.
                    int updatedCount = detector.UpdateModuleManagementAfterOnboarding(clientId, macId);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Register existing modules automatically during onboarding
        /// </summary>
        /// <param name="installationPath">The installation path containing the modules</param>
        /// <returns>Number of modules registered</returns>
        public static async Task<int> RegisterExistingModulesOnOnboardingAsync(string installationPath)
        {
            try
            {
                // The detector, and so its service lookups, is created on the calling thread. Only
                // the scan itself runs on the thread pool.
                var detector = new OnboardingModuleDetector();
                // The scan reads disk and writes records, so running it on a pool thread keeps the
                // caller's thread free while it works.
                return await Task.Run(() => detector.DetectAndRegisterExistingModules(installationPath));
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Register existing modules automatically during onboarding (synchronous version)
        /// </summary>
        /// <param name="installationPath">The installation path containing the modules</param>
        public static void RegisterExistingModulesOnOnboarding(string installationPath)
        {
            try
            {
                var detector = new OnboardingModuleDetector();
                // This blocks the calling thread for the full scan and drops the registered count.
                var modulesRegistered = detector.DetectAndRegisterExistingModules(installationPath);
                
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Get detailed information about detected modules (for display purposes)
        /// </summary>
        /// <param name="installationPath">The installation path to scan</param>
        /// <returns>List of detected module information</returns>
        public List<DetectedModuleInfo> GetDetectedModulesInfo(string installationPath)
        {
            try
            {
                var modulesInfo = new List<DetectedModuleInfo>();

                // An invalid path gives an empty list rather than null, so callers can bind the
                // result directly.
                if (string.IsNullOrEmpty(installationPath) || !Directory.Exists(installationPath))
                {
                    return modulesInfo;
                }

                var enrolledModules = _moduleRepository.GetModulesEnrolled();
                var moduleDirectories = Directory.GetDirectories(installationPath);

                foreach (string moduleDirectory in moduleDirectories)
                {
                    try
                    {
                        var detectedModule = AnalyzeModuleDirectory(moduleDirectory, enrolledModules);
                        if (detectedModule != null)
                        {
                            var existingManagements = _hubModuleManagementRepository.GetByModuleID(detectedModule.Module.ModuleID);
                            // This reports whether the repository already holds any record for the
                            // module. Nothing is inserted here, unlike in
                            // DetectAndRegisterExistingModules.
                            bool isAlreadyRegistered = existingManagements.Any();
                            DateTime installDate = GetInstallationDate(detectedModule.DetectedPath);

                            modulesInfo.Add(new DetectedModuleInfo
                            {
                                ModuleID = detectedModule.Module.ModuleID,
                                ModuleTitle = detectedModule.Module.Title,
                                DetectedPath = detectedModule.DetectedPath,
                                DetectionMethod = detectedModule.DetectionMethod,
                                IsAlreadyRegistered = isAlreadyRegistered,
                                InstallationDate = installDate
                            });
                        }
                    }
                    catch (Exception)
                    {
                        // Continue with other modules if one fails
                    }
                }

                // Directories that throw are omitted, so the list can be shorter than the number
                // of matched folders.
                return modulesInfo;
            }
            catch (Exception ex)
            {
                _loggingService.LogError("GetDetectedModulesInfo", ex);
                return new List<DetectedModuleInfo>();
            }
        }
    }

    /// <summary>
    /// Represents a detected module with its detection method
    /// </summary>
    public class DetectedModule
    {
        /// <summary>
        /// Always one of the entries from the enrolled-module list that the detection pass was
        /// given.
        /// </summary>
        public Module Module { get; set; }
        public string DetectedPath { get; set; }
        /// <summary>
        /// Holds one of DirectoryName, ExecutableAnalysis, ConfigAnalysis or PartialMatch, naming
        /// the strategy that produced the match.
        /// </summary>
        public string DetectionMethod { get; set; }
    }

    /// <summary>
    /// Assembly information extracted from executable
    /// </summary>
    public class AssemblyInfo
    {
        /// <summary>
        /// Taken from the assembly's GuidAttribute, and compared with ModuleID during executable
        /// matching.
        /// </summary>
        public string? Guid { get; set; }
        public string? Title { get; set; }
        public string? Description { get; set; }
    }

    /// <summary>
    /// Information about a detected module (for UI display)
    /// </summary>
    public class DetectedModuleInfo
    {
        public string? ModuleID { get; set; }
        public string? ModuleTitle { get; set; }
        public string? DetectedPath { get; set; }
        public string? DetectionMethod { get; set; }
        /// <summary>
        /// True when the repository already had a record for this module at scan time.
        /// </summary>
        public bool IsAlreadyRegistered { get; set; }
        /// <summary>
        /// Local creation time of the folder, or the current UTC time if the folder could not be
        /// read.
        /// </summary>
        public DateTime InstallationDate { get; set; }
    }
}
