/*
 * Backs a paged, searchable list of practicals whose action buttons follow the install state of
 * each practical's module. The constructor resolves repositories from App.ServiceProvider,
 * rebuilds each incoming practical from repository data and sets its button flags in
 * SetInitialButtonState. The results go into _practical, the master list. SearchText filters
 * _practical into FilteredItems, and UpdatePagination slices FilteredItems into PagedData one page
 * at a time; both the SearchText and CurrentPage setters lead into that slice.
 * RefreshDownloadProgress later polls download progress on a worker thread and posts button
 * changes back to the UI thread. The popup is opened through popmsg or Showpopup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Avalonia.Threading;
using LiteDB;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using System.Reactive;
using Evbetro.Hub.Models;
using Evbetro.Hub.Services;
using Evbetro.Hub.Repository;
using Evbetro.Hub.Utility;
using static Evbetro.Hub.Repository.ModuleRepository;
using Evbetro.HubSynchronization.LiteDbModel;
 
namespace Evbetro.Hub.ViewModels
{
	 public class PracticalViewModel : ReactiveObject
    {
        /// <summary>
        /// Rows per page, shared by the Skip/Take slice in UpdatePagination, the numbers in
        /// CurrentRangeText and the bound check in NextPage.
        /// </summary>
        private const int PageSize = 10;
        /// <summary>
        /// Master list built once in the constructor; every filter pass starts again from it, so
        /// clearing the search brings back the full list.
        /// </summary>
        private readonly ObservableCollection<Practical> _practical;
        /// <summary>
        /// Null until the first UpdatePagination call, which the constructor makes.
        /// </summary>
        private ObservableCollection<Practical> _pagedData;
        private readonly PracticalRepository _practicalRepository;
        private readonly ModuleRepository _moduleRepository;
        private readonly HubModuleManagementRepository _hubModuleManagementRepository;
        private readonly PackageRepository _packageRepository;

        // Popup properties
        private bool _isPopupOpen;
        /// <summary>
        /// The popup and loading-overlay properties raise through OnPropertyChanged below, while
        /// the package and topic properties use RaiseAndSetIfChanged.
        /// </summary>
        public bool IsPopupOpen
        {
            get => _isPopupOpen;
            set
            {
                if (_isPopupOpen != value)
                {
                    _isPopupOpen = value;
                    OnPropertyChanged(nameof(IsPopupOpen));
                }
            }
        }

        private string _popuptext;
        public string Popuptext
        {
            get => _popuptext;
            set
            {
                if (_popuptext != value)
                {
                    _popuptext = value;
                    OnPropertyChanged(nameof(Popuptext));
                }
            }
        }

        // Loading overlay properties
        private bool _isLoadingOverlayVisible;
        public bool IsLoadingOverlayVisible
        {
            get => _isLoadingOverlayVisible;
            set
            {
                if (_isLoadingOverlayVisible != value)
                {
                    _isLoadingOverlayVisible = value;
                    OnPropertyChanged(nameof(IsLoadingOverlayVisible));
                }
            }
        }

        /// <summary>
        /// Default text shown on the overlay until a caller sets another message.
        /// </summary>
        private string _loadingMessage = "Processing...";
        public string LoadingMessage
        {
            get => _loadingMessage;
            set
            {
                if (_loadingMessage != value)
                {
                    _loadingMessage = value;
                    OnPropertyChanged(nameof(LoadingMessage));
                }
            }
        }

        private string _loadingStatusMessage = "";
        public string LoadingStatusMessage
        {
            get => _loadingStatusMessage;
            set
            {
                if (_loadingStatusMessage != value)
                {
                    _loadingStatusMessage = value;
                    OnPropertyChanged(nameof(LoadingStatusMessage));
                }
            }
        }

        private double _loadingProgress;
        public double LoadingProgress
        {
            get => _loadingProgress;
            set
            {
                // Changes smaller than 0.001 are treated as equal, so tiny progress steps do not
                // raise a change notification.
                if (Math.Abs(_loadingProgress - value) > 0.001)
                {
                    _loadingProgress = value;
                    OnPropertyChanged(nameof(LoadingProgress));
                }
            }
        }

        private bool _showLoadingProgress;
        public bool ShowLoadingProgress
        {
            get => _showLoadingProgress;
            set
            {
                if (_showLoadingProgress != value)
                {
                    _showLoadingProgress = value;
                    OnPropertyChanged(nameof(ShowLoadingProgress));
                }
            }
        }

        private string _packageId = string.Empty;
        public string PackageId
        {
            get => _packageId;
            set => this.RaiseAndSetIfChanged(ref _packageId, value);
        }

        private string _packageName = string.Empty;
        public string PackageName
        {
            get => _packageName;
            set => this.RaiseAndSetIfChanged(ref _packageName, value);
        }

        private string _topicName = string.Empty;
        public string TopicName
        {
            get => _topicName;
            set => this.RaiseAndSetIfChanged(ref _topicName, value);
        }

        private string _topicId = string.Empty;
        public string TopicId
        {
            get => _topicId;
            set => this.RaiseAndSetIfChanged(ref _topicId, value);
        }
		
		   /// <summary>
		   /// Same effect as Showpopup: sets the text first, then opens the popup, so the popup
		   /// shows with its message already in place.
		   /// </summary>
		   public void popmsg(string msg)
        {
            Popuptext = msg;
            IsPopupOpen = true;
        }

        /// <summary>
        /// Built from PackageName and TopicName, e.g. "Core &gt; Wiring Practical List". A change
        /// notification for it is raised only from the SelectedPackage setter.
        /// </summary>
        public string Breadcrumb => $"{PackageName} > {TopicName} Practical List";

        public ObservableCollection<Package> Packages { get; } = new();

        public ReactiveCommand<Unit, Unit> BackCommand { get; }

        /// <summary>
        /// Needs App.ServiceProvider to be built already; GetRequiredService throws if any of the
        /// four repositories is not registered.
        /// </summary>
        public PracticalViewModel(IEnumerable<Practical> practicals)
        {
            _practicalRepository = App.ServiceProvider.GetRequiredService<PracticalRepository>();
            _moduleRepository = App.ServiceProvider.GetRequiredService<ModuleRepository>();
            _hubModuleManagementRepository = App.ServiceProvider.GetRequiredService<HubModuleManagementRepository>();
            _packageRepository = App.ServiceProvider.GetRequiredService<PackageRepository>();

            // Transform the data for display
            ObservableCollection<Practical> displayPracticals = new ObservableCollection<Practical>();
            // Sorted by Order here, so the master list, every filtered list and every page keep
            // that order.
            foreach (var item in practicals.OrderBy(p => p.Order))
            {
                // Each input practical is looked up again by ID, and ones the repository does not
                // return are dropped. The stored record supplies only the module reference; title,
                // description and order come from the input item.
                var practical = _practicalRepository.GetPracticalById(item.PracticalID);
                if (practical != null)
                {
                    var module = _moduleRepository.GetModuleByID(practical.Module);
                    
                    // Holds the module ID, or an empty string when no module is found, so the
                    // search filter can call Contains on Module without a null check.
                    var displayItem = new Practical
                    {
                        PracticalID = item.PracticalID,
                        Title = item.Title,
                        Description = item.Description,
                        Order = item.Order,
                        Module = module?.ModuleID ?? ""  // Store module ID instead of name
                    };

                    // Set initial button state based on module existence
                    SetInitialButtonState(displayItem, module);
                    displayPracticals.Add(displayItem);
                }
            }
            // Copies the built list; _practical is not reassigned after this.
            _practical = new ObservableCollection<Practical>(displayPracticals);
            
            // Starts unfiltered, so the first page shows the first PageSize practicals.
            FilteredItems = new ObservableCollection<Practical>(_practical);
            NextPageCommand = ReactiveCommand.Create(NextPage);
            PreviousPageCommand = ReactiveCommand.Create(PreviousPage);
            BackCommand = ReactiveCommand.Create(ExecuteBack);
            // Fills PagedData for page 1 and raises CurrentRangeText.
            UpdatePagination();
        }
		
		  /// <summary>
		  /// Raises BackRequested; an exception thrown by a handler is caught here, so it does not
		  /// reach the command.
		  /// </summary>
		  private void ExecuteBack()
        {
            try
            {
                BackRequested?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                
            }
        }

         public event EventHandler BackRequested;

       
        /// <summary>
        /// Picks one primary button for a practical from its module's state. It checks, in order: a
        /// running download reported by CheckModuleUpdateStatus, then whether the installer file
        /// exists in the downloads folder, then whether the extracted module folder exists. All
        /// visibility flags are cleared first, so only the flags of the chosen branch end up true.
        /// </summary>
        private void SetInitialButtonState(Practical practical, Module module)
        {
            // Reset all visibility flags
            practical.IsDownloadVisible = false;
            practical.IsInstallVisible = false;
            practical.IsUpdateVisible = false;
            practical.IsUninstallVisible = false;
            practical.IsLaunchVisible = false;
            practical.IsButtonEnabled = true;
            practical.Progress = 0;

            // A practical whose module ID did not resolve can only be downloaded.
            if (module == null)
            {
                // Module doesn't exist, show Download button
                practical.IsDownloadVisible = true;
                practical.ButtonText = "Download";
            }
            else
            {
                // Check if module exists in downloads
                var installerPath = Path.Combine(AppState.DownloadsPath, $"{module.ModuleID}.exe");
                // Installer at <DownloadsPath>/<ModuleID>.exe and extracted module at
                // <ModuleInstallationPath>/<ModuleID>; the branches below compare these two paths.
                var moduleExtractPath = Path.Combine(AppState.ConfigurationSettings.ModuleInstallationPath, module.ModuleID);
                
                // Get current update status
                var updateStatus = _hubModuleManagementRepository?.CheckModuleUpdateStatus(module.ModuleID);

                // If currently downloading, show Downloading state
                if (updateStatus == "Downloading...")
                {
                    // The Downloading status is tested before any file check, so a download in
                    // progress wins even when older files are on disk; the button stays visible
                    // but disabled to show the text.
                    practical.ButtonText = "Downloading...";
                    practical.IsButtonEnabled = false;
                    practical.IsDownloadVisible = true; // Show the button (even if disabled) to display the "Downloading..." text
                }
                // If module not downloaded, show Download button
                else if (!File.Exists(installerPath) && !Directory.Exists(moduleExtractPath))
                {
                    // Neither the installer nor the extracted folder exists.
                    practical.IsDownloadVisible = true;
                    practical.ButtonText = "Download";
                }
                // If downloaded but not installed, show Install button
                else if (File.Exists(installerPath) && !Directory.Exists(moduleExtractPath))
                {
                    // The installer was downloaded but has not been extracted yet.
                    practical.IsInstallVisible = true;
                    practical.ButtonText = "Install";
                }
                // If installed, check if update is needed
                else if (Directory.Exists(moduleExtractPath))
                {
                    // The extracted folder exists, whether or not the installer is still there.
                    // Only the "new update available" status switches Uninstall to Update, and
                    // Launch is offered in both cases.
                    if (updateStatus == "Need to download (new update available)")
                    {
                        practical.IsUpdateVisible = true;
                        practical.IsLaunchVisible = true;
                        practical.ButtonText = "Update";
                    }
                    else
                    {
                        practical.IsUninstallVisible = true;
                        practical.IsLaunchVisible = true;
                        practical.ButtonText = "Uninstall";
                    }
                }
                else
                {
                    // Fallback case
                    practical.IsDownloadVisible = true;
                    practical.ButtonText = "Download";
                }
            }
        }

        /// <summary>
        /// ApplyFilter replaces this with a new collection on each call; TotalCount and
        /// UpdatePagination read whichever instance is current.
        /// </summary>
        public ObservableCollection<Practical> FilteredItems { get; private set; }
        public ObservableCollection<Practical> PagedData 
        { 
            // Returns a fresh empty collection instead of null before the first pagination.
            get => _pagedData ?? new ObservableCollection<Practical>(); 
            private set => this.RaiseAndSetIfChanged(ref _pagedData, value);
        }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set
            {
                // The filter runs on every set, even when the text is unchanged, and it moves back
                // to page 1.
                this.RaiseAndSetIfChanged(ref _searchText, value);
                ApplyFilter();
            }
        }
        

        private int _currentPage = 1;
        /// <summary>
        /// Counts the filtered items, not the full list, so paging stops at the end of the search
        /// results.
        /// </summary>
        public int TotalCount => FilteredItems.Count;

        public int CurrentPage
        {
            get => _currentPage;
            set
            {
                // No range check here; NextPage and PreviousPage keep the page within bounds
                // before they change it.
                this.RaiseAndSetIfChanged(ref _currentPage, value);
                UpdatePagination();
            }
        }

        /// <summary>
        /// The one-based range of the current page. With 23 filtered items, page 2 gives "11 - 20
        /// of 23" and page 3 gives "21 - 23 of 23".
        /// </summary>
        public string CurrentRangeText => $"{(_currentPage - 1) * PageSize + 1} - {Math.Min(_currentPage * PageSize, TotalCount)} of {TotalCount}";

        public ReactiveCommand<Unit, Unit> NextPageCommand { get; }
        public ReactiveCommand<Unit, Unit> PreviousPageCommand { get; }

        private void ApplyFilter()
        {
            // Matches case-insensitively on the title or the module ID. Whitespace-only text
            // counts as no filter and copies the whole master list.
            FilteredItems = string.IsNullOrWhiteSpace(_searchText)
                ? new ObservableCollection<Practical>(_practical)
                : new ObservableCollection<Practical>(_practical.Where(m =>
                    m.Title.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ||
                    m.Module.Contains(_searchText, StringComparison.OrdinalIgnoreCase)));

            // Sets the field, not CurrentPage, so UpdatePagination runs only once, on the next
            // line.
            _currentPage = 1;
            UpdatePagination();
        }

        private void UpdatePagination()
        {
            // Page 3 skips (3 - 1) * 10 = 20 items and takes up to 10, so 23 items leave 3 on that
            // page.
            PagedData = new ObservableCollection<Practical>(FilteredItems
                .Skip((_currentPage - 1) * PageSize)
                .Take(PageSize));

            // CurrentRangeText is computed, so it has to be raised by hand after each page or
            // filter change.
            this.RaisePropertyChanged(nameof(CurrentRangeText));
        }

        private void NextPage()
        {
            // Moves on only while items remain past the current page: 23 items on page 2 gives 20
            // < 23, so it goes to page 3; 20 items on page 2 gives 20 < 20, so it stays.
            if (_currentPage * PageSize < TotalCount)
                CurrentPage++;
        }

        private void PreviousPage()
        {
            // Stops at page 1, so CurrentPage never drops below 1 through this command.
            if (_currentPage > 1)
                CurrentPage--;
        }

        /// <summary>
        /// Declared alongside ReactiveObject's own notification; OnPropertyChanged raises both, so
        /// a listener on either one sees these changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Raises the ReactiveUI notification first, then this class's PropertyChanged event, with
        /// the same property name.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.RaisePropertyChanged(propertyName);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private Package _selectedPackage;
        public Package SelectedPackage
        {
            get => _selectedPackage;
            set
            {
                // No equality check: every assignment raises SelectedPackage and Breadcrumb, even
                // when the same package is assigned again.
                _selectedPackage = value;
                OnPropertyChanged(nameof(SelectedPackage));
                OnPropertyChanged(nameof(Breadcrumb));
            }
        }

        public string BreadcrumbPath
        {
            get
            {
                // With no package selected the path is an empty string.
                if (SelectedPackage == null) return string.Empty;
                
                var path = new List<string>();
                var current = SelectedPackage;
                
                while (current != null)
                {
                    path.Add(current.Title);
                    current = null;
                }
                
                path.Reverse();
                return string.Join(" > ", path);
            }
        }

        /// <summary>
        /// Sets the text before opening the popup, so the popup shows with its message already in
        /// place.
        /// </summary>
        public void Showpopup(string message)
        {
            Popuptext = message;
            IsPopupOpen = true;
        }

        /// <summary>
        /// Runs the module lookups and progress queries on a thread-pool thread, so they do not
        /// block the UI. Being async void, it returns to its caller at the first await, and nothing
        /// outside can await it.
        /// </summary>
        public async void RefreshDownloadProgress()
        {
            try
            {
                await Task.Run(() =>
                {
                    // A new storage service and fresh repository lookups for each refresh; nothing
                    // from the constructor's instances is used inside the worker.
                    var storageService = new AzureStorageService();
                    var practicalRepository = App.ServiceProvider.GetRequiredService<PracticalRepository>();
                    var moduleRepository = App.ServiceProvider.GetRequiredService<ModuleRepository>();

                    // Only the currently filtered practicals are refreshed. A failure for one of
                    // them is caught inside the loop, so the rest are still checked.
                    foreach (var practical in FilteredItems)
                    {
                        try
                        {
                            var practicalObj = practicalRepository.GetPracticalById(practical.PracticalID);
                            var module = moduleRepository.GetModuleByID(practicalObj.Module);

                            if (module != null)
                            {
                                // Check if module is being downloaded
                                var currentProgress = storageService.GetModuleProgress(module.ModuleID);
                                
                                // A progress of zero or less leaves the button state from
                                // SetInitialButtonState as it is.
                                if (currentProgress > 0)
                                {
                                    // Update UI on main thread
                                    Dispatcher.UIThread.Post(() =>
                                    {
                                        try
                                        {
                                            // Runs through Dispatcher.UIThread.Post at Background
                                            // priority, because these bound properties are changed
                                            // from the worker thread.
                                            practical.Progress = currentProgress;
                                            
                                            // Progress 1–99 locks the row into the disabled
                                            // Downloading state; 100 or more means the installer
                                            // is complete, so Install is offered, e.g. 42 shows
                                            // Downloading and 100 shows Install.
                                            if (currentProgress < 100)
                                            {
                                                practical.ButtonText = "Downloading...";
                                                practical.IsButtonEnabled = false;
                                                practical.IsDownloadVisible = true;
                                                practical.IsInstallVisible = false;
                                                practical.IsUpdateVisible = false;
                                                practical.IsUninstallVisible = false;
                                                practical.IsLaunchVisible = false;
                                            }
                                            else if (currentProgress >= 100)
                                            {
                                                // Matches SetInitialButtonState's
                                                // installer-present-but-not-extracted case, but is
                                                // set from the progress value instead of the file
                                                // system.
                                                practical.ButtonText = "Install";
                                                practical.IsButtonEnabled = true;
                                                practical.IsDownloadVisible = false;
                                                practical.IsInstallVisible = true;
                                                practical.IsUpdateVisible = false;
                                                practical.IsUninstallVisible = false;
                                                practical.IsLaunchVisible = false;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                        }
                                    }, DispatcherPriority.Background);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }
    }
}
