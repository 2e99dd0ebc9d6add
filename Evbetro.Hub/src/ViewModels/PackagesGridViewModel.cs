/*
 * Drives a searchable, filterable package grid. Active packages are mapped once into a static
 * cache that all instances share, guarded by a lock with a double check. RefreshPackages rebuilds
 * the cache, while InvalidateCache only clears it. Every set of SearchText, SelectedSort,
 * SelectedArea or SelectedSpeciality reruns ApplyFiltersAndSort. That method rebuilds
 * FilteredPackages from the cache, collects matching practicals by walking each cached package
 * tree, and then re-raises the count and visibility properties. Exceptions during loading and
 * filtering are caught without being reported.
 */
using Avalonia.Media.Imaging;
using Evbetro.Hub.Repository;
using Evbetro.HubSynchronization.LiteDbModel;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Reactive;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;

namespace Evbetro.Hub.ViewModels
{
    /// <summary>
    /// Describes one matching practical together with its package and its nearest enclosing Topic;
    /// TopicId and TopicTitle stay null when no Topic node lies above it.
    /// </summary>
    public class PracticalSearchResult
    {
        public string? PracticalId { get; set; }
        public string? PracticalTitle { get; set; }
        public string? PackageId { get; set; }
        public string? PackageTitle { get; set; }
        public string? TopicId { get; set; }
        public string? TopicTitle { get; set; }
    }

    public class PackagesGridViewModel : ViewModelBase
    {
        
        /// <summary>
        /// Null means not yet loaded; because the field is static, one load serves every
        /// PackagesGridViewModel instance.
        /// </summary>
        private static ObservableCollection<PackageViewModel>? _cachedAllPackages = null;
        private static readonly object _cacheLock = new object();

        private readonly PackageRepository _packageRepository;

        // === Collections ===
        private readonly ObservableCollection<PackageViewModel> _allPackages;
        public ObservableCollection<PackageViewModel> FilteredPackages { get; } = new();
        public ObservableCollection<PracticalSearchResult> FilteredPracticals { get; } = new();
        /// <summary>
        /// Only the exact string "Title Z-A" selects descending order in ApplyFiltersAndSort; any
        /// other value, including an unknown one, sorts ascending.
        /// </summary>
        public ObservableCollection<string> SortOptions { get; } = new() { "Title A-Z", "Title Z-A" };

        // === Selected Properties ===
        private string _selectedSort = "Title A-Z";
        private string? _selectedArea;
        private string? _selectedSpeciality;
        private string _searchText = string.Empty;

        public string SearchText
        {
            get => _searchText;
            set
            {
                // ApplyFiltersAndSort runs unconditionally after the set, so assigning the same
                // value still refilters.
                this.RaiseAndSetIfChanged(ref _searchText, value);
                ApplyFiltersAndSort();
            }
        }

        public string SelectedSort
        {
            get => _selectedSort;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedSort, value);
                ApplyFiltersAndSort();
            }
        }

        public string? SelectedArea
        {
            get => _selectedArea;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedArea, value);
                ApplyFiltersAndSort();
            }
        }

        public string? SelectedSpeciality
        {
            get => _selectedSpeciality;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedSpeciality, value);
                ApplyFiltersAndSort();
            }
        }

        /// <summary>
        /// For example, a count of 1 reads "1 package found" and 0 reads "0 packages found"; these
        /// values are refreshed only through RaiseSearchPropertyChanges.
        /// </summary>
        public string PackageCountText => $"{FilteredPackages.Count} package{(FilteredPackages.Count == 1 ? "" : "s")} found";
        public string PracticalCountText => $"{FilteredPracticals.Count} practical{(FilteredPracticals.Count == 1 ? "" : "s")} found";
        // Visibility helpers (no XAML converters needed)
        public bool IsNoPackagesVisible => FilteredPackages.Count == 0 && FilteredPracticals.Count == 0;
        public bool IsPracticalsVisible => FilteredPracticals.Count > 0;

        public PackagesGridViewModel()
        {
            _packageRepository = App.ServiceProvider.GetRequiredService<PackageRepository>();



            // Load packages into cache if not already cached (done once per app session)
            if (_cachedAllPackages == null)
            {
                lock (_cacheLock)
                {
                    // Double-check after acquiring lock (another thread might have loaded it)
                    if (_cachedAllPackages == null)
                    {
                        LoadPackagesIntoCache();
                    }
                }
            }
            // Apply initial filter/sort to show packages immediately
            ApplyFiltersAndSort();
        }

        /// <summary>
        /// Always leaves the cache non-null: a null repository result or any exception yields an
        /// empty collection and drops partial work. Both shown callers invoke it while holding
        /// _cacheLock.
        /// </summary>
        private void LoadPackagesIntoCache()
        {
            try
            {
                var allPackagesFromDb = _packageRepository.GetAllPackages();
                if (allPackagesFromDb != null)
                {
                    _cachedAllPackages = new ObservableCollection<PackageViewModel>();
                    var activePackages = allPackagesFromDb.Where(p => p.IsActive);
                    
                    foreach (var package in activePackages)
                    {
                        var packageViewModel = PackageViewModel.FromPackage(package);
                        _cachedAllPackages.Add(packageViewModel);
                    }
                }
                else
                {
                    _cachedAllPackages = new ObservableCollection<PackageViewModel>();
                }
            }
            catch (Exception ex)
            {
                _cachedAllPackages = new ObservableCollection<PackageViewModel>();
            }
        }

        private void LoadPackages()
        {
            try
            {
                var allPackages = _packageRepository.GetAllPackages();
                if (allPackages != null)
                {
                    _allPackages.Clear();
                    foreach (var package in allPackages.Where(p => p.IsActive))
                    {
                        _allPackages.Add(PackageViewModel.FromPackage(package));
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Filters are chained lazily in this order: title search, area, speciality, then sort, and
        /// they are evaluated once by ToList.
        /// </summary>
        private void ApplyFiltersAndSort()
        {
            try
            {
                // Use cached packages instead of loading from database every time
                if (_cachedAllPackages == null || _cachedAllPackages.Count == 0)
                {
                    FilteredPackages.Clear();
                    FilteredPracticals.Clear();
                    RaiseSearchPropertyChanges();
                    return;
                }

                IEnumerable<PackageViewModel> query = _cachedAllPackages;

                // Filter by search text on package title
                if (!string.IsNullOrWhiteSpace(_searchText))
                {
                    // The match is a case-insensitive substring, so "card" matches a title
                    // containing "Cardiology"; titles that are null never match.
                    query = query.Where(p => 
                        (p.Title != null && p.Title.Contains(_searchText, StringComparison.OrdinalIgnoreCase)));
                }

                // Filter by Area
                if (!string.IsNullOrEmpty(SelectedArea))
                {
                    // Area holds the resolved title text, not an id, and the comparison is exact
                    // and case-sensitive, so selecting "Unknown Area" picks packages whose area
                    // could not be resolved.
                    query = query.Where(p => p.Area == SelectedArea);
                }

                // Filter by Speciality
                if (!string.IsNullOrEmpty(SelectedSpeciality))
                {
                    query = query.Where(p => p.Speciality == SelectedSpeciality);
                }

                // Apply sorting
                if (SelectedSort == "Title Z-A")
                {
                    query = query.OrderByDescending(p => p.Title);
                }
                else
                {
                    // OrderBy with the default string comparer uses culture-sensitive ordering of
                    // titles.
                    query = query.OrderBy(p => p.Title);
                }

                // Refill the filtered collection with the results
                var results = query.ToList();
                FilteredPackages.Clear();
                foreach (var package in results)
                {
                    // Each Add raises its own collection-change notification to bound views.
                    FilteredPackages.Add(package);
                }

                // Search for practicals across all packages
                SearchPracticals();

                // Raise property changes
                RaiseSearchPropertyChanges();
            }
            catch (Exception ex)
            {
                // Silently handle any errors
            }
        }

        private void SearchPracticals()
        {
            FilteredPracticals.Clear();

            // A blank search leaves the practical list empty, so practical results appear only
            // while text is entered.
            if (string.IsNullOrWhiteSpace(_searchText) || _cachedAllPackages == null)
            {
                return;
            }

            // Search through all packages and their children
            foreach (var package in _cachedAllPackages)
            {
                SearchPracticalsInChildren(package.Children, package.Id, package.Title, _searchText);
            }
        }

        /// <summary>
        /// Folder nodes pass the current topic down, Topic nodes replace it with their own id and
        /// title, and nodes with any other Description are skipped without descending. For a
        /// Package P containing Folder F, then Topic T, then a practical titled "Heart exam", a
        /// search for "heart" adds a result with PackageId P and TopicId T.
        /// </summary>
        private void SearchPracticalsInChildren(ObservableCollection<PackageViewModel>? children, string packageId, string packageTitle, string searchText, string? topicId = null, string? topicTitle = null)
        {
            if (children == null) return;

            foreach (var child in children)
            {
                // If this is a Folder or Topic, search recursively
                if (child.Description == "Folder")
                {
                    // Folders don't have topics, search children of folder
                    SearchPracticalsInChildren(child.Children, packageId, packageTitle, searchText, topicId, topicTitle);
                }
                else if (child.Description == "Topic")
                {
                    // Search inside topic's children with topic info
                    SearchPracticalsInChildren(child.Children, packageId, packageTitle, searchText, child.Id, child.Title);
                }
                // If this is a Practical and matches search text
                else if (child.Description == "Practical")
                {
                    if (child.Title != null && child.Title.Contains(searchText, StringComparison.OrdinalIgnoreCase))
                    {
                        FilteredPracticals.Add(new PracticalSearchResult
                        {
                            PracticalId = child.Id,
                            PracticalTitle = child.Title,
                            PackageId = packageId,
                            PackageTitle = packageTitle,
                            TopicId = topicId,
                            TopicTitle = topicTitle
                        });
                    }
                }
            }
        }

        /// <summary>
        /// These properties are computed and have no setters, so bindings learn of changes only
        /// through these explicit raises after each refill.
        /// </summary>
        private void RaiseSearchPropertyChanges()
        {
            this.RaisePropertyChanged(nameof(PackageCountText));
            this.RaisePropertyChanged(nameof(PracticalCountText));
            this.RaisePropertyChanged(nameof(IsNoPackagesVisible));
            this.RaisePropertyChanged(nameof(IsPracticalsVisible));
        }

        // Public method to refresh packages if needed
        public void RefreshPackages()
        {
            // The cache is rebuilt under the lock and then this instance refilters; other
            // instances keep showing their previous nodes until their own filters rerun.
            lock (_cacheLock)
            {
                _cachedAllPackages = null;
                LoadPackagesIntoCache();
            }
            ApplyFiltersAndSort();
        }

        // Public method to invalidate cache (can be called when data changes)
        public static void InvalidateCache()
        {
            lock (_cacheLock)
            {
                _cachedAllPackages = null;
            }
        }

    }
}
