/*
 * Checks a PIN typed into a popup, finds the practical and its module, and, if the module has not
 * expired, launches the module's executable with the PIN and practical ID as arguments. It waits
 * synchronously for that process to exit. An activity log row is inserted before launch and
 * updated with an end time afterwards. The analytics.json the module leaves in its
 * "_data/StreamingAssets" folder is then parsed, each record is stamped with client, time and
 * location and inserted, and the file is reset to an empty list. Launch and import failures go to
 * a dedicated diagnostic log instead of propagating, and RequestClose is raised only when that
 * whole sequence finishes.
 */
using Evbetro.Hub.Repository;
using Evbetro.Hub.Services;
using Evbetro.Hub.Utility;
using Evbetro.HubSynchronization.LiteDbModel;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;

namespace Evbetro.Hub.ViewModels
{
    /// <summary>
    /// Holds the PIN and the status text bound to the popup. Validation failures only set
    /// ErrorMessage and leave the popup open, so the user can retry without reopening it.
    /// </summary>
    public class PinPopupViewModel : ReactiveObject
    {
        // --- DIAGNOSTIC LOGGING ---
        // Writes to a dedicated file next to the application logs so the
        // PIN button's behavior can be traced where Debug.WriteLine is not captured.
        private static readonly string _diagLogPath = Path.Combine(
            Path.GetDirectoryName(AppState.LogsPath) 
                ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "pin_popup_diag.log");

        /// <summary>
        /// Opens, appends and closes the file on every call, so each line is on disk as soon as the
        /// call returns. The timestamp uses local time with milliseconds.
        /// </summary>
        private static void LogDiag(string message)
        {
            try
            {
                var dir = Path.GetDirectoryName(_diagLogPath);
                // An empty directory part means the path is relative to the working directory, so
                // there is nothing to create.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.AppendAllText(_diagLogPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}");
            }
            catch
            {
                // Never let diagnostic logging throw back into the business logic.
            }
        }

        /// <summary>
        /// Puts the exception type and message on the same line and the stack trace on the lines
        /// after it. Inner exceptions are not written.
        /// </summary>
        private static void LogDiag(string message, Exception ex)
        {
            LogDiag($"{message} | {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex.StackTrace}");
        }

        // --- END DIAGNOSTIC LOGGING ---
        private readonly UserRepository _userRepository;
        private readonly PracticalRepository _practicalRepository;
        private readonly UserActivityRepository _userActivityRepository;

        /// <summary>
        /// Stays null until the bound text box sets it; ValidatePin treats null as a wrong length.
        /// </summary>
        private string _pin;

        private string? _practicalID;
        private string? _packageID;
        /// <summary>
        /// Raised only at the end of RunCommand's success path, after the module has exited and its
        /// analytics have been imported.
        /// </summary>
        public event EventHandler RequestClose;
        private readonly ModuleRepository _moduleRepository;
        /// <summary>
        /// Copied from the activity log after the module exits.
        /// </summary>
        private DateTime _pracStartDate;
        private DateTime? _pracEndDate;
        private string _errorMessage;

        public string Pin
        {
            get => _pin;
            set => this.RaiseAndSetIfChanged(ref _pin, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => this.RaiseAndSetIfChanged(ref _errorMessage, value);
        }
        public ReactiveCommand<Unit, Unit> SubmitCommand { get; }
        /// <summary>
        /// Repositories come from App.ServiceProvider. GetRequiredService throws if a type is not
        /// registered, so construction fails before the popup is shown. The IDs are stored
        /// unchecked and used later for the lookup and the log.
        /// </summary>
        public PinPopupViewModel(string PracticalID, string PackageID)
        {
            // No can-execute observable is given, so the command is always enabled and runs
            // ValidatePin synchronously on the invoking thread.
            SubmitCommand = ReactiveCommand.Create(ValidatePin);
            _userRepository = App.ServiceProvider.GetRequiredService<UserRepository>();
            _practicalRepository = App.ServiceProvider.GetRequiredService<PracticalRepository>();
            _userActivityRepository = App.ServiceProvider.GetRequiredService<UserActivityRepository>();
            _practicalID = PracticalID;
            _packageID = PackageID;
            _moduleRepository = App.ServiceProvider.GetRequiredService<ModuleRepository>();
        }

        /// <summary>
        /// Checks run in a fixed order: PIN length, user, practical, module, expiry, then
        /// executable on disk. The first failure writes ErrorMessage and returns, so nothing is
        /// logged or launched. Only after all checks pass is the activity row inserted and the
        /// module run.
        /// </summary>
        private void ValidatePin()
        {
            // Clears the text left by a previous attempt before this one is judged.
            ErrorMessage = String.Empty;

            // A null Pin gives a null length, which is not 6, so it fails here too. For example,
            // "12345" and "1234567" are both rejected.
            if (Pin?.Length != 6)
            {
                ErrorMessage = "PIN must be 6 digits.";
                return;
            }

            ErrorMessage = String.Empty;

            // A null result is the only case treated as a wrong PIN.
            User user = _userRepository.ValidateUserPin(Pin);

            if (user != null)
            {
                string practicalId = _practicalID;
                string packageId = _packageID;

                var practical = _practicalRepository.GetPracticalById(practicalId);

                if (practical == null)
                {
                    ErrorMessage = "Practical not found!";
                    return;
                }
                // The practical's Module value is the key used to find the module record.
                var module = _moduleRepository.GetModuleByID(practical.Module);
                if (module == null)
                {
                    ErrorMessage = "Module not found!";
                    return;
                }
                // Compared with local time: an expiry earlier than now blocks the launch, while an
                // expiry equal to now still passes.
                if (module.ExpiryDate < DateTime.Now)
                {
                    ErrorMessage = $"Module has expired. To continue, please contact admin.";
                    return;
                }
                // Set before the launch. Any later failure in this method overwrites it.
                ErrorMessage = "Good To Go";

                // The module build is expected at <executable path>/<ModuleID>/<BuildName>;
                // BuildName is treated as the executable file itself, and its ".exe" is stripped
                // later to find the data folder.
                string folderPath = AppState.GetExecutablePath(Path.Combine(module.ModuleID, module.BuildName));
                // Despite its name, folderPath already points at the executable, so it is used
                // directly as the file to start.
                string filePath = folderPath;
                // A missing executable reports the same text as a missing practical record.
                if (!File.Exists(filePath))
                {
                    ErrorMessage = "Practical not found!";
                    return;
                }

                // Create activity log
                var activityLog = new PracticalActivityLog
                {
                    LogId = Guid.NewGuid(), //pac log id
                    LoggedInUser = AppState.Instance.CurrentUser.UserId, //user id
                    PracticalUser = user.Pin + "_" + user.UserName,
                    PracticalID = practicalId,
                    PackageID = packageId,
                    ClientID = AppState.Instance.CurrentUser.ClientId,
                    MachineID = AppState.Instance.MachineMacID,
                    ModuleID = practical.Module,
                    CreatedOn = DateTime.Now,
                    StartTime = DateTime.Now,
                };
                // Inserted before launch with only StartTime set. RunCommand later sets EndTime on
                // this same object, matched by LogId, and updates it.
                _userActivityRepository.InsertUserActivity(activityLog);
                // Arguments are the PIN and practical ID joined by one space; for PIN "123456" and
                // practical "P1" the module receives "123456 P1".
                RunCommand(filePath, Pin + " " + practicalId, activityLog, module.BuildName);
                return;
            }
            else
            {
                ErrorMessage = "Invalid PIN. Please try again.";
            }
        }


        /// <summary>
        /// Accepts three shapes: a bare array, an object wrapping the array under one of several
        /// keys, or a single record object. Valid records are inserted, then the file is reset. If
        /// the file is missing, empty, or has an unsupported root, the method returns without
        /// resetting it.
        /// </summary>
        void InsertSessionDataFromJson(string jsonFilePath)
        {
            LogDiag($"InsertSessionDataFromJson: ENTER path='{jsonFilePath}'");
            // Also logs whether the parent folder exists, which separates "module wrote nothing"
            // from "folder path is wrong".
            if (!File.Exists(jsonFilePath))
            {
                LogDiag($"InsertSessionDataFromJson: FILE NOT FOUND. path='{jsonFilePath}'. " +
                        $"ParentDirExists={Directory.Exists(Path.GetDirectoryName(jsonFilePath) ?? string.Empty)}");
                return;
            }

            try
            {
                var fileInfo = new FileInfo(jsonFilePath);
                LogDiag($"InsertSessionDataFromJson: file found. Length={fileInfo.Length} bytes, LastWrite={fileInfo.LastWriteTime:O}");

                string json = File.ReadAllText(jsonFilePath);
                // Returns before the reset, so an empty file is left as it is.
                if (string.IsNullOrWhiteSpace(json))
                {
                    LogDiag("InsertSessionDataFromJson: file content is empty/whitespace, returning.");
                    return;
                }

                // Trimming leaves the JSON unchanged but removes surrounding whitespace before
                // parsing.
                json = json.Trim();
                List<VRAnalytics>? dataList = null;
                // Case-insensitive matching lets "moduleId" and "ModuleId" bind to the same record
                // property.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    WriteIndented = true
                };
                options.Converters.Add(new Evbetro.Hub.Utility.UtcDateTimeConverter());
                options.Converters.Add(new Evbetro.Hub.Utility.UtcNullableDateTimeConverter());

                // The document is parsed only to decide which shape the file has. Malformed JSON
                // throws JsonException here, which the dedicated catch below logs.
                using (var doc = JsonDocument.Parse(json))
                {
                    var root = doc.RootElement;
                    LogDiag($"InsertSessionDataFromJson: parsed JSON, root kind={root.ValueKind}");

                    // The whole text is deserialized a second time, straight into the list.
                    if (root.ValueKind == JsonValueKind.Array)
                    {
                        // Bare array format: [ {...}, {...} ]
                        dataList = JsonSerializer.Deserialize<List<VRAnalytics>>(json, options);
                        LogDiag($"InsertSessionDataFromJson: array path, records={dataList?.Count ?? 0}");
                    }
                    else if (root.ValueKind == JsonValueKind.Object)
                    {
                        // Wrapper object format:
                        // { "practicalDataList": [ {...}, {...} ], "totalScenarios": 0 }
                        JsonElement arrayElement;
                        // Keys are tried in this order and the first one present wins.
                        // TryGetProperty matches names exactly, so "PracticalDataList" would not
                        // be found and the file would fall to the single-object branch.
                        if (root.TryGetProperty("practicalDataList", out arrayElement) ||
                            root.TryGetProperty("data", out arrayElement) ||
                            root.TryGetProperty("analytics", out arrayElement) ||
                            root.TryGetProperty("vrAnalytics", out arrayElement) ||
                            root.TryGetProperty("sessionData", out arrayElement))
                        {
                            // GetRawText gives just the array's JSON, which is deserialized on its
                            // own.
                            dataList = JsonSerializer.Deserialize<List<VRAnalytics>>(arrayElement.GetRawText(), options);
                            LogDiag($"InsertSessionDataFromJson: wrapper-object path, records={dataList?.Count ?? 0}");
                        }
                        else
                        {
                            // Fallback: maybe the file is a single object, not an array.
                            var availableProps = string.Join(",",
                                System.Linq.Enumerable.Select(root.EnumerateObject(), p => p.Name));
                            LogDiag($"InsertSessionDataFromJson: no known wrapper key, falling back to single-object. availableProps=[{availableProps}]");
                            // The whole object is read as one record and wrapped in a one-item
                            // list so the loop below handles both cases alike.
                            var single = JsonSerializer.Deserialize<VRAnalytics>(json, options);
                            dataList = new List<VRAnalytics> { single };
                        }

                        // Ensure every record gets a StartTime.
                        dataList.ForEach(item =>
                        {
                            // DateTime.MinValue is the default when the JSON has no StartTime.
                            // This default is applied only in the object branches; array records
                            // keep StartTime as read.
                            if (item.StartTime == DateTime.MinValue)
                                item.StartTime = DateTime.Now;
                        });
                    }
                    else
                    {
                        // A string or number root is rejected and the file is not reset.
                        LogDiag($"InsertSessionDataFromJson: unsupported root kind={root.ValueKind}, returning.");
                        return;
                    }
                }

                LogDiag($"InsertSessionDataFromJson: about to process records={dataList?.Count ?? 0}");

                if (dataList != null && dataList.Any())
                {
                    // Filled by the lookup below and shared by every record in this batch.
                    LocationInfo locationinfo = null;

                    // Don't block the UI thread - use Task.Run and continue
                    try
                    {
                        // Task.Run moves the async lookup to the thread pool, so its continuations
                        // do not need the thread that is waiting for it.
                        var task = Task.Run(async () =>
                        {
                            try
                            {
                                // A throwing online lookup falls back to the offline result inside
                                // the task itself.
                                return await LocationService.GetLocationInfoAsync();
                            }
                            catch (Exception)
                            {
                                // Use fast offline fallback
                                return LocationService.GetLocationInfoFast();
                            }
                        });

                        // Wait with timeout to prevent indefinite blocking
                        if (task.Wait(TimeSpan.FromSeconds(10)))
                        {
                            // Safe to read here because Wait returned true, so the task has
                            // completed within the 10 seconds.
                            locationinfo = task.Result;
                        }
                        else
                        {
                            // Timeout - use fallback
                            locationinfo = LocationService.GetLocationInfoFast();
                        }
                    }
                    catch (Exception)
                    {
                        // Use fast offline fallback
                        locationinfo = LocationService.GetLocationInfoFast();
                    }
                    // Skipped records count as errors alongside failed inserts.
                    int successCount = 0, errorCount = 0;

                    foreach (var item in dataList)
                    {
                        // Skip entries with missing or empty ModuleId to avoid constraint violations
                        if (string.IsNullOrEmpty(item.ModuleId))
                        {
                            LogDiag($"InsertSessionDataFromJson: skipping record with empty ModuleId");
                            errorCount++;
                            continue;
                        }

                        try
                        {
                            // Guid.Parse throws on a non-GUID ClientId; the catch below counts
                            // that record as an error and moves to the next one.
                            item.ClientID = Guid.Parse(AppState.Instance.CurrentUser.ClientId);
                            item.CreatedOn = DateTime.Now;
                            item.LocationData = new LocationData()
                            {
                                Ip = locationinfo.Ip,
                                City = locationinfo.City,
                                Loc = locationinfo.Loc
                            };

                            // Each record is inserted on its own, so one failure does not stop the
                            // rest.
                            _userActivityRepository.InsertSessionData(item);
                            successCount++;
                        }
                        catch (Exception ex)
                        {
                            errorCount++;
                            LogDiag($"InsertSessionDataFromJson: insert failed for ModuleId='{item.ModuleId}'", ex);
                        }
                    }
                    LogDiag($"InsertSessionDataFromJson: processed records. success={successCount}, errors={errorCount}");
                }
                else
                {
                    LogDiag("InsertSessionDataFromJson: no records to insert.");
                }

                // Runs whenever parsing succeeded, even if every record was skipped or failed, so
                // the next run starts from an empty practicalDataList.
                File.WriteAllText(jsonFilePath, "{\"practicalDataList\": []}");
                LogDiag($"InsertSessionDataFromJson: cleared file '{jsonFilePath}'");
            }
            catch (System.Text.Json.JsonException jsonEx)
            {
                // Malformed JSON leaves the file untouched; the first five lines are logged to
                // show what the module wrote.
                LogDiag($"InsertSessionDataFromJson: JsonException parsing '{jsonFilePath}'", jsonEx);
                try
                {
                    // Read again from disk because the parsed text is not in scope in this catch
                    // block.
                    var rawSample = System.Linq.Enumerable.Take(File.ReadAllLines(jsonFilePath), 5).ToList();
                    LogDiag($"InsertSessionDataFromJson: first {rawSample.Count} lines of bad JSON:{Environment.NewLine}{string.Join(Environment.NewLine, rawSample)}");
                }
                catch (Exception innerEx)
                {
                    LogDiag("InsertSessionDataFromJson: could not re-read file for diagnosis", innerEx);
                }
            }
            catch (Exception ex)
            {
                // Catches anything else, such as IO errors, so an import problem never surfaces to
                // the caller.
                LogDiag($"InsertSessionDataFromJson: unhandled exception for path='{jsonFilePath}'", ex);
            }
        }
        /// <summary>
        /// Sequence: clear old analytics, start the module, block until it exits, close the
        /// activity log, then import the fresh analytics and raise RequestClose. Any exception
        /// jumps to the final catch, which skips the remaining steps, leaves the popup open, and
        /// may leave the activity row without an end time.
        /// </summary>
        private void RunCommand(string filePath, string arguments, PracticalActivityLog activityLog, string buildName)
        {
            // Null only for a root path; it is then replaced by an empty string in every
            // combination below.
            var execDir = Path.GetDirectoryName(filePath);
            LogDiag($"RunCommand: ENTER exe='{filePath}', exeExists={File.Exists(filePath)}, exeDir='{execDir}', modulename='{buildName}', diagLog='{_diagLogPath}'");
            try
            {

                // The data folder is "<build name without .exe>_data/StreamingAssets" beside the
                // executable; for Train.exe that gives Train_data/StreamingAssets/analytics.json.
                var analyticsPath = Path.Combine(execDir ?? string.Empty, buildName.Replace(".exe", "") + "_data", "StreamingAssets");
                // Replace removes every ".exe" and is case-sensitive, so "Train.EXE" would give
                // "Train.EXE_data".
                var filepath = Path.Combine(analyticsPath, "analytics.json");

                LogDiag($"RunCommand: pre-run analyticsPath='{filepath}', folderExists={Directory.Exists(analyticsPath)}, fileExists={File.Exists(filepath)}");


                // Clearing before launch means only records written during this run are imported
                // afterwards.
                if (File.Exists(filepath))
                {
                    try
                    {
                        // A failed clear is only logged, and the launch still goes ahead.
                        File.WriteAllText(filepath, "{\"practicalDataList\": []}");
                        LogDiag("RunCommand: pre-run cleared analytics.json successfully");
                    }
                    catch (Exception preEx)
                    {
                        LogDiag($"RunCommand: pre-run clear FAILED for '{filepath}'", preEx);
                    }
                }

                // 2. Setup the process start
                var processInfo = new ProcessStartInfo
                {
                    FileName = filePath,
                    Arguments = arguments,
                    WorkingDirectory = execDir ?? string.Empty,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                // UseShellExecute must be false for the output redirection set above to work.
                LogDiag($"RunCommand: starting process. WorkingDirectory='{processInfo.WorkingDirectory}'");

                // 3. Execute and Wait
                int exitCode = -1;
                // Both default to empty so the length logging below works even when nothing is
                // captured.
                string stdout = string.Empty, stderr = string.Empty;

                // Start throws if the file cannot be run, and the outer catch handles it.
                using (Process process = new Process { StartInfo = processInfo })
                {
                    process.Start();

                    // Read output before WaitForExit to prevent deadlocks
                    var stderrTask = process.StandardError.ReadToEndAsync();
                    // Reading stderr asynchronously while stdout is read synchronously keeps
                    // either pipe from filling and stalling the child. ReadToEnd returns once the
                    // child closes its stdout.
                    stdout = process.StandardOutput.ReadToEnd();
                    stderr = stderrTask.Result;

                    // Called after the streams are drained, so the exit code is final when read.
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }

                LogDiag($"RunCommand: process exited. exitCode={exitCode}, stdoutLen={stdout?.Length ?? 0}, stderrLen={stderr?.Length ?? 0}");
                if (!string.IsNullOrWhiteSpace(stderr))
                {
                    // Logs at most 1000 characters; Math.Min keeps Substring in range for shorter
                    // output.
                    LogDiag($"RunCommand: stderr (first 1000 chars): {stderr.Substring(0, Math.Min(1000, stderr.Length))}");
                }
                // 4. Update records
                activityLog.EndTime = DateTime.Now;
                // Updates the row inserted in ValidatePin, matched by the same LogId, now with
                // EndTime set.
                _userActivityRepository.UpdateUserActivity(activityLog);
                _pracStartDate = activityLog.StartTime;
                _pracEndDate = activityLog.EndTime;

                var analyticsFolder = Path.Combine(execDir ?? string.Empty, $"{buildName.Replace(".exe", "")}_data", "StreamingAssets");
                // Builds the same path as the pre-run check; the single-argument Path.Combine
                // returns its input unchanged.
                var analyticsPath2 = Path.Combine(Path.Combine(analyticsFolder), "analytics.json");
                LogDiag($"RunCommand: post-run analyticsPath='{analyticsPath2}', folderExists={Directory.Exists(analyticsFolder)}, fileExists={File.Exists(analyticsPath2)}");

                // Listing the folder shows which file names the module actually wrote when
                // analytics.json is absent.
                if (Directory.Exists(analyticsFolder))
                {
                    try
                    {
                        // List the StreamingAssets folder contents
                        var contents = Directory.GetFiles(analyticsFolder)
                                      .Select(f => Path.GetFileName(f))
                                      .ToArray();
                        LogDiag($"RunCommand: StreamingAssets contents=[{string.Join(",", contents)}]");
                    }
                    catch (Exception ex)
                    {
                        LogDiag("RunCommand: could not list StreamingAssets folder", ex);
                    }
                }
                else
                {
                    // Probe the exe directory to help diagnose where the module wrote its output.
                    if (!string.IsNullOrEmpty(execDir) && Directory.Exists(execDir))
                    {
                        try
                        {
                            // Get a list of subdirectories
                            var filteredSubdirs = Directory.GetDirectories(execDir)
                                                           .Select(Path.GetFileName)
                                                           .ToArray();
                            // Subfolder names of the executable folder reveal the real "_data"
                            // folder name if it differs from the one derived from the build name.
                            LogDiag($"RunCommand: StreamingAssets folder missing. Subdirs of exeDir=[{string.Join(",", filteredSubdirs)}]");
                        }
                        catch (Exception ex)
                        {
                            LogDiag("RunCommand: could not list exeDir", ex);
                        }
                    }
                }

                // Called even when the file is missing; the method logs that and returns.
                InsertSessionDataFromJson(analyticsPath2);

                // Reached only after a clean run and import, so the popup closes only on this
                // path.
                RequestClose?.Invoke(this, EventArgs.Empty);
                LogDiag("RunCommand: EXIT (success path)");
            }
            catch (Exception ex)
            {
                // Logs the failure without rethrowing, so ValidatePin returns normally and
                // RequestClose is never raised.
                LogDiag($"RunCommand: unhandled exception for exe='{filePath}', modulename='{buildName}'", ex);
            }

        }
    }
}
