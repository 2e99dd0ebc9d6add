using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Evbetro.Hub.Repository;
using Evbetro.Hub.Services;
using Evbetro.Hub.Utility;
using Evbetro.Hub.Views;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.WorkerService;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace Evbetro.Hub.ViewModels
{
    /// <summary>
    /// Home view model. It fills the area list and the new-release and most-popular strips from
    /// local storage, then optionally syncs with the server and reloads them.
    /// </summary>
    public class HomeViewModel : BaseViewModelWithLoading
    {
        private AreaRepository areaRepository;
        private SpecialityRepository specialityRepository;
        private ModuleRepository moduleRepository;
        private CancellationTokenSource _syncCancellationTokenSource;
        private bool _isSyncRunning;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Items are added on the UI thread through Dispatcher.Post, so these collections are
        /// changed only there.
        /// </summary>
        public ObservableCollection<ImageItem> NewReleases { get; set; } = new ObservableCollection<ImageItem>();
        public ObservableCollection<ImageItem> MostPopular { get; set; } = new ObservableCollection<ImageItem>();

        public bool IsSyncRunning
        {
            get => _isSyncRunning;
            private set => this.RaiseAndSetIfChanged(ref _isSyncRunning, value);
        }

        /// <summary>
        /// Cancels any running sync operation to prioritize UI responsiveness
        /// </summary>
        public void CancelSyncForUserInteraction()
        {
            // This only requests cancellation. The sync ends at its next token check, and it is
            // reported through the OperationCanceledException handler.
            if (IsSyncRunning && _syncCancellationTokenSource != null)
            {
                _syncCancellationTokenSource.Cancel();
                UpdateStatus("Sync cancelled for user interaction");
            }
        }

        private List<Area> areaList;
        public List<Area> AreaList
        {
            get { return areaList; }
            set 
            { 
                this.RaiseAndSetIfChanged(ref areaList, value);
            }
        }

        private bool _isNewReleasesVisible;
        public bool IsNewReleasesVisible
        {
            get => _isNewReleasesVisible;
            set => this.RaiseAndSetIfChanged(ref _isNewReleasesVisible, value);
        }

        private bool _isMostPopularVisible;
        public bool IsMostPopularVisible
        {
            get => _isMostPopularVisible;
            set => this.RaiseAndSetIfChanged(ref _isMostPopularVisible, value);
        }

        /// <summary>
        /// Modules without a speciality, or whose speciality has no area, are left out. The loaded
        /// module's ImageURL is overwritten with the display path.
        /// </summary>
        private void GetNewReleases()
        {
            try
            {
                // Get repositories
                this.areaRepository = App.ServiceProvider.GetRequiredService<AreaRepository>();
                this.specialityRepository = App.ServiceProvider.GetRequiredService<SpecialityRepository>();
                this.moduleRepository = App.ServiceProvider.GetRequiredService<ModuleRepository>();

                // Get new release modules from ModuleRepository
                var newReleaseModules = moduleRepository.GetNewReleasedModules();

                var newReleaseItems = new List<ImageItem>();
                // Each module costs two repository lookups, so the number of queries grows
                // linearly with the module count.
                foreach (var module in newReleaseModules)
                {
                    // Get the speciality for this module
                    var speciality = specialityRepository.GetSpecialityByModule(module.ModuleID);

                    if (speciality != null)
                    {
                        // Get the area for this speciality
                        var area = areaRepository.GetAreaBySpeciality(speciality.SpecialityID);
                        
                        if (area != null)
                        {
                            // Update the module's image URL with its display image path
                            var imageURL = GetModuleImagePathForDisplay(module.ModuleID);
                            module.ImageURL = imageURL;

                            newReleaseItems.Add(new ImageItem(module.Title, module.ImageURL, area.Title, speciality.Title,area.AreaID));
                        }
                    }
                }
                
                // This uses Post rather than InvokeAsync, so the collections may not be updated
                // yet when the method returns.
                Dispatcher.UIThread.Post(() =>
                {
                    NewReleases.Clear();
                    foreach (var item in newReleaseItems)
                    {
                        NewReleases.Add(item);
                    }
                    
                    // Update visibility property
                    IsNewReleasesVisible = NewReleases.Count > 0;
                });
            }
            catch (Exception ex)
            {
              
            }
        }

        private void GetMostPopular()
        {
            try
            {
                // Get repositories
                this.areaRepository = App.ServiceProvider.GetRequiredService<AreaRepository>();
                this.specialityRepository = App.ServiceProvider.GetRequiredService<SpecialityRepository>();
                this.moduleRepository = App.ServiceProvider.GetRequiredService<ModuleRepository>();

                // Get popular modules from ModuleRepository
                var mostPopularModules = moduleRepository.GetMostPopularModules();

                var mostPopularItems = new List<ImageItem>();
                foreach (var module in mostPopularModules)
                {
                    // Get the speciality for this module
                    var speciality = specialityRepository.GetSpecialityByModule(module.ModuleID);

                    if (speciality != null)
                    {
                        // Get the area for this speciality
                        var area = areaRepository.GetAreaBySpeciality(speciality.SpecialityID);

                        if (area != null)
                        {
                            // Update the module's image URL with its display image path
                            var imageURL = GetModuleImagePathForDisplay(module.ModuleID);
                            module.ImageURL = imageURL;

                            mostPopularItems.Add(new ImageItem(module.Title, module.ImageURL, area.Title, speciality.Title,area.AreaID));
                        }
                    }
                }

                Dispatcher.UIThread.Post(() =>
                {
                    MostPopular.Clear();
                    foreach (var item in mostPopularItems)
                    {
                        MostPopular.Add(item);
                    }
                    
                    // Update visibility property
                    IsMostPopularVisible = MostPopular.Count > 0;
                });
            }
            catch (Exception ex)
            {
                
            }
        }

        private string GetModuleImagePathForDisplay(string moduleId)
        {
            try
            {
                // Use the static helper method to get the image path
                return ImagePathHelper.GetModuleImagePath(moduleId);
            }
            catch (Exception)
            {
                // Any failure in resolving the path falls back to the bundled default image.
                return "avares://Evbetro.Hub/Assets/Images/Modules/Default.jpg";
            }
        }


        private void GetAreas()
        {
            try
            {   // Areas
                this.areaRepository = App.ServiceProvider.GetRequiredService<AreaRepository>();
                // A new list instance is assigned, so bindings are told that the areas changed.
                AreaList = this.areaRepository.GetAllAreas().ToList();
            }
            catch (Exception ex)
            {
            }
        }


        /// <summary>
        /// Failures in each loader are swallowed, so a missing repository leaves the lists empty
        /// instead of failing construction.
        /// </summary>
        public HomeViewModel()
        {
            try
            {
                GetAreas();
                GetNewReleases();
                GetMostPopular();
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Starts background sync in a separate task to avoid blocking UI thread
        /// Uses BaseViewModelWithLoading to provide proper loading screen
        /// </summary>
        public async Task StartBackgroundSyncAsync()
        {
            // IsSyncRunning is reset only after a normal return. An exception from
            // ExecuteWithLoadingAsync would leave it set to true.
            IsSyncRunning = true;
            // When a loading operation is already active, the lambda is skipped, and IsSyncRunning
            // still goes true and then false.
            await ExecuteWithLoadingAsync(async () =>
            {
                try
                {
                    // Pre-sync: Check internet connectivity
                    UpdateStatus("Checking internet connectivity...");
                    // When there is no internet, the sync is skipped and the app keeps its local
                    // data. The message stays on screen for two seconds before the overlay closes.
                    var hasInternet = await InternetChecker.IsInternetAvailableAsync();
                    if (!hasInternet)
                    {
                        UpdateStatus("No internet connection - sync skipped");
                        await Task.Delay(2000); // Show the message briefly
                        return; // Skip sync and continue with local data
                    }
                    UpdateStatus("Starting data synchronization...");

                    // Get the worker service from DI
                    var worker = App.ServiceProvider.GetRequiredService<DataSynchronizerService>();
                    

                    // Create cancellation token for sync operation
                    _syncCancellationTokenSource = new CancellationTokenSource();

                    UpdateStatus("Synchronizing data with server...");
                    // These are set directly from the pool thread, bypassing the dispatcher used
                    // by UpdateProgress. Progress runs from 0 to 1, with 0.2 marking the start of
                    // the sync.
                    ShowProgress = true;
                    Progress = 0.2;

                    // Execute sync in a background task with yield to prevent UI blocking
                    await Task.Run(async () =>
                    {
                        try
                        {
                            // Yield control briefly to allow UI operations to proceed
                            await Task.Delay(100, _syncCancellationTokenSource.Token);
                            
                            // Start the background sync
                            await worker.StartAsync(_syncCancellationTokenSource.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            // Sync was cancelled for user interaction - this is expected behavior
                            throw; // Re-throw to be handled by outer catch
                        }
                    }, _syncCancellationTokenSource.Token);

                    Progress = 1.0;
                    UpdateStatus("Data synchronization completed successfully");
                    await Task.Delay(1000, _syncCancellationTokenSource.Token);

                    UpdateStatus("Refreshing dashboard data...");
                    
                    // Refresh data after sync completes
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        GetAreas();
                        GetNewReleases();
                        GetMostPopular();
                    });

                    UpdateStatus("Dashboard data refreshed");
                    await Task.Delay(1000, _syncCancellationTokenSource.Token);
                }
                catch (OperationCanceledException)
                {
                    UpdateStatus("Data synchronization cancelled");
                    // Continue with app operation - partial data is still usable
                }
                catch (TimeoutException ex)
                {
                    UpdateStatus("Sync timed out - database may be busy");
                    // Continue with app operation - partial data is still usable
                }
                catch (Exception ex)
                {
                    UpdateStatus($"Sync error: {ex.Message}");
                    // Continue with app operation - partial data is still usable
                }
            }, "Synchronizing data...", "Data Synchronization");
            IsSyncRunning = false;
        }

        /// <summary>
        /// Cleanup method to cancel sync operation when ViewModel is disposed
        /// </summary>
        public void Cleanup()
        {
            try
            {
                _syncCancellationTokenSource?.Cancel();
                _syncCancellationTokenSource?.Dispose();
            }
            catch (Exception ex)
            {
                // Ignore cleanup errors
            }
        }
    }
}
