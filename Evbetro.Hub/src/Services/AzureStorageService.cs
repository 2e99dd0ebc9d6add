/*
 * Downloads module and practical files from one Azure Blob Storage container into the local
 * downloads folder and reports progress to the bound UI objects. Each download method claims a
 * per-download key in _activeDownloads and writes a JSON record of the download. It then starts
 * StartProgressMonitoring to poll the growing .tmp file and streams the blob into that file
 * through DownloadBlobWithProgressAsync. On success it stops the monitor, rechecks the file size,
 * moves the .tmp to its final name and switches the UI to its install state; CleanupDownloadFiles
 * then releases the key and deletes the record.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Markup.Xaml;
using Avalonia.Controls.ApplicationLifetimes;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Evbetro.HubSynchronization;
using Evbetro.Hub.Repository;
using Evbetro.Hub.Utility;
using Evbetro.HubSynchronization.LiteDbModel;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;

namespace Evbetro.Hub.Services
{
    /// <summary>
    /// All state lives in three concurrent dictionaries keyed by the same format, lower-case type,
    /// entity ID and file name joined by underscores, so the download methods, monitor callbacks
    /// and query methods can use them at the same time.
    /// </summary>
    public class AzureStorageService
    {
        /// <summary>
        /// Read once at construction from AppState; a later change to the configuration does not
        /// reach an existing instance.
        /// </summary>
        private readonly string _connectionString;
        private readonly string _containerName;
        /// <summary>
        /// Destination of both the .tmp file and the final file.
        /// </summary>
        private readonly string _downloadsPath;
        /// <summary>
        /// Holds one JSON DownloadInfo record per running download, named after its download key.
        /// </summary>
        private readonly string _progressPath;
        /// <summary>
        /// Used both as the FileStream's internal buffer size and as the length of the read buffer
        /// in DownloadBlobWithProgressAsync.
        /// </summary>
        private const int BufferSize = 81920; 

        /// <summary>
        /// A key present here means a download for it is running; the value also cancels its
        /// progress monitor. Entries are added only by TryAdd in the download methods and removed
        /// only in CleanupDownloadFiles.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _activeDownloads = new();
        /// <summary>
        /// Keeps each running monitor task reachable under its key until CleanupDownloadFiles drops
        /// it.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task> _progressMonitorTasks = new();
        /// <summary>
        /// Last percentage a monitor reported, read by GetCurrentProgress and GetModuleProgress;
        /// only non-negative values are stored.
        /// </summary>
        private readonly ConcurrentDictionary<string, double> _currentProgress = new();

        /// <summary>
        /// Reads its settings from AppState, so that state must be loaded before the service is
        /// built.
        /// </summary>
        public AzureStorageService()
        {
            _connectionString = AppState.ConfigurationSettings.StorageConnectionString;
            _containerName = AppState.ConfigurationSettings.BlobContainerName;
            
            _downloadsPath = AppState.DownloadsPath;
            _progressPath = Path.Combine(AppState.DataDirectory,"Downloads");
            
            
            // CreateDirectory does nothing if the folder exists, so it is safe to call on every
            // construction. Downloads is created too: a machine may not have one yet.
            Directory.CreateDirectory(_progressPath);
            Directory.CreateDirectory(_downloadsPath);
        }

        /// <summary>
        /// Returns true only when the whole blob was written and moved to its final name. It
        /// returns false when a download for the same key is running, the blob is missing, the
        /// transfer or size check fails, or any exception is thrown. progressCallback receives
        /// percentages on the UI thread, then -1 on success.
        /// </summary>
        public async Task<bool> DownloadModuleBlobAsync(Module module, string fileName,
            Action<double>? progressCallback = null)
        {
            // Example: ModuleID "12" and fileName "setup.zip" give "module_12_setup.zip";
            // IsDownloadInProgress and GetCurrentProgress rebuild the same key from type "Module".
            var downloadKey = $"module_{module.ModuleID}_{fileName}";

            try
            {
                // The check and the later insert are not atomic, so two calls arriving together
                // can both pass this check; only the one whose TryAdd succeeds goes on.
                if (_activeDownloads.ContainsKey(downloadKey))
                {
                    return false;
                }

                // The blob name is the local file name. Building the client makes no request;
                // ExistsAsync is the first call to the service.
                var blobClient = new BlobClient(_connectionString, _containerName, fileName);
                
                
                // Checked before the key is claimed, so a missing blob leaves nothing to clean up.
                if (!await blobClient.ExistsAsync())
                {
                    ShowErrorMessage($"Module file not found");
                    return false;
                }

                var cts = new CancellationTokenSource();
                if (!_activeDownloads.TryAdd(downloadKey, cts))
                {
                    // The losing call never used its token source, so it only disposes it and
                    // leaves the winner's entry in place.
                    cts.Dispose();
                    return false;
                }

                var tempFilePath = Path.Combine(_downloadsPath, $"{fileName}.tmp");
                var finalFilePath = Path.Combine(_downloadsPath, fileName);
                var progressFilePath = Path.Combine(_progressPath, $"{downloadKey}.json");

                // FileMode.CreateNew below throws if the .tmp already exists, so a leftover from
                // an earlier run is deleted first.
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }

                // ContentLength is the expected byte count; both the streaming loop and the later
                // FileInfo check compare against it.
                var properties = await blobClient.GetPropertiesAsync();
                var totalFileSize = properties.Value.ContentLength;

                var downloadInfo = new DownloadInfo
                {
                    FileName = fileName,
                    TotalSize = totalFileSize,
                    StartTime = DateTime.UtcNow,
                    Type = "Module",
                    EntityId = module.ModuleID,
                    EntityTitle = module.Title
                };

                // SaveDownloadInfoAsync swallows its own write errors, so the download goes on
                // even without a record.
                await SaveDownloadInfoAsync(progressFilePath, downloadInfo);

                // The monitor gets cts.Token, so cancelling cts after the transfer, or in
                // CleanupDownloadFiles, ends its polling loop. Its callback first stores the value
                // in _currentProgress and then queues the UI update.
                var progressMonitorTask = StartProgressMonitoring(downloadKey, tempFilePath, totalFileSize, progress =>
                {
                    try
                    {
                        if (progress >= 0)
                        {
                            _currentProgress.AddOrUpdate(downloadKey, progress, (_, _) => progress);
                        }

                        // Post returns at once and runs the lambda later on the UI thread at
                        // Background priority, so the monitor loop does not wait for UI work.
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        {
                            // Monitor values are capped at 99.9, so every value it sends passes
                            // this test; the Install state is set only by the post after a
                            // successful move.
                            if (progress >= 0 && progress < 100)
                            {
                                module.Progress = progress;
                                module.ButtonText = $"Downloading... {progress:F0}%";
                                module.IsButtonEnabled = false;
                                module.IsProgressVisible = true;
                                module.IsDownloadVisible = true;
                                module.IsInstallVisible = false;
                                module.IsUpdateVisible = false;
                                module.IsUninstallVisible = false;
                            }

                            progressCallback?.Invoke(progress);
                            // Listeners receive the module's own ID, so other views of the same
                            // module can follow this download.
                            ModuleProgressSynchronizer.NotifyProgress(module.ModuleID, progress);
                        }, Avalonia.Threading.DispatcherPriority.Background);
                    }
                    catch (Exception ex)
                    {
                    }
                }, cts.Token);

                _progressMonitorTasks[downloadKey] = progressMonitorTask;

                // The transfer runs on the thread pool. The using scope closes the FileStream when
                // the lambda ends, so the file is complete on disk before the length check and the
                // move. If cts is cancelled before the task starts, Task.Run throws and the outer
                // catch returns false.
                var downloadSuccess = await Task.Run(async () =>
                {
                    using var fileStream = new FileStream(tempFilePath, FileMode.CreateNew, FileAccess.Write,
                        FileShare.Read, BufferSize, useAsync: true);
                    return await DownloadBlobWithProgressAsync(blobClient, fileStream, totalFileSize, cts.Token);
                }, cts.Token);

                // Cleanup cancels the monitor and deletes the record, but it does not touch data
                // files, so the .tmp is removed separately here.
                if (!downloadSuccess)
                {
                    CleanupDownloadFiles(downloadKey, progressFilePath);
                    if (File.Exists(tempFilePath))
                    {
                        File.Delete(tempFilePath);
                    }
                    return false;
                }

                // The transfer is done, so the monitor is stopped here rather than left polling
                // until CleanupDownloadFiles runs.
                cts.Cancel();

                try
                {
                    // Gives the monitor up to five seconds to leave its Task.Delay; a timeout is
                    // ignored and the method continues. The monitor catches its own cancellation,
                    // so the wait normally ends without an exception.
                    await progressMonitorTask.WaitAsync(TimeSpan.FromSeconds(5));
                }
                catch (TimeoutException)
                {
                }

                // A second size check on the closed file. For example, if totalFileSize is 1048576
                // but 1048000 bytes are on disk, the method returns false, and the .tmp stays
                // until the next call deletes it.
                var tempFileInfo = new FileInfo(tempFilePath);
                if (tempFileInfo.Length != totalFileSize)
                {
                    CleanupDownloadFiles(downloadKey, progressFilePath);
                    return false;
                }

                // The complete temp file replaces an earlier copy in one overwriting move, so a
                // failed download keeps the installer downloaded before.
                File.Move(tempFilePath, finalFilePath, true);


                // -1 tells both the callback and synchronizer listeners that the download has
                // finished; the monitor never sends a negative value.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    module.Progress = 0;
                    module.IsProgressVisible = false;
                    module.ButtonText = "Install";
                    module.IsButtonEnabled = true;
                    module.IsDownloadVisible = false;
                    module.IsInstallVisible = true;
                    module.IsUpdateVisible = false;
                    module.IsUninstallVisible = false;


                    progressCallback?.Invoke(-1);


                    ModuleProgressSynchronizer.NotifyProgress(module.ModuleID, -1);
                });

                // The key is released only after the final file exists, so IsDownloadInProgress
                // stays true until this point.
                CleanupDownloadFiles(downloadKey, progressFilePath);
                // With the entry gone, GetModuleProgress returns -1 for the module once no other
                // download of it is stored.
                _currentProgress.TryRemove(downloadKey, out _);
                return true;
            }
            catch (Exception ex)
            {
                // progressFilePath is declared inside the try, so null is passed and only the key,
                // token source and task entry are released.
                CleanupDownloadFiles(downloadKey, null);
                return false;
            }
        }

        /// <summary>
        /// Follows the same flow as DownloadModuleBlobAsync for a practical, with three
        /// differences. An existing final file is deleted before the transfer, the final move does
        /// not overwrite, and progress reaches synchronizer listeners under the ID of the
        /// practical's parent module.
        /// </summary>
        public async Task<bool> DownloadPracticalBlobAsync(Practical practical, string fileName,
            Action<double>? progressCallback = null)
        {
            // Example: PracticalID "5" and "lab.zip" give "practical_5_lab.zip".
            var downloadKey = $"practical_{practical.PracticalID}_{fileName}";

            try
            {
                if (_activeDownloads.ContainsKey(downloadKey))
                {
                    return false;
                }

                var blobClient = new BlobClient(_connectionString, _containerName, fileName);
                
                
                if (!await blobClient.ExistsAsync())
                {
                    ShowErrorMessage($"Practical file not found");
                    return false;
                }

                var cts = new CancellationTokenSource();
                if (!_activeDownloads.TryAdd(downloadKey, cts))
                {
                    cts.Dispose();
                    return false;
                }

                var tempFilePath = Path.Combine(_downloadsPath, $"{fileName}.tmp");
                var finalFilePath = Path.Combine(_downloadsPath, fileName);
                var progressFilePath = Path.Combine(_progressPath, $"{downloadKey}.json");

                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }
                
                // Deleting the earlier copy first lets the non-overwriting File.Move below
                // succeed; it also means no copy remains if this download then fails.
                if (File.Exists(finalFilePath))
                {
                    File.Delete(finalFilePath);
                }

                var properties = await blobClient.GetPropertiesAsync();
                var totalFileSize = properties.Value.ContentLength;

                var downloadInfo = new DownloadInfo
                {
                    FileName = fileName,
                    TotalSize = totalFileSize,
                    StartTime = DateTime.UtcNow,
                    Type = "Practical",
                    EntityId = practical.PracticalID,
                    EntityTitle = practical.Title
                };

                await SaveDownloadInfoAsync(progressFilePath, downloadInfo);

                // The parent module is found through the repositories registered in
                // App.ServiceProvider: the stored practical supplies its Module value, which is
                // then looked up as a module ID.
                var practicalRepo = App.ServiceProvider.GetRequiredService<PracticalRepository>();
                var modulePractical = practicalRepo.GetPracticalById(practical.PracticalID);
                var moduleRepo = App.ServiceProvider.GetRequiredService<ModuleRepository>();
                var module = moduleRepo.GetModuleByID(modulePractical.Module);
                
                // When no module is found, the ID is empty and synchronizer notifications are
                // skipped; the practical and the callback are still updated.
                string moduleId = module?.ModuleID ?? "";

                var progressMonitorTask = StartProgressMonitoring(downloadKey, tempFilePath, totalFileSize, progress =>
                {
                    try
                    {
                        if (progress >= 0)
                        {
                            
                            _currentProgress.AddOrUpdate(downloadKey, progress, (_, _) => progress);
                        }

                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        {
                            // As in the module path, monitor values never reach 100, so only the
                            // post-success block sets the Install state.
                            if (progress >= 0 && progress < 100)
                            {
                                practical.Progress = progress;
                                practical.ButtonText = $"Downloading... {progress:F0}%";
                                practical.IsButtonEnabled = false;
                                practical.IsDownloadVisible = true;
                                practical.IsInstallVisible = false;
                                practical.IsUpdateVisible = false;
                                practical.IsUninstallVisible = false;
                                practical.IsLaunchVisible = false;   
                            }

                            progressCallback?.Invoke(progress);
                            
                            
                            
                            if (!string.IsNullOrEmpty(moduleId))
                            {
                                ModuleProgressSynchronizer.NotifyProgress(moduleId, progress);
                            }
                            
                            
                        }, Avalonia.Threading.DispatcherPriority.Background); 
                    }
                    catch (Exception ex)
                    {
                    }
                }, cts.Token);

                _progressMonitorTasks[downloadKey] = progressMonitorTask;

                // As in the module path, the stream closes when the lambda ends, before the length
                // check and the move.
                var downloadSuccess = await Task.Run(async () =>
                {
                    using var fileStream = new FileStream(tempFilePath, FileMode.CreateNew, FileAccess.Write,
                        FileShare.Read, BufferSize, useAsync: true);
                    return await DownloadBlobWithProgressAsync(blobClient, fileStream, totalFileSize, cts.Token);
                }, cts.Token);

                if (!downloadSuccess)
                {
                    CleanupDownloadFiles(downloadKey, progressFilePath);
                    if (File.Exists(tempFilePath))
                    {
                        File.Delete(tempFilePath);
                    }
                    return false;
                }

                // Stops the monitor once the transfer has finished; the timed wait below lets it
                // exit.
                cts.Cancel();

                try
                {
                    await progressMonitorTask.WaitAsync(TimeSpan.FromSeconds(5));
                }
                catch (TimeoutException)
                {
                }

                var tempFileInfo = new FileInfo(tempFilePath);
                if (tempFileInfo.Length != totalFileSize)
                {
                    CleanupDownloadFiles(downloadKey, progressFilePath);
                    return false;
                }

                // There is no overwrite flag because the final file was deleted before the
                // transfer. If that name exists again, the move throws and the outer catch returns
                // false.
                File.Move(tempFilePath, finalFilePath);
                

                // -1 marks completion for the callback and, when the parent module is known, for
                // synchronizer listeners.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    practical.Progress = 0;
                    practical.ButtonText = "Install";
                    practical.IsButtonEnabled = true;
                    practical.IsDownloadVisible = false;
                    practical.IsInstallVisible = true;
                    practical.IsUpdateVisible = false;
                    practical.IsUninstallVisible = false;
                    practical.IsLaunchVisible = false;   
                    progressCallback?.Invoke(-1);
                    
                    
                    
                    if (!string.IsNullOrEmpty(moduleId))
                    {
                        ModuleProgressSynchronizer.NotifyProgress(moduleId, -1);
                    }
                    
                    
                });

                CleanupDownloadFiles(downloadKey, progressFilePath);
                _currentProgress.TryRemove(downloadKey, out _);
                return true;
            }
            catch (Exception ex)
            {
                // As in the module path, only the in-memory entries are released here.
                CleanupDownloadFiles(downloadKey, null);
                return false;
            }
        }

        /// <summary>
        /// Streams the blob into fileStream in chunks of up to BufferSize bytes. It returns true
        /// only when the bytes read equal totalFileSize; a short or long stream, cancellation or
        /// any exception gives false. It reports no progress itself, because the monitor measures
        /// the growing file instead.
        /// </summary>
        private async Task<bool> DownloadBlobWithProgressAsync(BlobClient blobClient, FileStream fileStream,
            long totalFileSize, CancellationToken cancellationToken)
        {
            long totalBytesRead = 0;
            var stopwatch = Stopwatch.StartNew();

            try
            {
                var download = await blobClient.DownloadAsync(cancellationToken);
                using var blobStream = download.Value.Content;

                var buffer = new byte[BufferSize];
                int bytesRead;

                // ReadAsync returns 0 at the end of the stream, which ends the loop. Any read can
                // return fewer bytes than the buffer holds, so only bytesRead bytes are written.
                while ((bytesRead =
                    await blobStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                    totalBytesRead += bytesRead;

                    // Cancellation seen after a chunk is written returns false; cancellation
                    // during one of the awaits throws and is caught below.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }
                }

                await fileStream.FlushAsync(cancellationToken);

                // Example: with totalFileSize 200000, chunks of 81920, 81920 and 36160 bytes sum
                // to 200000, so the result is true.
                if (totalBytesRead == totalFileSize)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
            finally
            {
                stopwatch.Stop();
            }
        }

        /// <summary>
        /// Polls the .tmp file every 500 ms, turns its length into a percentage and passes it to
        /// progressCallback until the token is cancelled. The percentage is capped at 99.9, so a
        /// full-size file still reads as unfinished; the download methods signal completion. The
        /// monitor also returns by itself once its reading has stayed within 0.1 points for five
        /// polls, is above 95 and the file has reached totalFileSize. Every exception is caught, so
        /// the task never faults.
        /// </summary>
        private async Task StartProgressMonitoring(string downloadKey, string tempFilePath, long totalFileSize,
            Action<double> progressCallback, CancellationToken cancellationToken)
        {
            // Starting at -1 means the first reading always differs by at least 0.1, so the first
            // poll sets lastProgress instead of counting as stuck.
            double lastProgress = -1;
            int stuckCount = 0;

            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        if (File.Exists(tempFilePath))
                        {
                            var fileInfo = new FileInfo(tempFilePath);
                            var currentFileSize = fileInfo.Length;

                            // Example: 52428800 of 104857600 bytes gives 50.0; a total of 0 gives
                            // 0.0 instead of dividing by zero.
                            double progress = totalFileSize > 0
                                ? (double)currentFileSize / totalFileSize * 100.0
                                : 0.0;
                            progress = Math.Min(progress, 99.9);

                            // Readings are compared with lastProgress, not with the previous poll.
                            // For example, after 97.20 a reading of 97.25 raises stuckCount and
                            // keeps lastProgress at 97.20, while 97.40 resets the count.
                            if (Math.Abs(progress - lastProgress) < 0.1)
                            {
                                stuckCount++;
                                if (stuckCount >= 5 && progress > 95 && currentFileSize >= totalFileSize)
                                {
                                    return;
                                }
                            }
                            else
                            {
                                stuckCount = 0;
                                lastProgress = progress;
                            }

                            
                            
                            // Sent on every poll, changed or not, so the UI gets the same
                            // percentage again while the file is not growing.
                            progressCallback?.Invoke(progress);
                        }

                        // Cancelling the token interrupts this delay; the catch just below then
                        // ends the loop at once.
                        await Task.Delay(500, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        // After any other error the loop waits one second before polling again;
                        // the outer handler catches cancellation during this delay.
                        await Task.Delay(1000, cancellationToken);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Rebuilds the download key. type is lower-cased, so "Module" or "Practical" match the
        /// keys the download methods build; entityId and fileName must match exactly.
        /// </summary>
        public bool IsDownloadInProgress(string entityId, string type, string fileName)
        {
            var downloadKey = $"{type.ToLower()}_{entityId}_{fileName}";
            return _activeDownloads.ContainsKey(downloadKey);
        }

        /// <summary>
        /// Returns 0.0 both when nothing is stored and when a download reports zero percent.
        /// </summary>
        public double GetCurrentProgress(string entityId, string type, string fileName)
        {
            var downloadKey = $"{type.ToLower()}_{entityId}_{fileName}";
            return _currentProgress.TryGetValue(downloadKey, out var progress) ? progress : 0.0;
        }
        
        /// <summary>
        /// Looks up a module's progress by exact key first, then by any stored key for that module.
        /// It returns -1 when nothing is stored, unlike GetCurrentProgress.
        /// </summary>
        public double GetModuleProgress(string moduleId, string? fileName = null)
        {
            // Without fileName the exact key lacks the trailing file part that
            // DownloadModuleBlobAsync adds, so that lookup relies on the prefix search below.
            string? downloadKey = fileName != null ? $"module_{moduleId}_{fileName}" : $"module_{moduleId}";
            
            if (_currentProgress.TryGetValue(downloadKey, out var progress))
            {
                return progress;
            }
            
            // The trailing underscore keeps ID "1" from matching "module_12_...". With several
            // downloads of the module, the first key the enumeration yields wins; TryGetValue runs
            // again because that entry may be removed meanwhile.
            var anyDownload = _currentProgress.Keys.FirstOrDefault(k => k.StartsWith($"module_{moduleId}_"));
            if (anyDownload != null && _currentProgress.TryGetValue(anyDownload, out var anyProgress))
            {
                return anyProgress;
            }
            
            return -1;
        }

        private void ShowErrorMessage(string message)
        {
        }

        /// <summary>
        /// Serializes downloadInfo and replaces any record of the same name; errors are swallowed.
        /// </summary>
        private async Task SaveDownloadInfoAsync(string progressFilePath, DownloadInfo downloadInfo)
        {
            try
            {
                var json = JsonSerializer.Serialize(downloadInfo);
                await File.WriteAllTextAsync(progressFilePath, json);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Releases everything registered under downloadKey and, when a path is given, deletes its
        /// JSON record; it never touches the .tmp or final files. A second call for the same key
        /// finds nothing left to remove.
        /// </summary>
        private void CleanupDownloadFiles(string downloadKey, string? progressFilePath)
        {
            try
            {
                // Cancelled before disposal, so a progress monitor still waiting on it stops.
                _activeDownloads.TryRemove(downloadKey, out var cts);
                cts?.Cancel();
                cts?.Dispose();

                // Only the dictionary entry is dropped here; the cancellation above is what ends
                // the task.
                _progressMonitorTasks.TryRemove(downloadKey, out _);

                if (!string.IsNullOrEmpty(progressFilePath) && File.Exists(progressFilePath))
                {
                    File.Delete(progressFilePath);
                }
            }
            catch (Exception ex)
            {
            }
        }

        public void DiagnoseDownloadState(string downloadKey, string fileName)
        {
            try
            {
                var tempFilePath = Path.Combine(_downloadsPath, $"{fileName}.tmp");
                var finalFilePath = Path.Combine(_downloadsPath, fileName);
                var progressFilePath = Path.Combine(_progressPath, $"{downloadKey}.json");

                if (File.Exists(tempFilePath))
                {
                    var fileInfo = new FileInfo(tempFilePath);
                }

                if (File.Exists(finalFilePath))
                {
                    var fileInfo = new FileInfo(finalFilePath);
                }


                if (_currentProgress.TryGetValue(downloadKey, out var progress))
                {
                }
            }
            catch (Exception ex)
            {
            }
        }
        
        
        /// <summary>
        /// A static relay for module progress: any code can subscribe to ProgressChanged, and the
        /// download methods publish percentages and then -1 on completion. Because the event is
        /// static, each subscriber stays referenced until it unsubscribes.
        /// </summary>
        public static class ModuleProgressSynchronizer
        {
            public static event EventHandler<ModuleProgressEventArgs>? ProgressChanged;
    
            /// <summary>
            /// Raises the event with a null sender on the calling thread; the download methods call
            /// it from UI-thread posts. An exception from a handler ends the invocation there and
            /// is swallowed.
            /// </summary>
            public static void NotifyProgress(string moduleId, double progress)
            {
                try
                {
                    ProgressChanged?.Invoke(null, new ModuleProgressEventArgs 
                    { 
                        ModuleId = moduleId, 
                        Progress = progress 
                    });
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Progress is a percentage from 0 to 99.9 during a download, or -1 once it has finished.
        /// </summary>
        public class ModuleProgressEventArgs : EventArgs
        {
            public string ModuleId { get; set; }
            public double Progress { get; set; }
        }

        /// <summary>
        /// Written as the JSON record in the progress folder; TotalSize is the blob's ContentLength
        /// and StartTime is in UTC.
        /// </summary>
        public class DownloadInfo
        {
            public string FileName { get; set; }
            public long TotalSize { get; set; }
            public DateTime StartTime { get; set; }
            public string Type { get; set; }
            public string EntityId { get; set; }
            public string EntityTitle { get; set; }
        }
    }
}
