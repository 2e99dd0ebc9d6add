/*
 * A view model that lists the enrolled modules, narrows them by search text and by each module's
 * button state, and pages the result 20 at a time. Modules come from a static cache shared by all
 * instances and guarded by _cacheLock; the first construction, or the first one after
 * InvalidateCache, fills it from ModuleRepository and sets each module's image and button flags
 * from the download service, the repository status and the file system. Each instance copies the
 * cache into _modules, ApplyFilter derives FilteredItems from that copy, and UpdatePagination
 * slices FilteredItems into PagedData. RefreshDownloadProgress polls download progress on a worker
 * thread and posts module updates to the UI thread.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Evbetro.Hub.Repository;
using Evbetro.Hub.Services;
using Evbetro.Hub.Utility;
using Evbetro.HubSynchronization.LiteDbModel;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Evbetro.Hub.ViewModels
{
    public class VRModulesModel : ReactiveObject
    {
        /// <summary>
        /// One-based page index. ApplyFilter resets it to 1 by writing the field directly, which
        /// skips the CurrentPage setter.
        /// </summary>
        private int _currentPage = 1;
        /// <summary>
        /// Page size used by UpdatePagination, NextPage and CurrentRangeText; with 45 filtered
        /// modules the pages hold items 1-20, 21-40 and 41-45.
        /// </summary>
        private const int PageSize = 20;
        /// <summary>
        /// Starting colour of the view-level primary button; ExecuteUninstall restores this same
        /// value.
        /// </summary>
        private string _primaryButtonBackground = "#FF6347";
        /// <summary>
        /// Starting state of the Download, Install, Update cycle that ExecutePrimaryAction steps
        /// through.
        /// </summary>
        private string _primaryButtonText = "Download";
        private string _searchText = string.Empty;
        /// <summary>
        /// Filter that ApplyFilter and the IsFilter flags actually read. SelectedFilter copies its
        /// value here, but SetFilterCommand and the StatusFilter setter change only this field, so
        /// it can differ from _selectedFilter.
        /// </summary>
        private string _statusFilter = "All";
        private string _selectedFilter = "All";
        /// <summary>
        /// The names here match the cases of the switch in ApplyFilter; "All" falls to its default
        /// arm and keeps every module.
        /// </summary>
        public List<string> FilterOptions { get; } = new() { "All", "Download", "Install", "Update", "Uninstall" };
        private string _loadingMessage = "Processing...";
        private string _loadingStatusMessage = "";
        private ObservableCollection<Module> _filteredItems = new ObservableCollection<Module>();

        // Thread-safe cache management
        private static readonly object _cacheLock = new object();
        /// <summary>
        /// Static, like the cache, so it is shared by every instance. Together with
        /// _cachedModulesData it decides whether the constructor loads from the database.
        /// </summary>
        private static bool _isCacheInitialized = false;

        /// <summary>
        /// Null before the first load and after InvalidateCache. LoadModulesIntoCache replaces it
        /// with a new collection rather than filling the old one.
        /// </summary>
        private static ObservableCollection<Module>? _cachedModulesData = null;

        /// <summary>
        /// Per-instance copy of the cache. The collection is new, but it holds the same Module
        /// objects, so flag and progress changes on a module are seen by every instance and by the
        /// cache.
        /// </summary>
        private ObservableCollection<Module> _modules;
        /// <summary>
        /// View-level flag driven by ExecutePrimaryAction and ExecuteUninstall, separate from each
        /// module's own IsUninstallVisible.
        /// </summary>
        private bool _isUninstallVisible;
        private ObservableCollection<Module> _pagedData;
        /// <summary>
        /// Declared nullable, but the constructor assigns it through GetRequiredService, which
        /// throws instead of returning null.
        /// </summary>
        private readonly HubModuleManagementRepository? _hubModuleManagementRepository;

        // Loading overlay properties
        private bool _isLoadingOverlayVisible;
        private double _loadingProgress;
        private bool _showLoadingProgress;

        /// <summary>
        /// Null and unchanged values are ignored. The value is mirrored into _statusFilter without
        /// going through the StatusFilter setter, so ApplyFilter runs once. The IsFilter flags are
        /// raised by hand because they are computed from that field.
        /// </summary>
        public string SelectedFilter
        {
            get => _selectedFilter;
            set
            {
                if (value != null && _selectedFilter != value)
                {
                    this.RaiseAndSetIfChanged(ref _selectedFilter, value);
                    _statusFilter = value;
                    this.RaisePropertyChanged(nameof(StatusFilter));
                    this.RaisePropertyChanged(nameof(IsFilterAll));
                    this.RaisePropertyChanged(nameof(IsFilterDownload));
                    this.RaisePropertyChanged(nameof(IsFilterInstall));
                    this.RaisePropertyChanged(nameof(IsFilterUpdate));
                    this.RaisePropertyChanged(nameof(IsFilterUninstall));
                    ApplyFilter();
                }
            }
        }
        /// <summary>
        /// Plain auto-property: setting it raises no change notification.
        /// </summary>
        public bool IsPopupOpen { get; set; }

        public ObservableCollection<Module> FilteredItems
        {
            get => _filteredItems;
            private set => this.RaiseAndSetIfChanged(ref _filteredItems, value);
        }

        /// <summary>
        /// Never returns null. When _modules is null, a new empty collection is returned each time,
        /// so anything added to it is lost.
        /// </summary>
        public ObservableCollection<Module> ModulesData
        {
            get => _modules ?? new ObservableCollection<Module>();
            set
            {
                this.RaiseAndSetIfChanged(ref _modules, value);
            }
        }
        public ObservableCollection<Module> PagedData
        {
            // Same null fallback as ModulesData. The setter is the only path that notifies the
            // view of a new page.
            get => _pagedData ?? new ObservableCollection<Module>();
            set
            {
                this.RaiseAndSetIfChanged(ref _pagedData, value);
            }
        }

        /// <summary>
        /// Only OnPropertyChanged raises this event. Every setter in this class notifies through
        /// ReactiveUI's RaiseAndSetIfChanged and RaisePropertyChanged instead.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// ApplyFilter runs on every assignment, even when the text is unchanged, and it always
        /// returns the view to page 1.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                this.RaiseAndSetIfChanged(ref _searchText, value);
                ApplyFilter();
            }
        }

        /// <summary>
        /// Counts the filtered modules, not all of them, so paging and the range text follow the
        /// current search and filter.
        /// </summary>
        public int TotalCount => FilteredItems.Count;

        /// <summary>
        /// No bounds check here; NextPage and PreviousPage keep the page in range before they
        /// assign it. Every assignment re-slices PagedData.
        /// </summary>
        public int CurrentPage
        {
            get => _currentPage;
            set
            {
                this.RaiseAndSetIfChanged(ref _currentPage, value);
                UpdatePagination();
            }
        }

        /// <summary>
        /// Page 3 with 45 filtered modules gives (2 * 20) + 1 = 41 and Math.Min(60, 45) = 45, so
        /// the text is "41 - 45 of 45". An empty list on page 1 gives "1 - 0 of 0".
        /// </summary>
        public string CurrentRangeText => $"{((_currentPage - 1) * PageSize) + 1} - {Math.Min(_currentPage * PageSize, TotalCount)} of {TotalCount}";

        // Commands
        public ReactiveCommand<Unit, Unit> NextPageCommand { get; }
        public ReactiveCommand<Unit, Unit> PreviousPageCommand { get; }
        /// <summary>
        /// Takes the filter name as its parameter, for example "Install", and compares it to the
        /// same strings that ApplyFilter switches on.
        /// </summary>
        public ReactiveCommand<string, Unit> SetFilterCommand { get; }

        /// <summary>
        /// Unlike SelectedFilter, this setter does not update _selectedFilter and does not raise
        /// the IsFilter flags.
        /// </summary>
        public string StatusFilter
        {
            get => _statusFilter;
            set
            {
                this.RaiseAndSetIfChanged(ref _statusFilter, value);
                ApplyFilter();
            }
        }
        /// <summary>
        /// The views only see these values change when StatusFilter and the IsFilter names are
        /// raised explicitly, as SelectedFilter and SetFilterCommand do.
        /// </summary>
        public bool IsFilterAll => _statusFilter == "All";
        public bool IsFilterDownload => _statusFilter == "Download";
        public bool IsFilterInstall => _statusFilter == "Install";
        public bool IsFilterUpdate => _statusFilter == "Update";
        public bool IsFilterUninstall => _statusFilter == "Uninstall";

        /// <summary>
        /// ExecutePrimaryAction compares this text to choose its next state, so the strings
        /// "Download" and "Install" act as state names.
        /// </summary>
        public string PrimaryButtonText
        {
            get => _primaryButtonText;
            set => this.RaiseAndSetIfChanged(ref _primaryButtonText, value);
        }

        public string PrimaryButtonBackground
        {
            get => _primaryButtonBackground;
            set => this.RaiseAndSetIfChanged(ref _primaryButtonBackground, value);
        }

        public bool IsUninstallVisible
        {
            get => _isUninstallVisible;
            set => this.RaiseAndSetIfChanged(ref _isUninstallVisible, value);
        }

        /// <summary>
        /// The loading overlay properties below each raise change notification through
        /// RaiseAndSetIfChanged.
        /// </summary>
        public bool IsLoadingOverlayVisible
        {
            get => _isLoadingOverlayVisible;
            set => this.RaiseAndSetIfChanged(ref _isLoadingOverlayVisible, value);
        }

        public string LoadingMessage
        {
            get => _loadingMessage;
            set => this.RaiseAndSetIfChanged(ref _loadingMessage, value);
        }

        public string LoadingStatusMessage
        {
            get => _loadingStatusMessage;
            set => this.RaiseAndSetIfChanged(ref _loadingStatusMessage, value);
        }

        public double LoadingProgress
        {
            get => _loadingProgress;
            set => this.RaiseAndSetIfChanged(ref _loadingProgress, value);
        }

        public bool ShowLoadingProgress
        {
            get => _showLoadingProgress;
            set => this.RaiseAndSetIfChanged(ref _showLoadingProgress, value);
        }

        /// <summary>
        /// The repository is resolved before the try, so if it is not registered the exception
        /// leaves the constructor. Any later failure is swallowed by the catch, and the command
        /// properties assigned after that point stay unset.
        /// </summary>
        public VRModulesModel()
        {
            _hubModuleManagementRepository = App.ServiceProvider.GetRequiredService<HubModuleManagementRepository>();
            try
            {
                // Initialize commands first
                var primaryActionCommand = ReactiveCommand.Create(ExecutePrimaryAction);
                var uninstallCommand = ReactiveCommand.Create(ExecuteUninstall);

                // Load modules into memory cache only
                if (_cachedModulesData == null || !_isCacheInitialized)
                {
                    lock (_cacheLock)
                    {
                        if (_cachedModulesData == null || !_isCacheInitialized)
                        {
                            LoadModulesIntoCache();
                            // The flag is set only after the load returns. When the repository
                            // call fails, LoadModulesIntoCache leaves an empty collection, so the
                            // cache still counts as initialized.
                            _isCacheInitialized = true;
                        }
                    }
                }

                // Copies the shared cache, so that later replacement of the cache does not change
                // this instance's list.
                _modules = new ObservableCollection<Module>(_cachedModulesData);
                // The first page starts unfiltered, which matches the default "All" filter and the
                // empty search text.
                FilteredItems = new ObservableCollection<Module>(ModulesData);

                // These are created after the data load; an exception above skips them.
                NextPageCommand = ReactiveCommand.Create(NextPage);
                PreviousPageCommand = ReactiveCommand.Create(PreviousPage);
                // Same effect as the SelectedFilter setter, but without its null and duplicate
                // guard, and _selectedFilter is left unchanged.
                SetFilterCommand = ReactiveCommand.Create<string>(filter =>
                {
                    // Update the filter and raise property changes to update UI
                    _statusFilter = filter;
                    this.RaisePropertyChanged(nameof(StatusFilter));
                    this.RaisePropertyChanged(nameof(IsFilterAll));
                    this.RaisePropertyChanged(nameof(IsFilterDownload));
                    this.RaisePropertyChanged(nameof(IsFilterInstall));
                    this.RaisePropertyChanged(nameof(IsFilterUpdate));
                    this.RaisePropertyChanged(nameof(IsFilterUninstall));
                    ApplyFilter();
                });

                // Initialize pagination after data is loaded
                UpdatePagination();
            }
            catch (Exception)
            {
                // Constructor fallback - minimal safe initialization
            }
        }

        /// <summary>
        /// Load modules into memory cache
        /// </summary>
        private void LoadModulesIntoCache()
        {
            // These starting values are overwritten for each module in the loop. They are read
            // outside the try, so an exception here goes back to the caller.
            string moduleFile = AppState.DownloadsPath;
            string moduleInstalled = "";
            string installationDirectory = AppState.ConfigurationSettings!.ModuleInstallationPath!;

            try
            {
                // The repository is resolved on each load rather than held, so RefreshCache reads
                // the current database contents.
                var moduleRepo = App.ServiceProvider.GetRequiredService<ModuleRepository>();

                // Cache in memory only - single database load
                var modules = moduleRepo.GetModulesEnrolled();
                // Replaces the static cache. Instances that copied the old collection keep their
                // old list until they copy again.
                _cachedModulesData = new ObservableCollection<Module>(modules);

                foreach (var module in _cachedModulesData)
                {
                    try
                    {
                        // On any exception the catch falls back to the bundled default image. If
                        // that also fails, the bitmap is null but ImageURL still points at the
                        // default asset.
                        module.ImageBitmap = ImagePathHelper.CreateModuleBitmap(module.ModuleID);

                        // Set the image URL as well for AsyncImage binding compatibility
                        module.ImageURL = ImagePathHelper.GetModuleImagePath(module.ModuleID);
                    }
                    catch (Exception)
                    {
                        // Set default fallback image
                        try
                        {
                            // The URL is set before the asset is opened so that the inner catch
                            // can leave it in place.
                            module.ImageURL = "avares://Evbetro.Hub/Assets/Images/Modules/Default.jpg";
                            using (var assetStream = Avalonia.Platform.AssetLoader.Open(new Uri(module.ImageURL)))
                            {
                                module.ImageBitmap = new Bitmap(assetStream);
                            }
                        }
                        catch
                        {
                            module.ImageBitmap = null;
                            module.ImageURL = "avares://Evbetro.Hub/Assets/Images/Modules/Default.jpg";
                        }
                    }

                    // Turns a null SpaceRequired into an empty string and keeps any non-empty
                    // value.
                    module.SpaceRequired = !string.IsNullOrEmpty(module.SpaceRequired) ? module.SpaceRequired : "";
                    moduleInstalled = module.ModuleID + ".exe";
                    // These defaults show the Download button. They remain if
                    // UpdateModuleButtonStateFromFileSystem throws.
                    module.IsUninstallVisible = false;
                    module.IsInstallVisible = false;
                    module.IsUpdateVisible = false;
                    module.IsDownloadVisible = true;
                    module.Progress = 0;
                    module.IsProgressVisible = false;

                    // Check module states and update button visibility
                    moduleFile = Path.Combine(AppState.DownloadsPath!, moduleInstalled);
                    // For ModuleID "M1", moduleInstalled is "M1.exe", the download path is
                    // DownloadsPath/M1.exe and the install directory is ModuleInstallationPath/M1.
                    installationDirectory = Path.Combine(AppState.ConfigurationSettings!.ModuleInstallationPath!, module.ModuleID!);

                    // Initialize button states based on current module status
                    UpdateModuleButtonStateFromFileSystem(module, moduleFile, installationDirectory, moduleInstalled);
                }
            }
            catch (Exception)
            {
                // Continue without modules if loading fails
                _cachedModulesData = new ObservableCollection<Module>();
            }
        }
        /// <summary>
        /// Reload the cached modules from the database and refresh the views
        /// </summary>
        public void RefreshCache()
        {
            // Unlike the constructor, this always reloads, under the lock. It resets FilteredItems
            // to all modules, ignoring the current search and filter, and keeps the current page
            // number.
            lock (_cacheLock)
            {
                LoadModulesIntoCache();
                _modules = new ObservableCollection<Module>(_cachedModulesData);
                // ModulesData is read here after _modules was just set, so it returns the new
                // copy.
                FilteredItems = new ObservableCollection<Module>(ModulesData);
                UpdatePagination();
            }
        }

        /// <summary>
        /// Force invalidate the cache - call this when returning to VR modules view from other views
        /// </summary>
        public static void InvalidateCache()
        {
            // The next constructor or GetModules call reloads from the database. Instances already
            // created keep their own _modules.
            lock (_cacheLock)
            {
                _cachedModulesData = null;
                _isCacheInitialized = false;
            }
        }

        /// <summary>
        /// Update module button state by checking file system status
        /// </summary>
        private void UpdateModuleButtonStateFromFileSystem(Module m, string downloadPath, string installationPath,
            string moduleFile)
        {
            // The first matching branch wins, so the order matters: an active download, then the
            // repository's "Downloading..." status, then the file-system cases, then the
            // repository's update status. Branches three and four cover every case where the
            // install directory is missing, so any call that reaches past them ends in the Update
            // or Uninstall branch. Each branch sets all the visibility flags, so exactly one
            // button shows.
            try
            {
                // A new service instance is created for each module. Its answers about downloads
                // are matched by module ID, type "Module" and installer file name.
                var azureStorage = new AzureStorageService();
                // The moduleFile argument is the bare installer name, such as "M1.exe", not the
                // full path held in downloadPath.
                bool downloadInProgress = azureStorage.IsDownloadInProgress(m.ModuleID!, "Module", moduleFile);

                if (downloadInProgress)
                {
                    // Get current download progress and restore state
                    double currentProgress = azureStorage.GetCurrentProgress(m.ModuleID!, "Module", moduleFile);
                    // Restores the bar at the service's current progress, so a download started
                    // earlier shows where it stands.
                    m.Progress = currentProgress;
                    m.ButtonText = "Downloading...";
                    m.IsButtonEnabled = false;
                    m.IsProgressVisible = true;
                    m.IsDownloadVisible = true;
                    m.IsInstallVisible = false;
                    m.IsUpdateVisible = false;
                    m.IsUninstallVisible = false;
                }
                else if (_hubModuleManagementRepository?.CheckModuleUpdateStatus(m.ModuleID) == "Downloading...")
                {
                    // Backup check from database status
                    m.ButtonText = "Downloading...";
                    m.IsButtonEnabled = false;
                    m.IsProgressVisible = true;
                    m.IsDownloadVisible = true;
                    m.IsInstallVisible = false;
                    m.IsUpdateVisible = false;
                    m.IsUninstallVisible = false;
                }
                else if (!File.Exists(downloadPath) && !Directory.Exists(installationPath))
                {
                    // Module not downloaded and not installed
                    m.ButtonText = "Download";
                    m.IsButtonEnabled = true;
                    m.IsProgressVisible = false;
                    m.IsDownloadVisible = true;
                    m.IsInstallVisible = false;
                    m.IsUpdateVisible = false;
                    m.IsUninstallVisible = false;
                }
                else if (File.Exists(downloadPath) && !Directory.Exists(installationPath))
                {
                    // Module downloaded but not installed
                    m.ButtonText = "Install";
                    m.IsButtonEnabled = true;
                    m.IsProgressVisible = false;
                    m.IsDownloadVisible = false;
                    m.IsInstallVisible = true;
                    m.IsUpdateVisible = false;
                    m.IsUninstallVisible = false;
                }
                else if (_hubModuleManagementRepository?.CheckModuleUpdateStatus(m.ModuleID) == "Need to download (new update available)")
                {
                    // Module installed but update available
                    m.ButtonText = "Update";
                    m.IsButtonEnabled = true;
                    m.IsProgressVisible = false;
                    m.IsDownloadVisible = false;
                    m.IsInstallVisible = false;
                    m.IsUpdateVisible = true;
                    m.IsUninstallVisible = false;
                }
                else if (Directory.Exists(installationPath))
                {
                    // Module is fully installed
                    m.ButtonText = "Uninstall";
                    m.IsButtonEnabled = true;
                    m.IsProgressVisible = false;
                    m.IsDownloadVisible = false;
                    m.IsInstallVisible = false;
                    m.IsUpdateVisible = false;
                    m.IsUninstallVisible = true;
                }
            }
            catch (Exception)
            {
                // Keep default state if file system check fails
            }
        }

        /// <summary>
        /// Always starts from the full ModulesData, so filters never stack on an earlier result.
        /// The search is a case-insensitive substring match on Title and is skipped when the text
        /// is blank or whitespace. The status filter reads each module's visibility flags as they
        /// are at this moment; later flag changes do not re-filter. If a step throws, the catch
        /// keeps the previous FilteredItems and page.
        /// </summary>
        private void ApplyFilter()
        {
            try
            {
                // Deferred query; the Where clauses run only when the new ObservableCollection
                // enumerates it.
                var filteredData = ModulesData.AsEnumerable();

                // Apply search filter
                if (!string.IsNullOrWhiteSpace(_searchText))
                {
                    filteredData = filteredData.Where(m =>
                        m.Title!.Contains(_searchText, StringComparison.OrdinalIgnoreCase));
                }

                // Apply status filter
                filteredData = _statusFilter switch
                {
                    "Download" => filteredData.Where(m => m.IsDownloadVisible),
                    "Install" => filteredData.Where(m => m.IsInstallVisible),
                    "Update" => filteredData.Where(m => m.IsUpdateVisible),
                    "Uninstall" => filteredData.Where(m => m.IsUninstallVisible),
                    _ => filteredData // "All" or any other case shows all modules
                };

                // Update only the FilteredItems - don't replace the main ModulesData
                FilteredItems = new ObservableCollection<Module>(filteredData);

                // Reset to first page when filter changes
                _currentPage = 1;
                // Don't raise property change for ModulesData - it should stay as all modules

                this.RaisePropertyChanged(nameof(TotalCount));
                // The page was reset through the field, so the view is told about it here by hand.
                // TotalCount is raised just before, because FilteredItems has been replaced.
                this.RaisePropertyChanged(nameof(CurrentPage));
                // Re-slices from page 1 of the new FilteredItems.
                UpdatePagination();
            }
            catch (Exception)
            {
                // Filter applying fallback - keep current state
            }
        }

        /// <summary>
        /// A page past the end gives an empty PagedData rather than an error. For example, page 2
        /// skips 20 items and takes the next 20.
        /// </summary>
        private void UpdatePagination()
        {
            try
            {
                // Update PagedData with current page from filtered results
                PagedData = new ObservableCollection<Module>(FilteredItems
                    .Skip((_currentPage - 1) * PageSize)
                    .Take(PageSize));

                // The range text depends on the page and the filtered count, so it is raised after
                // every re-slice.
                this.RaisePropertyChanged(nameof(CurrentRangeText));
            }
            catch (Exception)
            {
                // Pagination update fallback - keep current state
            }
        }

        private void NextPage()
        {
            try
            {
                // Advances only when items lie past the current page. With 40 items on page 2, 40
                // < 40 is false and the page stays; with 41 items it moves to page 3.
                if (_currentPage * PageSize < TotalCount)
                {
                    // Goes through the setter, which calls UpdatePagination.
                    CurrentPage++;
                }
            }
            catch (Exception)
            {
                // Next page fallback - no action needed
            }
        }

        private void PreviousPage()
        {
            try
            {
                // Stops at page 1, so the page never drops below one.
                if (_currentPage > 1)
                {
                    CurrentPage--;
                }
            }
            catch (Exception)
            {
                // Previous page fallback - no action needed
            }
        }

        /// <summary>
        /// Steps only the view-level button, not any Module: Download goes to Install, and Install
        /// goes to Update. At "Update" no branch matches, so the state stays until ExecuteUninstall
        /// resets it.
        /// </summary>
        private void ExecutePrimaryAction()
        {
            try
            {
                // Handle the button actions based on current state
                if (PrimaryButtonText == "Download")
                {
                    PrimaryButtonText = "Install";
                    PrimaryButtonBackground = "#FF7F50"; // Coral color
                    IsUninstallVisible = false;
                }
                else if (PrimaryButtonText == "Install")
                {
                    PrimaryButtonText = "Update";
                    PrimaryButtonBackground = "#32CD32"; // Green color
                    IsUninstallVisible = true;
                }
            }
            catch (Exception)
            {
                // Primary action fallback - no action needed
            }
        }

        /// <summary>
        /// Returns the view-level button to its starting Download state.
        /// </summary>
        private void ExecuteUninstall()
        {
            try
            {
                PrimaryButtonText = "Download"; // Reset to initial state
                PrimaryButtonBackground = "#FF6347"; // Tomato color
                IsUninstallVisible = false;
            }
            catch (Exception)
            {
                // Uninstall action fallback - no action needed
            }
        }
        /// <summary>
        /// Assigns the field directly, so no change notification is raised, and FilteredItems and
        /// PagedData keep their old contents until something re-filters. The fallback load here
        /// takes no lock and does not set _isCacheInitialized.
        /// </summary>
        public void GetModules()
        {
            try
            {
                // Try memory cache first, then database
                if (_cachedModulesData != null)
                {
                    _modules = new ObservableCollection<Module>(_cachedModulesData);
                }
                else
                {
                    LoadModulesIntoCache();
                    _modules = new ObservableCollection<Module>(_cachedModulesData);
                }
            }
            catch (Exception)
            {
                // GetModules fallback - continue without refreshing
            }
        }

        /// <summary>
        /// Refreshes download progress for all modules by checking Azure storage status
        /// </summary>
        public async void RefreshDownloadProgress()
        {
            try
            {
                await Task.Run(() =>
                {
                    var azureStorage = new AzureStorageService();
                    foreach (var module in ModulesData)
                    {
                        try
                        {
                            // The installer name, such as "M1.exe", is used below to build the
                            // paths of the finished and the partial file.
                            var moduleFile = module.ModuleID + ".exe";
                            // Progress is looked up by module ID alone, unlike the three-argument
                            // call in UpdateModuleButtonStateFromFileSystem.
                            var currentProgress = azureStorage.GetModuleProgress(module.ModuleID!);
                            if (currentProgress > 0)
                            {
                                // Module properties feed bindings, so they are changed on the UI
                                // thread. currentProgress is declared inside the loop, so each
                                // posted action keeps its own module's value.
                                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                                {
                                    try
                                    {
                                        // A partial download of "M1.exe" would be "M1.exe.tmp" in
                                        // the downloads folder.
                                        var tempFile = Path.Combine(AppState.DownloadsPath!, moduleFile + ".tmp");
                                        var completedFile = Path.Combine(AppState.DownloadsPath!, moduleFile);

                                        // If download completed but no .tmp file (completed and renamed)
                                        if (File.Exists(completedFile) && !File.Exists(tempFile))
                                        {
                                            module.Progress = 0;
                                            module.IsProgressVisible = false;
                                            module.ButtonText = "Install";
                                            module.IsButtonEnabled = true;
                                            module.IsDownloadVisible = false;
                                            module.IsInstallVisible = true;
                                            module.IsUpdateVisible = false;
                                            module.IsUninstallVisible = false;
                                        }
                                        // If progress is 100%, reset to clean state (for backup in case extension check fails)
                                        else if (currentProgress >= 100.0)
                                        {
                                            module.Progress = 100;
                                            module.IsProgressVisible = true;

                                            // Reset to install state after a brief moment
                                            _ = Task.Run(async () =>
                                            {
                                                // The delayed reset runs whether or not the module's
                                                // state changed during the wait.
                                                await Task.Delay(1000); // Brief delay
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
                                                });
                                            });
                                        }
                                        else
                                        {
                                            // Update UI with current progress only if progress is meaningful
                                            module.Progress = currentProgress;
                                            module.ButtonText = "Downloading...";
                                            module.IsButtonEnabled = false;
                                            module.IsProgressVisible = true;
                                            module.IsDownloadVisible = true;
                                            module.IsInstallVisible = false;
                                            module.IsUpdateVisible = false;
                                            module.IsUninstallVisible = false;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        // UI update fallback - continue without updating UI
                                    }
                                }, Avalonia.Threading.DispatcherPriority.Background);
                            }
                        }
                        catch (Exception)
                        {
                            // Module progress refresh fallback - continue with next module
                        }
                    }
                });
            }
            catch (Exception)
            {
                // RefreshDownloadProgress fallback - no action needed
            }
        }
    }
}
