/*
 * Builds the detail view state for a single package. The string constructor resolves the package
 * repository from the app's service provider. It then maps every active package through
 * LoadPackages and picks the one whose Id matches, copying that package's fields into plain
 * properties. When nothing matches, it sets placeholder texts and an empty Content. The other
 * constructor only wraps a list of practicals in a PracticalViewModel. Only SelectedPackage raises
 * change notifications; the other properties are set once during construction.
 */
using Avalonia.Media.Imaging;
using Evbetro.Hub.Repository;
using Evbetro.HubSynchronization.LiteDbModel;
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;

namespace Evbetro.Hub.ViewModels
{
    public class PackageDetailViewModel : ViewModelBase
    {
        private readonly PackageRepository _packageRepository;
        private PackageViewModel _selectedPackage;


        public ObservableCollection<PackageViewModel> Packages { get; set; }
        public PracticalViewModel PracticalsVM { get; set; }

        /// <summary>
        /// Only PracticalsVM is set here; Packages, Content, the repository and all text properties
        /// stay null with this constructor.
        /// </summary>
        public PackageDetailViewModel(IEnumerable<Practical> practicals)
        {
            PracticalsVM = new PracticalViewModel(practicals);
        }
        public PackageDetailViewModel(string packageId)
        {
            Packages = new ObservableCollection<PackageViewModel>();
            // GetRequiredService throws if PackageRepository is not registered, so construction
            // fails rather than continuing without a repository.
            _packageRepository = App.ServiceProvider.GetRequiredService<PackageRepository>();

            // Load the package data based on the packageId
            var loadedPackage = LoadPackages()
                .FirstOrDefault(pkg => pkg.Id == packageId);

            // FirstOrDefault yields null when no active package has this id, which includes the
            // case where the repository returned nothing.
            if (loadedPackage != null)
            {
                Id = packageId;
                Title = loadedPackage.Title;

                Description = loadedPackage.Description;

                // A null Description falls back to the fixed text, while Description itself stays
                // null.
                Overview = loadedPackage.Description ?? "No overview available for this package.";

                // ImageBitmap can still be null when both the package image and the default asset
                // fail to load; the null-forgiving operator does not change that.
                Image = loadedPackage.ImageBitmap!;



                Area = loadedPackage.Area;
                Speciality = loadedPackage.Speciality;


                // Packages and Content end up holding the same Children collection instance, so a
                // change made through one is visible through the other.
                Packages = loadedPackage.Children;


                Content = loadedPackage.Children ?? new ObservableCollection<PackageViewModel>();

            }
            else
            {
                // Handle null package gracefully
                Title = "Package Not Found";
                Description = "";
                Overview = "Package not found.";

                Area = "";
                Speciality = "";
                Content = new ObservableCollection<PackageViewModel>();
            }
        }



        public PackageViewModel SelectedPackage
        {
            get => _selectedPackage;
            set => this.RaiseAndSetIfChanged(ref _selectedPackage, value);
        }

        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Overview { get; set; }
        public Bitmap Image { get; set; } // Use Bitmap for Avalonia
        public string Area { get; set; }
        public string Speciality { get; set; }
        public ObservableCollection<PackageViewModel> Content { get; set; }

        /// <summary>
        /// Every active package is mapped, including its whole child tree, area and speciality
        /// lookups and bitmap, before the caller picks one; a null repository result becomes an
        /// empty collection.
        /// </summary>
        private ObservableCollection<PackageViewModel> LoadPackages()
        {
            var rootPackages = _packageRepository.GetAllPackages()?
                .Where(p => p.IsActive) // Show Active Packages only
                .Select(PackageViewModel.FromPackage)
                .ToList();

            rootPackages ??= new List<PackageViewModel>();

            return new ObservableCollection<PackageViewModel>(rootPackages);
        }







    }
}
