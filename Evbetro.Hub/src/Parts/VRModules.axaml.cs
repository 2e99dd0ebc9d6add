/*
 * Drives a list of VR modules through download, install, update and uninstall, working out each
 * card's button text and visibility flags from files on disk and a status string from the
 * repository. The constructor sets up the view model and subscribes to a static progress event.
 * The Loaded handler starts a polling loop that refreshes download progress while any card looks
 * busy. Each tap handler checks that the card still shows the matching action, does the file or
 * process work, writes an activity log entry and a module-management record, then calls
 * RefreshModuleState, which recomputes flags on the UI thread and rebinds the list. Installers run
 * as silent processes into a per-module folder, and Explorer windows left open on the downloads or
 * installation folder are closed afterwards.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Evbetro.Hub.ViewModels;
using Evbetro.Hub.Services;
using Evbetro.Hub.Utility;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using ClosedXML.Excel;
using System.Threading.Tasks;
using System;
using System.Linq;
using System.Collections.ObjectModel;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.Hub.Repository;
using Avalonia;
using AsyncImageLoader;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using Module = Evbetro.HubSynchronization.LiteDbModel.Module;

namespace Evbetro.Hub.Parts
{
    public partial class VRModules : UserControl
    {
        /// <summary>
        /// Nullable because it is resolved inside the constructor's try; if InitializeComponent
        /// throws first it stays null, which is why the constructor's catch uses the
        /// null-conditional call.
        /// </summary>
        private LoggingService? _loggingService;
        /// <summary>
        /// Root under which each module gets its own subfolder named by its ModuleID. It is read
        /// once at construction, so later configuration changes are not seen by this control.
        /// </summary>
        private readonly string _installationPath;
        /// <summary>
        /// Reassigned to ModuleID plus ".exe" by Download_Tapped and Update_Tapped just before each
        /// download, and passed straight to the download call.
        /// </summary>
        private string _blobName = "";
        /// <summary>
        /// Folder holding installer files named &lt;ModuleID&gt;.exe. The state logic treats a file
        /// here with no install folder as "downloaded, not yet installed".
        /// </summary>
        private string _downloadsPath;
        private readonly HubModuleManagementRepository _hubModuleManagementRepository;

        public VRModules()
        {
            // Resolved outside the try, so a missing registration throws out of the constructor
            // instead of being logged like the steps below.
            _hubModuleManagementRepository = App.ServiceProvider.GetRequiredService<HubModuleManagementRepository>();
            _installationPath = AppState.ConfigurationSettings.ModuleInstallationPath;
            _downloadsPath = AppState.DownloadsPath;
            try
            {
                InitializeComponent();
                _loggingService = App.ServiceProvider.GetRequiredService<LoggingService>();
                _loggingService.LogInformation(MethodBase.GetCurrentMethod().DeclaringType.FullName);
                // Each control instance creates its own view model. The handlers below re-read
                // DataContext and check its type each time rather than caching it.
                this.DataContext = new VRModulesModel();
                
                // Subscribe to progress updates
                AzureStorageService.ModuleProgressSynchronizer.ProgressChanged += OnModuleProgress;

                // Refresh button states when control loads
                this.Loaded += VRModules_Loaded;
                // The Unloaded handler removes the handler from the static event; a static event
                // keeps a reference to every subscribed instance for as long as it stays
                // subscribed.
                this.Unloaded += VRModules_Unloaded;
            }
            catch (Exception e)
            {
                // When this runs, the control may have no DataContext, and every later handler
                // that tests for VRModulesModel then does nothing.
                _loggingService?.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, e);
            }
        }

        /// <summary>
        /// Updates the button state and visibility flags for a module based on its current state
        /// </summary>
        private void UpdateModuleButtonState(Module module)
        {
            try
            {
                // These paths match StartInstaller: the installer is <downloads>/<ModuleID>.exe
                // and the target is <installation>/<ModuleID>. For module "M1", the card counts as
                // installed once <installation>/M1 exists, whether or not M1.exe is still present.
                string blobName = module.ModuleID + ".exe";
                string downloadsPath = Path.Combine(_downloadsPath, blobName);
                string installationPath = Path.Combine(_installationPath, module.ModuleID);
                
                // Reset all visibility flags
                module.IsDownloadVisible = false;
                module.IsInstallVisible = false;
                module.IsUpdateVisible = false;
                module.IsUninstallVisible = false;
                module.IsProgressVisible = false;
                // Clearing every flag first means each branch below only has to switch on its own
                // action flag. If an exception stops the method after this point, the card is left
                // with no action shown.
                module.Progress = 0;
                
                // Check for updates
                var updateResult = _hubModuleManagementRepository?.CheckModuleUpdateStatus(module.ModuleID);
                // A null repository or a null result becomes "", which matches neither status
                // string below, so the state then comes from the filesystem alone.
                var updateStatus = updateResult ?? "";
                
                // Determine state and set visibility
                if (updateStatus == "Downloading...")
                {
                    // The repository status is checked before the disk, so a module reported as
                    // downloading keeps a disabled button even if its installer file already
                    // exists.
                    module.ButtonText = "Downloading...";
                    module.IsButtonEnabled = false;
                    module.IsProgressVisible = true;
                    module.IsDownloadVisible = true; // Show Download state while downloading
                }
                else if (!File.Exists(downloadsPath) && !Directory.Exists(installationPath))
                {
                    module.ButtonText = "Download";
                    module.IsButtonEnabled = true;
                    module.IsDownloadVisible = true;
                }
                else if (File.Exists(downloadsPath) && !Directory.Exists(installationPath))
                {
                    // Installer present but no target folder: for example, downloads/M1.exe exists
                    // and installation/M1 does not, so Install is offered.
                    module.ButtonText = "Install";
                    module.IsButtonEnabled = true;
                    module.IsInstallVisible = true;
                }
                else if (Directory.Exists(installationPath))
                {
                    // An installed module offers Update only when the status equals this exact
                    // text. Any other status, including "", gives Uninstall.
                    if (updateStatus == "Need to download (new update available)")
                    {
                        module.ButtonText = "Update";
                        module.IsButtonEnabled = true;
                        module.IsUpdateVisible = true;
                    }
                    else
                    {
                        module.ButtonText = "Uninstall";
                        module.IsButtonEnabled = true;
                        module.IsUninstallVisible = true;
                    }
                }
                else
                {
                    // File was deleted externally - reset to Download
                    module.ButtonText = "Download";
                    module.IsButtonEnabled = true;
                    module.IsDownloadVisible = true;
                }
            }
            catch (Exception)
            {
                // Handle error silently - state will be corrected on next refresh cycle
            }
        }

        /// <summary>
        /// Refreshes the module state and forces UI update
        /// </summary>
        private void RefreshModuleState(Module module)
        {
            // The task returned by InvokeAsync is not awaited, so callers carry on at once.
            // Exceptions thrown inside the lambda do not reach this catch, which only covers the
            // scheduling call.
            try
            {
                // Ensure all operations run on UI thread
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    // Update the specific module
                    UpdateModuleButtonState(module);
                    
                    // The passed instance is updated first. The lookups below also update other
                    // instances in either collection that share its ModuleID.
                    if (this.DataContext is VRModulesModel viewModel)
                    {
                        // Update in collections by finding the matching module
                        if (viewModel.ModulesData != null)
                        {
                            // Only the first match in each collection is updated. The reference
                            // check skips the instance that was already updated above.
                            var moduleInCollection = viewModel.ModulesData.FirstOrDefault(m => m.ModuleID == module.ModuleID);
                            if (moduleInCollection != null && moduleInCollection != module)
                            {
                                UpdateModuleButtonState(moduleInCollection);
                            }
                        }
                        
                        if (viewModel.PagedData != null)
                        {
                            var moduleInPaged = viewModel.PagedData.FirstOrDefault(m => m.ModuleID == module.ModuleID);
                            if (moduleInPaged != null && moduleInPaged != module)
                            {
                                UpdateModuleButtonState(moduleInPaged);
                            }
                        }
                        
                        // Force UI update by recreating the paged collection
                        await Task.Delay(50);
                        // A new collection with the same items gives the PagedData binding a new
                        // instance to react to. Awaiting the 50 ms delays on the UI thread lets
                        // the dispatcher handle the earlier changes between steps.
                        var currentPaged = viewModel.PagedData;
                        viewModel.PagedData = new ObservableCollection<Module>(currentPaged);
                        
                        // Additional refresh of ItemsControl
                        await Task.Delay(50);
                        try
                        {
                            // "ItemsList" must match the control's name in the markup. If no
                            // control is found, the rebind step is skipped.
                            var itemsControl = this.FindControl<ItemsControl>("ItemsList");
                            if (itemsControl != null)
                            {
                                // Force complete re-render
                                var currentItemsSource = itemsControl.ItemsSource;
                                // Setting ItemsSource to null and back makes the ItemsControl
                                // rebuild its item containers from the same source.
                                itemsControl.ItemsSource = null;
                                await Task.Delay(10);
                                itemsControl.ItemsSource = currentItemsSource;
                            }
                        }
                        catch (Exception)
                        {
                            // Ignore errors during refresh
                        }
                    }
                });
            }
            catch (Exception)
            {
                // Ignore errors during refresh
            }
        }

        /// <summary>
        /// Handles module progress updates from the background service
        /// </summary>
        private void OnModuleProgress(object? sender, AzureStorageService.ModuleProgressEventArgs e)
        {
            try
            {
                // Post moves the work to the UI thread whatever thread raised the event, and
                // returns at once. The surrounding try only guards the posting itself.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (this.DataContext is VRModulesModel viewModel && viewModel.ModulesData != null)
                    {
                        // Both collections are searched by ModuleID. If they hold the same object,
                        // it simply receives the same progress value twice.
                        var module = viewModel.ModulesData.FirstOrDefault(m => m.ModuleID == e.ModuleId);
                        if (module != null)
                        {
                            UpdateModuleState(module, e.Progress);
                        }
                        
                        // Also check paged data
                        if (viewModel.PagedData != null)
                        {
                            var pagedModule = viewModel.PagedData.FirstOrDefault(m => m.ModuleID == e.ModuleId);
                            if (pagedModule != null)
                            {
                                UpdateModuleState(pagedModule, e.Progress);
                            }
                        }
                    }
                });
            }
            catch (Exception)
            {
                // Ignore errors during progress updates
            }
        }

        /// <summary>
        /// Updates the visual state of a module based on download progress
        /// </summary>
        private void UpdateModuleState(Module module, double progress)
        {
            try
            {
                // The progress value is read as a code. Values from 0 up to just below 100 mean
                // downloading, exactly 100 means finished, and -1 means failed. Any other value,
                // such as 150 or -2, changes nothing.
                if (progress >= 0 && progress < 100)
                {
                    module.Progress = progress;
                    module.ButtonText = "Downloading...";
                    module.IsButtonEnabled = false;
                    module.IsProgressVisible = true;
                    // Show Download state while downloading
                    module.IsDownloadVisible = true;
                    module.IsInstallVisible = false;
                    module.IsUpdateVisible = false;
                    module.IsUninstallVisible = false;
                }
                else if (progress == 100)
                {
                    // At 100 the bar stays visible and the final state is left to
                    // UpdateModuleButtonState, which decides from the disk and the repository
                    // status.
                    module.Progress = 100;
                    module.IsProgressVisible = true;
                    
                    // Show Install state after download completes (but don't auto-install)
                    // The user can click Install or the module will be in state where it can be installed
                    Task.Run(async () =>
                    {
                        // The wait runs on a thread-pool thread so the UI thread is not held.
                        // After 300 ms the disk-based check is posted back to the UI thread, where
                        // module properties are changed.
                        await Task.Delay(300);
                        // Trigger state refresh on UI thread - this will show Install button
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        {
                            // With the installer file now present and no target folder, this check
                            // normally gives the Install state.
                            UpdateModuleButtonState(module);
                        }, DispatcherPriority.Normal);
                    });
                }
                else if (progress == -1)
                {
                    // Download failed - reset to show Install button
                    module.Progress = 0;
                    // Failure puts the card in a fixed Install state. A later RefreshModuleState
                    // call recomputes the state from the disk.
                    module.IsProgressVisible = false;
                    module.ButtonText = "Install"; // Reset to Install state after failure
                    module.IsButtonEnabled = true;
                    module.IsDownloadVisible = false;
                    module.IsInstallVisible = true;
                    module.IsUpdateVisible = false;
                    module.IsUninstallVisible = false;
                }
            }
            catch (Exception)
            {
                // Ignore errors during state update
            }
        }

        /// <summary>
        /// An async void handler, so its own try is the only place exceptions from after the first
        /// await are handled.
        /// </summary>
        private async void VRModules_Loaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            try
            {
                // Small delay to ensure everything is ready
                await Task.Delay(1000);
                
                if (this.DataContext is VRModulesModel viewModel)
                {
                    // One refresh always runs after the one-second delay, whether or not anything
                    // is downloading.
                    viewModel.RefreshDownloadProgress();
                    
                    // Only refresh if there are actually downloads in progress
                    // Check once, and only continue refreshing if downloads are active
                    _ = Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        // Counts consecutive 2-second passes with no busy card, and any busy card
                        // resets it. For example, if a download is active for 10 passes and then
                        // ends, the loop stops after 30 more idle passes, about 60 seconds later.
                        // Each Loaded event starts its own loop.
                        int refreshCount = 0;
                        while (refreshCount < 30) // Max 30 consecutive checks without downloads
                        {
                            try
                            {
                                await Task.Delay(2000); // Check every 2 seconds
                                if (this.DataContext is VRModulesModel currentViewModel)
                                {
                                    // Only refresh if there are downloading modules
                                    if (currentViewModel.ModulesData.Any(m => 
                                        m.ButtonText == "Downloading..." || 
                                        (m.Progress > 0 && m.Progress < 100)))
                                    {
                                        // A card counts as busy if its text is "Downloading..." or
                                        // its progress is strictly between 0 and 100, so a card at
                                        // exactly 0 or 100 does not keep the loop alive.
                                        currentViewModel.RefreshDownloadProgress();
                                        refreshCount = 0; // Reset counter when we find downloads
                                    }
                                    else
                                    {
                                        refreshCount++; // Stop checking if no downloads for a while
                                    }
                                }
                                else
                                {
                                    // The loop ends early if DataContext has been replaced by
                                    // something other than VRModulesModel.
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                                // An exception counts as an idle pass, so repeated failures also
                                // end the loop after 30 passes.
                                refreshCount++;
                            }
                        }
                    });
                }
            }
            catch (Exception)
            {
                // Ignore errors during initial load
            }
        }

        private void VRModules_Unloaded(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Unsubscribe from events
                AzureStorageService.ModuleProgressSynchronizer.ProgressChanged -= OnModuleProgress;
            }
            catch (Exception)
            {
                // Ignore errors during unload
            }
        }

        /// <summary>
        /// Flow: check internet, insert a management record, download, log the result, store the
        /// next button status, close the downloads folder's Explorer windows, then refresh the card
        /// twice.
        /// </summary>
        private async void Download_Tapped(object? sender, TappedEventArgs e)
        {
            _loggingService.LogInformation(MethodBase.GetCurrentMethod().DeclaringType.FullName);
            Button? button = sender as Button;
            if (button == null)
            {
                return;
            }
            var context = button.DataContext;
            Module? module = context as Module;

            // Validate module and ensure it matches the current visible state
            if (module == null)
            {
                return;
            }

            // Re-check button state to ensure we're operating on the correct module
            if (!module.IsDownloadVisible)
            {
                // State changed, refresh and return
                RefreshModuleState(module);
                return;
            }

            try
            {
                // Check for Internet connection
                bool isInternetAvailable = await InternetChecker.IsInternetAvailableAsync();
                // Without internet, only the card is refreshed and a message shown; nothing is
                // written to the repositories.
                if (isInternetAvailable)
                {
                    //Update button status & progress.
                    _blobName = module.ModuleID +".exe";
                    // ButtonText is set before the record is built because the record copies it
                    // into ButtonStatus, so "Downloading..." is what gets inserted.
                    module.ButtonText = "Downloading...";
                    module.IsButtonEnabled = false;
                    module.Progress = 0;
                    module.IsProgressVisible = true;
                    //Download blob at path installationPath
                    AzureStorageService azureStorageService = new AzureStorageService();

                    // Inserted before the transfer begins. Both outcome paths later call
                    // UpdateModuleManagement for this ModuleID with objects that set only
                    // ButtonStatus.
                    HubModuleManagement hubModuleManagementDetail = new HubModuleManagement
                    {
                        ModuleID = module.ModuleID,
                        CreatedOn = module.CreatedOn,
                        UpdatedOn = module.UpdatedOn,
                        ExpiryDate = module.ExpiryDate,
                        InstalledOn = DateTime.UtcNow,
                        MacID = AppState.Instance.MachineMacID,
                        ClientID = AppState.Instance.CurrentUser.ClientId,
                        ButtonStatus = module.ButtonText
                    };
                    _hubModuleManagementRepository.InsertHubModuleManagementdetail(hubModuleManagementDetail);

                    // No progress callback is passed, unlike Update_Tapped, so this handler itself
                    // never moves the progress bar during the download.
                    if (await azureStorageService.DownloadModuleBlobAsync(module, _blobName, null))
                    {
                        UserActivityLog userActivityLog = new UserActivityLog
                        {
                            ModuleID = module.ModuleID,
                            UserID = AppState.Instance.CurrentUser.UserId,
                            ClientID = AppState.Instance.CurrentUser.ClientId,
                            MachineID = AppState.Instance.MachineMacID,
                            Action = "Download",
                            CreatedOn = DateTime.UtcNow
                        };
                        var userActivityRepository = App.ServiceProvider.GetService<UserActivityRepository>();
                        userActivityRepository.AddUserActivityLog(userActivityLog);

                        HubModuleManagement hubModuleManagement = new HubModuleManagement
                        {

                            ButtonStatus = "Install",
                        };
                        // Records "Install" as the expected next action. The card's visible state
                        // still comes from the disk check in RefreshModuleState.
                        _hubModuleManagementRepository.UpdateModuleManagement(module.ModuleID, hubModuleManagement);
                        
                        // Refresh state to show install button
                        RefreshModuleState(module);
                    }
                    else
                    {
                        // On failure the card is refreshed before logging and before "Download" is
                        // stored, so a later exception here still leaves the card recomputed.
                        RefreshModuleState(module);
                        UserActivityLog userActivityLog = new UserActivityLog
                        {
                            ModuleID = module.ModuleID,
                            UserID = AppState.Instance.CurrentUser.UserId,
                            ClientID = AppState.Instance.CurrentUser.ClientId,
                            MachineID = AppState.Instance.MachineMacID,
                            Action = "Download-Failed",
                            CreatedOn = DateTime.UtcNow
                        };
                        var userActivityRepository = App.ServiceProvider.GetService<UserActivityRepository>();
                        userActivityRepository.AddUserActivityLog(userActivityLog);
                        HubModuleManagement hubModuleManagement = new HubModuleManagement
                        {
                            ButtonStatus = "Download",
                        };
                        _hubModuleManagementRepository.UpdateModuleManagement(module.ModuleID, hubModuleManagement);
                        // Show opens the window without blocking, so the handler continues
                        // straight on to closing the folder and refreshing.
                        MessageWindow messageWindow = new("The module could not be downloaded")
                        {
                            WindowStartupLocation = WindowStartupLocation.CenterScreen
                        };
                        messageWindow.Show();
                    }
                    // Close the Downloads folder
                    CloseFolder(_downloadsPath);
                    // Both outcome paths reach this second refresh, so on success or failure the
                    // card is recomputed once more after the folder is closed.
                    await Task.Delay(300);

                    RefreshModuleState(module);
                    // Small delay for UI to settle
                    await Task.Delay(100);
                }
                else
                {
                    // The card was never switched to downloading on this path; the refresh just
                    // re-derives its state.
                    RefreshModuleState(module);
                    MessageWindow messageWindow = new("There is no internet connectivity")
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterScreen
                    };
                    messageWindow.Show();
                }
            }
            catch (Exception ex)
            {
                // The module is non-null here because the null cases returned before the try.
                _loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, ex);
                // Log the error
                RefreshModuleState(module);
                MessageWindow messageWindow = new("Error occurred while downloading module.");
                messageWindow.Show();
            }
        }

        /// <summary>
        /// Shows the loading overlay, runs the installer while advancing the overlay's progress,
        /// then records the install and refreshes the card.
        /// </summary>
        private async void Install_Tapped(object? sender, TappedEventArgs e)
        {
            _loggingService.LogInformation(MethodBase.GetCurrentMethod().DeclaringType.FullName);
            Button? button = sender as Button;
            if (button == null)
            {
                return;
            }
            var context = button.DataContext;
            Module? module = context as Module;

            // Validate module and ensure it matches the current visible state
            if (module == null)
            {
                return;
            }

            // Re-check button state to ensure we're operating on the correct module
            if (!module.IsInstallVisible)
            {
                // State changed, refresh and return
                RefreshModuleState(module);
                return;
            }

            // Captured before the try so the finally block can hide the overlay even if
            // installation throws. A null view model skips every overlay update.
            var viewModel = this.DataContext as VRModulesModel;
            try
            {
                // Show loading overlay with progress
                if (viewModel != null)
                {
                    viewModel.IsLoadingOverlayVisible = true;
                    viewModel.LoadingMessage = "Installing VR Module";
                    viewModel.ShowLoadingProgress = true;
                }
                
                //Update button status.
                module.ButtonText = "Installing...";
                // The card is disabled during installation. The refresh in the catch or after
                // success recomputes it from the disk.
                module.IsButtonEnabled = false;
                
                // Install module with progress updates
                await InstallModuleWithProgressAsync(module.ModuleID + ".exe", viewModel);
                
                // Closed the Downloads & Installation folders
                CloseFolder(_downloadsPath);
                // Reached only when the installer exited with code 0, because
                // InstallModuleWithProgressAsync throws on a failed start or a non-zero exit.
                CloseFolder(_installationPath);

                ModuleRepository moduleRepository = App.ServiceProvider.GetRequiredService<ModuleRepository>();
                // Uninstall makes the same call with false for the same ModuleID.
                moduleRepository.UpdateLatestVersion(true, module.ModuleID);

                //Entry in activityLog regarding installation
                UserActivityLog userActivityLog = new UserActivityLog
                {
                    ModuleID = module.ModuleID,
                    UserID = AppState.Instance.CurrentUser.UserId,
                    ClientID = AppState.Instance.CurrentUser.ClientId,
                    MachineID = AppState.Instance.MachineMacID,
                    Action = "Install",
                    CreatedOn = DateTime.UtcNow
                };
                var userActivityRepository = App.ServiceProvider.GetService<UserActivityRepository>();
                userActivityRepository.AddUserActivityLog(userActivityLog);

                HubModuleManagement hubModuleManagement = new HubModuleManagement
                {
                    InstalledOn = DateTime.UtcNow,
                    ButtonStatus = "Uninstall",
                };
                // Stores the install time and "Uninstall" as the next action for this ModuleID.
                _hubModuleManagementRepository.UpdateModuleManagement(module.ModuleID, hubModuleManagement);

                await Task.Delay(500);
                // The 500 ms wait comes before the refresh, so the disk check runs after the
                // installer has finished and a short pause has passed.
                RefreshModuleState(module);
                
                // Small delay for UI to settle
                await Task.Delay(100);
            }
            catch (Exception ex)
            {
                // On failure, no activity log entry or management record is written; only the card
                // is recomputed.
                RefreshModuleState(module);
                _loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, ex);
            }
            finally
            {
                // Hide loading overlay
                if (viewModel != null)
                {
                    // Only the overlay's visibility is reset. LoadingProgress keeps its last value
                    // until the next install sets it back to 0.
                    viewModel.IsLoadingOverlayVisible = false;
                }
            }
        }

        private async void Update_Tapped(object? sender, TappedEventArgs e)
        {
            // Direct casts: a sender that is not a Button, or a DataContext that is not a Module,
            // throws here before the try. There is no visibility check, unlike the other tap
            // handlers.
            Button button = (Button)sender;
            var context = button.DataContext;
            Module module = (Module)context;
            _loggingService.LogInformation(MethodBase.GetCurrentMethod().DeclaringType.FullName);
            try
            {
                // Update button status & progress.
                module.ButtonText = "Updating...";
                module.IsButtonEnabled = false;
                module.Progress = 0;
                // Progress starts at 0, and the callback passed to the download below moves it.
                module.IsProgressVisible = true;

                // Remove the partially downloaded file if it exists
                string filePath = Path.Combine(_installationPath, module.BuildName);
                // Deletes <installation>/<BuildName> if it exists. The per-module folder itself is
                // left in place, so the installer runs over the existing install.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                _blobName = module.ModuleID + ".exe";
                AzureStorageService azureStorageService = new AzureStorageService();
                // Each progress value is posted to the UI thread. Only Progress changes;
                // ButtonText stays "Updating..." until the refresh.
                if (await azureStorageService.DownloadModuleBlobAsync(module, _blobName, progress =>
                {
                    // Dispatch the progress updates to the UI thread
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        module.Progress = progress;
                    });
                }))
                {
                    // Runs synchronously, so the handler does not give control back to the
                    // dispatcher until the installer exits. A non-zero exit throws to the catch,
                    // which skips the log entry and the record below.
                    InstallModule(module.ModuleID + ".exe");

                    //Entry in activityLog regarding update
                    UserActivityLog userActivityLog = new UserActivityLog
                    {
                        ModuleID = module.ModuleID,
                        UserID = AppState.Instance.CurrentUser.UserId,
                        ClientID = AppState.Instance.CurrentUser.ClientId,
                        MachineID = AppState.Instance.MachineMacID,
                        Action = "Update",
                        CreatedOn = DateTime.UtcNow
                    };
                    var userActivityRepository = App.ServiceProvider.GetService<UserActivityRepository>();
                    userActivityRepository.AddUserActivityLog(userActivityLog);

                    HubModuleManagement hubModuleManagement = new HubModuleManagement
                    {
                        InstalledOn = DateTime.UtcNow,
                        UpdatedOn = module.UpdatedOn,
                        ExpiryDate = module.ExpiryDate,
                        ButtonStatus = "Uninstall",
                    };
                    // Unlike the install path, this also copies UpdatedOn and ExpiryDate from the
                    // module into the record.
                    _hubModuleManagementRepository.UpdateModuleManagement(module.ModuleID, hubModuleManagement);
                    ModuleRepository moduleRepository = App.ServiceProvider.GetRequiredService<ModuleRepository>();
                    moduleRepository.UpdateLatestVersion(true, module.ModuleID);

                    await Task.Delay(1000);
                    // After a one-second wait, the refresh re-reads the update status, which
                    // decides between Update and Uninstall for the installed module.
                    RefreshModuleState(module);
                }
                else
                {
                    // A failed update logs "Update-Failed" but writes no management record and
                    // shows no message.
                    RefreshModuleState(module);
                    UserActivityLog userActivityLog = new UserActivityLog
                    {
                        ModuleID = module.ModuleID,
                        UserID = AppState.Instance.CurrentUser.UserId,
                        ClientID = AppState.Instance.CurrentUser.ClientId,
                        MachineID = AppState.Instance.MachineMacID,
                        Action = "Update-Failed",
                        CreatedOn = DateTime.UtcNow
                    };
                    var userActivityRepository = App.ServiceProvider.GetService<UserActivityRepository>();
                    userActivityRepository.AddUserActivityLog(userActivityLog);
                }
                //Closed the Downloads & Installation folders
                CloseFolder( _downloadsPath);
                // Reached on both outcomes unless an exception was thrown earlier.
                CloseFolder(_installationPath);
            }
            catch (Exception ex)
            {
                RefreshModuleState(module);
                _loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, ex);
            }
        }

        /// <summary>
        /// Holds the module waiting for confirmation between Uninstall_Tapped and the confirm or
        /// cancel handler. Only one is held, so a second tap before confirming replaces it.
        /// </summary>
        private Module? _moduleToUninstall;

        /// <summary>
        /// Only opens the confirmation popup; the removal itself happens in OnConfirmUninstall.
        /// </summary>
        private void Uninstall_Tapped(object? sender, TappedEventArgs e)
        {
            _loggingService.LogInformation(MethodBase.GetCurrentMethod().DeclaringType.FullName);
            Button? button = sender as Button;
            if (button == null)
            {
                return;
            }
            
            var context = button.DataContext;
            Module? module = context as Module;

            // Validate module and ensure it matches the current visible state
            if (module == null)
            {
                return;
            }

            // Re-check button state to ensure we're operating on the correct module
            if (!module.IsUninstallVisible)
            {
                // State changed, return without action
                return;
            }

            try
            {
                // Store module for confirmation
                _moduleToUninstall = module;
                
                // Update popup text with module name
                var uninstallText = this.FindControl<TextBlock>("UninstallModuleName");
                // "UninstallModuleName" must match the TextBlock's name in the popup markup. If it
                // is not found, the popup opens with its previous text.
                if (uninstallText != null)
                {
                    uninstallText.Text = module.Title;
                }

                // Show confirmation popup
                UninstallConfirmationPopup.IsOpen = true;
            }
            catch (Exception ex)
            {
                _loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, ex);
            }
        }

        private void OnCancelUninstall(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Clearing the pending module means a later confirm does nothing.
            UninstallConfirmationPopup.IsOpen = false;
            _moduleToUninstall = null;
        }

        private void OnConfirmUninstall(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // The popup is closed before the pending check, so confirming with nothing pending
            // still dismisses it.
            UninstallConfirmationPopup.IsOpen = false;
            
            if (_moduleToUninstall == null)
            {
                return;
            }

            var module = _moduleToUninstall;
            try
            {
                // Cleared before any work, so a failure below cannot leave a pending module for
                // the next confirm.
                _moduleToUninstall = null;

                //Update button status.
                module.ButtonText = "Uninstalling...";
                module.IsButtonEnabled = false;

                //Previous Installation Folder Path
                string existingModuleinstallationPath = Path.Combine(_installationPath, module.ModuleID);
                // Removes the whole <installation>/<ModuleID> folder. If deletion throws, the
                // catch refreshes the card, which still shows Uninstall while the folder exists.
                if (Directory.Exists(existingModuleinstallationPath))
                {
                    //Delete the folder that contains exe file.
                    Directory.Delete(existingModuleinstallationPath, recursive: true);
                }
                CloseFolder(_installationPath);

                //Update the DB
                ModuleRepository moduleRepository = App.ServiceProvider.GetRequiredService<ModuleRepository>();
                // The same call as in install and update, with false instead of true.
                moduleRepository.UpdateLatestVersion(false, module.ModuleID);

                UserActivityLog userActivityLog = new UserActivityLog
                {
                    ModuleID = module.ModuleID,
                    UserID = AppState.Instance.CurrentUser.UserId,
                    ClientID = AppState.Instance.CurrentUser.ClientId,
                    MachineID = AppState.Instance.MachineMacID,
                    Action = "Uninstall",
                    CreatedOn = DateTime.UtcNow
                };
                var userActivityRepository = App.ServiceProvider.GetService<UserActivityRepository>();
                userActivityRepository.AddUserActivityLog(userActivityLog);
                // The downloaded installer in the downloads folder is not deleted. After this,
                // UpdateModuleButtonState finds the file with no install folder and offers Install
                // rather than Download.
                _hubModuleManagementRepository.SoftDeleteModule(module.ModuleID);

                // Update button status & visibility.
                RefreshModuleState(module);
            }
            catch (Exception ex)
            {
                RefreshModuleState(module);
                _loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, ex);
            }
        }

        private void OnCancelLogout(object? sender, RoutedEventArgs e)
        {
            // Closes the LogoutPopup declared in this control's markup.
            LogoutPopup.IsOpen = false;
        }

        /// <summary>
        /// Starts the downloaded installer silently ("/S"), targeting
        /// &lt;installation path&gt;/&lt;ModuleID&gt; ("/D=" comes last, unquoted, as the installer reads it).
        /// </summary>
        private Process StartInstaller(string fileName)
        {
            string installerPath = Path.Combine(_downloadsPath, fileName);
            // The target is the file name without its extension: "M1.exe" becomes
            // <installation>/M1, the same folder UpdateModuleButtonState checks.
            string targetFolder = Path.Combine(_installationPath, Path.GetFileNameWithoutExtension(fileName));
            // UseShellExecute is false so FileName is started directly as an executable, and
            // CreateNoWindow hides any console window.
            var processInfo = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = $"/S /D={targetFolder}",
                WorkingDirectory = _downloadsPath,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            _loggingService?.LogInformation($"Running installer {installerPath} into {targetFolder}");
            // Process.Start can return null when no new process is started. That case becomes an
            // InvalidOperationException, so callers see one failure type.
            return Process.Start(processInfo) ?? throw new InvalidOperationException($"Installer {installerPath} did not start");
        }

        private void CheckInstallerExit(Process process, string fileName)
        {
            // ExitCode is only valid once the process has exited, so callers must wait for exit
            // before calling this.
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException($"Installer {fileName} exited with code {process.ExitCode}");
            }
        }

        /// <summary>
        /// Runs the installer and waits for it; a start failure or a non-zero exit code throws to
        /// the caller, which logs it.
        /// </summary>
        private void InstallModule(string fileName)
        {
            // The using declaration disposes the process handle when the method ends, including
            // when CheckInstallerExit throws.
            using var process = StartInstaller(fileName);
            process.WaitForExit();
            CheckInstallerExit(process, fileName);
        }

        /// <summary>
        /// Same as InstallModule, but waits without blocking and moves the overlay's progress
        /// towards 90% while the installer runs (it reports none itself), then to 100% when it ends.
        /// </summary>
        private async Task InstallModuleWithProgressAsync(string fileName, VRModulesModel? viewModel)
        {
            if (viewModel != null)
            {
                // Resets the overlay's progress before each run, since the finally block in
                // Install_Tapped leaves it at its last value.
                viewModel.LoadingProgress = 0;
                viewModel.LoadingStatusMessage = "Running installer...";
            }

            // The start runs on a thread-pool thread. Because no ConfigureAwait is used, the await
            // resumes on the calling context, here the UI thread, where the view model is changed.
            using var process = await Task.Run(() => StartInstaller(fileName));
            while (!process.HasExited)
            {
                await Task.Delay(500);
                if (viewModel != null && viewModel.LoadingProgress < 90)
                {
                    // Adds 5 every 500 ms while below 90: 0, 5, … 85, 90. It reaches 90 after 18
                    // passes, about 9 seconds, and holds there until the process exits.
                    viewModel.LoadingProgress += 5;
                }
            }
            // A non-zero exit throws here, so 100% and "Installation complete" are only shown for
            // a successful run.
            CheckInstallerExit(process, fileName);

            if (viewModel != null)
            {
                viewModel.LoadingProgress = 100;
                viewModel.LoadingStatusMessage = "Installation complete";
            }
        }

        /// <summary>
        /// Closes the File Explorer windows showing folderPath (an installer may leave one open).
        /// Explorer exists only on Windows; elsewhere there is nothing to close.
        /// </summary>
        private void CloseFolder(string folderPath)
        {
            // Returns at once on other platforms and for a null or empty path.
            if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(folderPath))
            {
                return;
            }

            try
            {
                // Looks up the Windows shell automation COM class by its ProgID. A null result
                // means it is not registered, and nothing is closed.
                var shellType = Type.GetTypeFromProgID("Shell.Application");
                if (shellType == null)
                {
                    return;
                }

                // dynamic makes calls on the COM object late-bound, so the members used below are
                // resolved at run time.
                dynamic shell = Activator.CreateInstance(shellType)!;
                // The trailing separator is trimmed so that "C:\X\" and "C:\X" compare as equal.
                string target = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar);
                foreach (dynamic window in shell.Windows())
                {
                    string location = window.LocationURL;
                    if (!string.IsNullOrEmpty(location) &&
                        string.Equals(new Uri(location).LocalPath.TrimEnd(Path.DirectorySeparatorChar), target, StringComparison.OrdinalIgnoreCase))
                    {
                        // Quit closes only windows whose folder matches exactly; Explorer windows
                        // on subfolders stay open.
                        window.Quit();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any COM or URI error is logged and stops the loop, so any windows not yet
                // checked stay open.
                _loggingService?.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName, ex);
            }
        }
    }
}
