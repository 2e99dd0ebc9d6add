/*
 * Builds the dashboard's home state. On construction it turns the active packages from the package
 * repository into AreaGroup cards, one per area sorted by area title, each holding one
 * PackageViewModel per speciality sorted by speciality title. Area and speciality titles are
 * fetched once per ID and cached for the duration of the load. The view model also exposes the
 * version text, the signed-in user's name, the client logo, a selected option and a selected
 * package with its breadcrumb. Each AreaGroup keeps a reference back here, and expanding one
 * through its setter calls OnAreaGroupExpanded, which collapses all the others.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Evbetro.Hub.Repository;
using Evbetro.Hub.Utility;
using Evbetro.Hub.Views;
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
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace Evbetro.Hub.ViewModels
{
    public class DashboardHomeViewModel : ViewModelBase
    {
        private readonly PackageRepository _packageRepository;
        private readonly AreaRepository _areaRepository;
        private readonly SpecialityRepository _specialityRepository;

        private Package _selectedPackage;
        private UserControl _mainContentView;
        private Bitmap _clientLogoBitmap;
        
        public ObservableCollection<PackageViewModel> Packages { get; set; }

        /// <summary>
        /// This event is separate from the one ReactiveObject raises. SelectedPackage notifies
        /// through it and through the ReactiveUI path, while RaiseAndSetIfChanged properties notify
        /// only through the ReactiveUI path.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// [CallerMemberName] fills in the caller's name when no argument is passed;
        /// SelectedPackage passes its names explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            this.RaisePropertyChanged(propertyName);
        }
        /// <summary>
        /// A plain auto-property, so changing it raises no change notification.
        /// </summary>
        public bool IsPopupOpen { get; set; }

        private readonly Version _appVersion = Assembly.GetExecutingAssembly().GetName().Version;

        public ObservableCollection<AreaGroup> AreaGroups { get; } = new ObservableCollection<AreaGroup>();

        /// <summary>
        /// App.ServiceProvider must already be built. The groups load synchronously, so
        /// constructing this view model runs the repository reads on the calling thread.
        /// </summary>
        public DashboardHomeViewModel()
        {
            // Initialize collections
            Packages = new ObservableCollection<PackageViewModel>();
            
            // Resolve repositories
            _packageRepository = App.ServiceProvider.GetRequiredService<PackageRepository>();
            _areaRepository = App.ServiceProvider.GetRequiredService<AreaRepository>();
            _specialityRepository = App.ServiceProvider.GetRequiredService<SpecialityRepository>();

            LoadPackages();
        }

        private void LoadPackages()
        {
            var allPackages = _packageRepository.GetAllPackages();
            // A null result leaves AreaGroups empty.
            if (allPackages != null)
            {
                // Build area cache: AreaId -> Area Title
                var areaCache = new Dictionary<string, string>();

                // First, cache all distinct AreaIds from packages
                var distinctAreaIds = allPackages
                    .Where(p => !string.IsNullOrEmpty(p.AreaId) && p.IsActive)
                    .Select(p => p.AreaId);

                // distinctAreaIds is not de-duplicated, so the ContainsKey check keeps each area
                // to one repository lookup. An area the repository cannot find is cached as
                // "Unknown Area".
                foreach (var areaId in distinctAreaIds)
                {
                    if (!areaCache.ContainsKey(areaId))
                    {
                        var area = _areaRepository.GetAreaById(areaId);
                        areaCache[areaId] = area?.Title ?? "Unknown Area";
                    }
                }

                // Build speciality cache: SpecialityId -> Speciality Title
                var specialityCache = new Dictionary<string, string>();

                // Group packages by AreaId only
                var groupedByArea = allPackages
                    .Where(p => !string.IsNullOrEmpty(p.AreaId) && p.IsActive)
                    .GroupBy(p => p.AreaId)
                    .OrderBy(g => areaCache.ContainsKey(g.Key) ? areaCache[g.Key] : "Unknown Area");

                // The OrderBy is deferred and only runs when this loop starts, after areaCache is
                // filled, so groups come out sorted by area title.
                foreach (var areaGroup in groupedByArea)
                {
                    var areaId = areaGroup.Key;
                    // Indexing cannot miss, because every key here passed the same filter as the
                    // caching loop above.
                    var areaName = areaCache[areaId];

                    // Get all distinct SpecialityIds from packages in this area
                    var distinctSpecialityIds = areaGroup
                        .Where(p => !string.IsNullOrEmpty(p.SpecialityId))
                        .Select(p => p.SpecialityId)
                        .Distinct()
                        .ToList();

                    // Pre-cache all speciality names for this area
                    foreach (var specialityId in distinctSpecialityIds)
                    {
                        // specialityCache lasts for the whole load, so a speciality shared by
                        // several areas is fetched once. Packages without a SpecialityId add no
                        // entry, so an area whose packages all lack one still gets an empty card.
                        if (!specialityCache.ContainsKey(specialityId))
                        {
                            var speciality = _specialityRepository.GetSpecialityById(specialityId);
                            specialityCache[specialityId] = speciality?.Title ?? "Unknown Speciality";
                        }
                    }

                    // Example: in area A1, S2 titled "Imaging" and S1 titled "Echo" come out as
                    // Echo, then Imaging.
                    var sortedSpecialityIds = distinctSpecialityIds
                        .OrderBy(id => specialityCache.ContainsKey(id) ? specialityCache[id] : "Unknown Speciality")
                        .ToList();

                    // Passing this links the card to OnAreaGroupExpanded for one-at-a-time
                    // expansion.
                    var areaGroupViewModel = new AreaGroup(this)
                    {
                        AreaName = areaName,
                        Packages = new ObservableCollection<PackageViewModel>()
                    };

                    foreach (var specialityId in sortedSpecialityIds)
                    {
                        // Each entry stands for an area–speciality pair rather than a stored
                        // package. Its id joins both IDs, e.g. "A1_S1", and its title and
                        // speciality both hold the speciality title.
                        var specialityName = specialityCache[specialityId];

                        // Create a PackageViewModel for each speciality
                        var packageViewModel = new PackageViewModel(
                            id: $"{areaId}_{specialityId}",
                            title: specialityName,
                            description: $"Speciality",
                            image: null,
                            area: areaName,
                            speciality: specialityName,
                            order: 0,
                            children: null
                        );

                        areaGroupViewModel.Packages.Add(packageViewModel);
                    }

                    AreaGroups.Add(areaGroupViewModel);
                }
            }
        }

        public string VersionText
        {
            get
            {
                var v = _appVersion;
                return $"Version {v?.Major}.{v?.Minor}.{v?.Build}";
            }
        }

        private string _optSelected="Home";
        public string OptSelected
        {
            get => _optSelected;
            set => this.RaiseAndSetIfChanged(ref _optSelected, value);
        }

        public void SelectOption(string option)
        {
            this.OptSelected = option;
        }

        public Package SelectedPackage
        {
            get => _selectedPackage;
            set
            {
                // There is no equality check, so every assignment, even of the same package,
                // notifies SelectedPackage and the derived BreadcrumbPath, which has no field of
                // its own.
                _selectedPackage = value;
                OnPropertyChanged(nameof(SelectedPackage));
                OnPropertyChanged(nameof(BreadcrumbPath));
            }
        }

        public ReactiveCommand<Unit, Unit> NavigateToPackageCommand { get; }

        public UserControl MainContentView
        {
            get => _mainContentView;
            set => this.RaiseAndSetIfChanged(ref _mainContentView, value);
        }

        public string BreadcrumbPath
        {
            get
            {
                if (SelectedPackage == null)
                    return string.Empty;

                var segments = new List<string>();
                Package current = SelectedPackage;

                // current is cleared after the first title is added, so the loop runs once and the
                // path is just the selected package's title, e.g. "Cardiology".
                while (current != null)
                {
                    segments.Add(current.Title);
                    current = null;
                }

                segments.Reverse(); // Root first

                return string.Join(" > ", segments);
            }
        }
        public string LoginUser
        {
            get
            {
                if (AppState.Instance.CurrentUser == null)
                {
                    return "Guest";
                }
                else
                {
                    // A missing FullName or name part reads as empty.
                    return AppState.Instance.CurrentUser?.FullName?.FirstName + " " + AppState.Instance.CurrentUser?.FullName?.LastName;
                }
            }
        }

        /// <summary>
        /// Expands all AreaGroup cards
        /// </summary>
        public void ExpandAll()
        {
            // Each assignment goes through the IsExpanded setter, which calls OnAreaGroupExpanded
            // and collapses the others. With groups A, B and C, the loop ends with only C
            // expanded.
            foreach (var areaGroup in AreaGroups)
            {
                areaGroup.IsExpanded = true;
            }
        }

        /// <summary>
        /// Collapses all AreaGroup cards
        /// </summary>
        public void CollapseAll()
        {
            // Setting false through the setter does not call back here, so every group ends
            // closed.
            foreach (var areaGroup in AreaGroups)
            {
                areaGroup.IsExpanded = false;
            }
        }

        /// <summary>
        /// Handles the "one-at-a-time" behavior for area group expansion.
        /// Only one area group can be expanded at a time.
        /// </summary>
        /// <param name="expandedGroup">The area group that was just expanded</param>
        public void OnAreaGroupExpanded(AreaGroup expandedGroup)
        {
            foreach(var group in AreaGroups)
            {
                // This is a reference comparison. The silent setter still raises IsExpanded so
                // each view updates.
                if(group!= expandedGroup)
                {
                    group.SetIsExpandedSilently(false);
                }
            }
        }

        /// <summary>
        /// The logo is loaded lazily from
        /// LocalApplicationData/EvbetroHub/Assets/Images/Clients/{ClientId}.jpg. When there is no
        /// user, no file or a read error, it returns null and tries again on the next read.
        /// </summary>
        public Bitmap ClientLogoBitmap
        {
            get
            {
                // Once a bitmap is loaded, the field keeps it and it is returned from then on,
                // even if CurrentUser later changes.
                if (_clientLogoBitmap == null)
                {
                    try
                    {
                        var clientId = AppState.Instance.CurrentUser?.ClientId;
                        if (!string.IsNullOrEmpty(clientId))
                        {
                            var logoPath = Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "EvbetroHub", "Assets", "Images", "Clients", $"{clientId}.jpg");
                            if (File.Exists(logoPath))
                            {
                                _clientLogoBitmap = new Bitmap(logoPath);
                            }
                        }
                    }
                    catch
                    {
                        _clientLogoBitmap = null;
                    }
                }
                return _clientLogoBitmap;
            }
        }
    }

    public class AreaGroup : ViewModelBase
    {
        private bool _isExpanded;
        /// <summary>
        /// Null when the group is built without a parent; expanding such a group leaves the other
        /// groups as they are.
        /// </summary>
        private readonly DashboardHomeViewModel _parent;

        public string AreaName { get; set; }
        public ObservableCollection<PackageViewModel> Packages { get; set; }
        
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // Only a real change raises IsExpanded, and only a change to true calls the
                // parent, which collapses every other group.
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    this.RaisePropertyChanged();

                    // If we are expanding, tell the parent to close others
                    if (value == true && _parent != null)
                    {
                        _parent.OnAreaGroupExpanded(this);
                    }
                }
            }
        }

        public ICommand ToggleCommand { get; }

        public AreaGroup(DashboardHomeViewModel parent = null)
        {
            _parent = parent;
            // Toggles through the IsExpanded setter, so opening a card by command also closes the
            // others.
            ToggleCommand = ReactiveCommand.Create(() => { IsExpanded = !IsExpanded; });
        }

        // This "silent" setter updates the value without triggering the logic loop
        public void SetIsExpandedSilently(bool value)
        {
            // Unlike the setter, this never calls the parent, whatever the value.
            if (_isExpanded != value)
            {
                _isExpanded = value;
                this.RaisePropertyChanged(nameof(IsExpanded));
            }
        }
    }
}
