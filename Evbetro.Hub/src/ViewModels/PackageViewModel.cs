/*
 * Turns stored Package records into a tree of PackageViewModel nodes for binding. FromPackage
 * looks up area and speciality titles through repositories from the app's service provider and
 * loads a bitmap. It then calls FromFolder for each child folder, which recurses through
 * subfolders and appends one leaf node per practical. The kind of a folder or practical node is
 * carried in Description: folders keep their NodeType and practicals get "Practical", which the
 * grid's practical search depends on. IsSelected and IsPracticalVisible raise change
 * notifications; the other properties do not.
 */
using Avalonia.Media.Imaging;
using Evbetro.Hub.Repository;
using Evbetro.Hub.Utility;
using Evbetro.HubSynchronization.LiteDbModel;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;



namespace Evbetro.Hub.ViewModels
{
    public class PackageViewModel: ReactiveObject
    {
        private bool _isSelected;
        public bool IsSelected { get => _isSelected;
            set => this.RaiseAndSetIfChanged(ref _isSelected, value); }

        /// <summary>
        /// Computed on each read with no change notification; with two children the result is true,
        /// and with an empty or null collection it is false.
        /// </summary>
        public bool HasChildren => Children?.Count > 0;

        public ObservableCollection<PackageViewModel> Children { get; set; } = new();

        public PackageViewModel(string id, string title, string? description = null, 
            string? image = null, string? area = null, string? speciality = null, int order = 0, ObservableCollection<PackageViewModel>? children = null)
        {
            Id = id;
            Title = title;
            Description = description;
            Image = image;
            Area = area;
            Speciality = speciality;
            Order = order;
            // A null argument gives a fresh empty collection, so the Add calls in FromPackage and
            // FromFolder always have a target.
            Children = children ?? new ObservableCollection<PackageViewModel>();

            // The field's default is already false and nothing in this class sets it true, so
            // every node starts with IsPracticalVisible false.
            if ( description == "Folder")
            {
                _isPracticalVisible = false;
            }
        }


        private bool _isPracticalVisible;

        public bool IsPracticalVisible
        {
            get { return _isPracticalVisible; }
            set
            {
                // Unlike RaiseAndSetIfChanged, this raises notifications even when the new value
                // equals the old one.
                _isPracticalVisible = value;
                  OnPropertyChanged(nameof(IsPracticalVisible));
            }

        }
        /// <summary>
        /// This event sits beside ReactiveObject's own change notification; OnPropertyChanged
        /// raises both, so bindings on either event see IsPracticalVisible changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            this.RaisePropertyChanged(propertyName);
        }

        public string Id { get; set; }
        public string Title { get; set; }
        public string? Description { get; set; }
        public string Image { get; set; }
        public string Area { get; set; }
        public string Speciality { get; set; }
        public Bitmap? ImageBitmap { get; set; }
        public int Order { get; set; }
        public DateTime? ExpiresOn { get; set; }

        /// <summary>
        /// ToUniversalTime treats an Unspecified kind as local time before comparing; a null
        /// ExpiresOn never counts as expired, and a value one hour in the past does.
        /// </summary>
        public bool IsExpired => ExpiresOn.HasValue && ExpiresOn.Value.ToUniversalTime() <= DateTime.UtcNow;


        /// <summary>
        /// Resolves both repositories on every call, so they must be registered or
        /// GetRequiredService throws. The package's own Description is kept, so a package node is
        /// told apart from folders and practicals by its position as the root rather than by that
        /// text.
        /// </summary>
        public static PackageViewModel FromPackage(Package package)
        {
            // Get repositories to fetch Area and Speciality titles
            var areaRepository = App.ServiceProvider.GetRequiredService<AreaRepository>();
            var specialityRepository = App.ServiceProvider.GetRequiredService<SpecialityRepository>();

            // Fetch Area and Speciality titles
            string areaText = "Unknown Area";
            string specialityText = "Unknown Speciality";
            // A null or empty id keeps the fallback text without a lookup; a missing record or
            // null Title also produces it.
            if (!string.IsNullOrEmpty(package.AreaId))
            {
                var area = areaRepository.GetAreaById(package.AreaId);
                areaText = area?.Title ?? "Unknown Area";
            }
            if (!string.IsNullOrEmpty(package.SpecialityId))
            {
                var speciality = specialityRepository.GetSpecialityById(package.SpecialityId);
                specialityText = speciality?.Title ?? "Unknown Speciality";
            }

            var packageViewModel = new PackageViewModel(
                id: package.PackageID,
                title: package.Title,
                description: package.Description,
                image: package.ImageURL,
                area: areaText,         // Area title text
                speciality: specialityText,  // Speciality title text
                order: 0,
                children: null // Children are ignored by default
            );

            // Set ExpiresOn for expiration check
            packageViewModel.ExpiresOn = package.ExpiresOn;

            // The bitmap is keyed by package id, while Image keeps the ImageURL string unchanged.
            packageViewModel.SetImageBitmap(package.PackageID);

            // Recursively map the Children
            foreach (var childFolder in package.Children)
            {
                // The top level of a package node holds only folder subtrees; practicals appear
                // only inside folders.
                packageViewModel.Children.Add(FromFolder(childFolder));
            }

            return packageViewModel;
        }
        /// <summary>
        /// Description receives the folder's NodeType, so values such as "Folder" or "Topic" come
        /// straight from the stored data. Within a folder's Children, all subfolders come first,
        /// followed by its practicals in source order; practical.Order is stored but not used for
        /// sorting here.
        /// </summary>
        public static PackageViewModel FromFolder(PackageFolder folder)
        {
            var folderViewModel = new PackageViewModel(
                id: folder.PackageFolderID,
                title: folder.Title,
                description: folder.NodeType,
                image: null,       // Folders do not have images
                area: null,        // Folders do not have area
                speciality: null,  // Folders do not have speciality
                order: 0,
                children: null // Children are ignored by default
            );

            // Recursively map subfolders
            foreach (var childFolder in folder.Children)
            {
                folderViewModel.Children.Add(FromFolder(childFolder));
            }

            // Map the Practicals within the folder
            foreach (var practical in folder.Practicals)
            {
                // Practicals become leaf nodes whose Description is "Practical", the marker the
                // grid's search uses to recognise them.
                folderViewModel.Children.Add(new PackageViewModel(
                    id: practical.PracticalID,
                    title: practical.Title,
                    description: "Practical", // Marking it as a Practical
                    image: null,              // Practicals do not have images
                    area: null,               // Practicals do not have area
                    speciality: null,         // Practicals do not have speciality
                    order: practical.Order,
                    children: null // Practicals don't have children
                ));
            }

            return folderViewModel;
        }

        /// <summary>
        /// Any exception from the package-specific load triggers the bundled default image. If that
        /// also throws, ImageBitmap is left null, so callers must accept a missing image.
        /// </summary>
        private void SetImageBitmap(string packageId)
        {
            try
            {
                ImageBitmap = ImagePathHelper.CreatePackageBitmap(packageId);
            }
            catch (Exception)
            {
                // Attempt to load default image
                try
                {
                    var fallbackUri = new Uri("avares://Evbetro.Hub/Assets/Images/Packages/Default.jpg");
                    using var fallbackStream = Avalonia.Platform.AssetLoader.Open(fallbackUri);
                    // The using declaration disposes the asset stream once the Bitmap has been
                    // constructed from it.
                    ImageBitmap = new Bitmap(fallbackStream);
                }
                catch (Exception)
                {
                    ImageBitmap = null; // Fallback to null if all else fails
                }
            }
        }
    }
}
