/*
 * Loads an area's specialities from the repository, optionally narrows them to one speciality and
 * reverses the title order, and exposes them to a bound view together with a flat list of trade
 * entries. Both constructors resolve the logger, call GetSpeciality and then PopulateTrade. That
 * order matters because PopulateTrade builds its entries from the Specialities collection that
 * GetSpeciality fills. GetSpeciality gives every module a placeholder bitmap, then hands off to
 * the synchronous loader, which tries to replace each placeholder with the module's own image
 * through ImagePathHelper. Changing SpecialityID, SortBy or AreaID does not reload anything;
 * GetSpeciality and PopulateTrade must be called again.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Timers;
using Evbetro.Hub.Repository;
using Evbetro.Hub.Services;
using Evbetro.Hub.Utility;
using Avalonia.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Evbetro.HubSynchronization.LiteDbModel;
using Microsoft.Extensions.DependencyInjection;

namespace Evbetro.Hub.ViewModels;

public class SpecialityViewModel : INotifyPropertyChanged
{
    private string title;
    /// <summary>
    /// Resolved in each constructor before any loading runs. GetRequiredService throws rather than
    /// returning null when the service is not registered.
    /// </summary>
    private LoggingService _loggingService;

    public string Title
    {
        get => title;
        // The literal name gives the same result that CallerMemberName would supply here, so it
        // must be kept in step if the property is renamed.
        set { title = value; OnPropertyChanged("Title"); }
    }

    /// <summary>
    /// Read by GetSpeciality as the repository filter. Setting it raises no notification and
    /// triggers no reload.
    /// </summary>
    public string AreaID { get; set; }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Called from a setter with no argument, CallerMemberName fills in that property's name. The
    /// null-conditional skips the call when nothing is subscribed.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public System.Collections.ObjectModel.ObservableCollection<string> Areas { get; set; }
    private System.Collections.ObjectModel.ObservableCollection<Speciality> _specialities;
    /// <summary>
    /// GetSpeciality assigns a new collection through this setter, which raises the notification,
    /// and only then adds the items. Bound views therefore switch to the new list first and receive
    /// the items through the collection's own change events.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<Speciality> Specialities
    {
        get => _specialities;
        set
        {
            _specialities = value;
            OnPropertyChanged("Specialities");
        }
    }

    private string _specialityID;
    /// <summary>
    /// When it is non-empty, GetSpeciality keeps only the speciality with this exact ID; null or
    /// empty keeps the whole area.
    /// </summary>
    public string SpecialityID
    {
        get => _specialityID;
        set
        {
            _specialityID = value;
            OnPropertyChanged("SpecialityID");
        }
    }

    /// <summary>
    /// A projection of Specialities holding only ID and title. GetSpeciality empties it, and only
    /// PopulateTrade refills it.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<Trade> Trade { get; set; }
    /// <summary>
    /// Only the exact string "1" gives a descending title order. "0" or any other value, such as
    /// "2" or null, leaves the ascending order.
    /// </summary>
    public string SortBy { set; get; } = "0";

    /// <summary>
    /// AreaID stays null here and is passed to GetSpecialitiesByArea as null.
    /// </summary>
    public SpecialityViewModel()
    {
        _loggingService = App.ServiceProvider.GetRequiredService<LoggingService>();
        GetSpeciality();
        PopulateTrade();

    }

    /// <summary>
    /// AreaID is set before GetSpeciality because the repository query reads it.
    /// </summary>
    public SpecialityViewModel(string areaID)
    {
        _loggingService = App.ServiceProvider.GetRequiredService<LoggingService>();
        this.AreaID = areaID;
        GetSpeciality();
        PopulateTrade();

    }


    /// <summary>
    /// Rebuilds Specialities from scratch and leaves Trade empty. A caller that reloads must also
    /// call PopulateTrade to get matching trade entries.
    /// </summary>
    public void GetSpeciality()
    {
        // Specialities with no modules are dropped before any filter or sort, so the list and the
        // trades built from it never include them. The query is deferred, so the repository call
        // and filters run again each time specialities is enumerated.
        var specialities = App.ServiceProvider.GetRequiredService<SpecialityRepository>().GetSpecialitiesByArea(AreaID).Where(s => s.Module.Count > 0).OrderBy(o => o.Title);

        if (!string.IsNullOrEmpty(SpecialityID))
        {
            // The ascending sort is applied again after the filter. SpecialityID is compared with
            // ordinal string equality, so case must match.
            specialities = specialities.Where(s => s.SpecialityID == SpecialityID).OrderBy(o => o.Title);
        }


        if (SortBy == "1")
        {
            // OrderByDescending replaces the earlier ascending sort instead of refining it. For
            // example, titles B, A and C come out as C, B, A.
            specialities = specialities.OrderByDescending(o => o.Title);

        }

        Specialities = new System.Collections.ObjectModel.ObservableCollection<Speciality>();
        Trade = new System.Collections.ObjectModel.ObservableCollection<Trade>();

        _loggingService?.LogInformation($"[SpecialityViewModel] Loading {specialities.Count()} specialities for area {AreaID}");

        // Debug paths
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string modulesDir = Path.Combine(baseDir, "Assets", "Images", "Modules");
        _loggingService?.LogInformation($"[SpecialityViewModel] Base directory: {baseDir}");
        _loggingService?.LogInformation($"[SpecialityViewModel] Modules directory: {modulesDir}");
        _loggingService?.LogInformation($"[SpecialityViewModel] Modules directory exists: {Directory.Exists(modulesDir)}");

        if (Directory.Exists(modulesDir))
        {
            var imageFiles = Directory.GetFiles(modulesDir).Where(f => f.EndsWith(".jpg") || f.EndsWith(".jpeg")).ToList();
            _loggingService?.LogInformation($"[SpecialityViewModel] Total image files found: {imageFiles.Count}");
            _loggingService?.LogInformation($"[SpecialityViewModel] Image files: {string.Join(", ", imageFiles.Take(10).Select(f => Path.GetFileName(f)))}");
            
            var imageIds = imageFiles.Select(f => Path.GetFileNameWithoutExtension(f)).ToHashSet();
            _loggingService?.LogInformation($"[SpecialityViewModel] Available image IDs: {string.Join(", ", imageIds.Take(10))}");
        }

        // Each module first gets its path-based ImageURL and a placeholder decoded from the
        // embedded Default.jpg. The view has an image to show even if the real load below fails.
        foreach (var item in specialities)
        {
            // Start with the default image
            foreach (var moduleItem in item.Module)
            {
                // Set module image path first
                moduleItem.ImageURL = ImagePathHelper.GetModuleImagePath(moduleItem.ModuleID);
                
                // Load the default image as a placeholder
                try
                {
                    using Stream asset = AssetLoader.Open(new Uri("avares://Evbetro.Hub/Assets/Images/Modules/Default.jpg"));
                    // A separate placeholder Bitmap is decoded for every module, not one shared
                    // instance.
                    moduleItem.ImageBitmap = new Bitmap(asset);
                }
                catch
                {
                    // If we can't load the default image, leave ImageBitmap as null
                    moduleItem.ImageBitmap = null;
                }
            }
            // Each Add raises a change event on the collection that is already assigned to
            // Specialities.
            Specialities.Add(item);
        }


        _loggingService?.LogInformation($"[SpecialityViewModel] Basic data loaded, starting sync image loading for {Specialities.Sum(s => s.Module?.Count ?? 0)} modules");

        // Runs on the calling thread, so the constructor returns only after every module's image
        // has been attempted.
        LoadModuleImagesSync();
    }

    /// <summary>
    /// Not called; the synchronous loader replaces the placeholder instead.
    /// </summary>
    private async Task LoadModuleImagesAsync()
    {
        try
        {
            int moduleCount = 0;
            int totalModules = Specialities.Sum(s => s.Module?.Count ?? 0);
            
            // Load module images asynchronously in background
            foreach (var speciality in Specialities)
            {
                if (speciality.Module != null)
                {
                    foreach (var module in speciality.Module)
                    {
                        try
                        {
                            moduleCount++;
                            _loggingService?.LogInformation($"[SpecialityViewModel] Processing module {moduleCount}/{totalModules}: {module.ModuleID}");

                            // Load bitmap on background thread
                            var currentModule = module;
                            // Each module's load is awaited before the next one starts, so bitmaps
                            // are created one at a time on the thread pool.
                            await Task.Run(async () =>
                            {
                                // First try loading the bitmap
                                Avalonia.Media.Imaging.Bitmap imageBitmap = null;
                                try
                                {
                                    imageBitmap = ImagePathHelper.CreateModuleBitmap(currentModule.ModuleID);
                                    _loggingService?.LogInformation($"[SpecialityViewModel] Module {currentModule.ModuleID} - Image loaded successfully");
                                }
                                catch (Exception bitmapEx)
                                {
                                    _loggingService?.LogError($"Error loading image for module {currentModule.ModuleID}: {bitmapEx.Message}", bitmapEx);
                                    
                                    // Set fallback data
                                    currentModule.ImageURL = "avares://Evbetro.Hub/Assets/Images/Modules/Default.jpg";
                                    
                                    // Try loading default image
                                    try
                                    {
                                        using Stream defaultStream = AssetLoader.Open(new Uri(currentModule.ImageURL));
                                        imageBitmap = new Avalonia.Media.Imaging.Bitmap(defaultStream);
                                        _loggingService?.LogInformation($"[SpecialityViewModel] Module {currentModule.ModuleID} - Using default image fallback");
                                    }
                                    catch (Exception defaultEx)
                                    {
                                        _loggingService?.LogError($"Failed to load default image for module {currentModule.ModuleID}: {defaultEx.Message}", defaultEx);
                                        imageBitmap = null;
                                    }
                                }
                                
                                // Update UI on UI thread
                                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    // The bitmap is assigned on the UI thread, so the module's
                                    // property change reaches bindings from that thread.
                                    currentModule.ImageBitmap = imageBitmap;
                                });
                            });
                            
                            // Small delay to prevent UI blocking
                            if (moduleCount % 10 == 0)
                            {
                                // Pauses 10 ms after every tenth module. With 25 modules, it
                                // pauses after the 10th and the 20th.
                                await Task.Delay(10);
                            }
                        }
                        catch (Exception ex)
                        {
                            // The catch is per module, so one failure is logged and the loop moves
                            // on to the next module.
                            _loggingService?.LogError($"Error processing module {module.ModuleID}: {ex.Message}", ex);
                        }
                    }
                }
            }
            _loggingService?.LogInformation($"[SpecialityViewModel] Completed async loading of {moduleCount} module images");

            // Analyze image ID vs module ID mismatch
            AnalyzeModuleImageMismatch();
        }
        catch (Exception ex)
        {
            _loggingService?.LogError($"Error in LoadModuleImagesAsync: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Compares the loaded module IDs with the names, without extension, of the .jpg and .jpeg
    /// files in the Modules folder under the base directory. It logs counts, the first five IDs on
    /// each side of the difference, and the image status of the first five modules. With modules
    /// {A, B} and files {B, C}, it reports A as missing an image and C as having no module.
    /// </summary>
    private void AnalyzeModuleImageMismatch()
    {
        try
        {
            var moduleDirectory = Path.Combine(
                System.AppDomain.CurrentDomain.BaseDirectory,
                "Assets",
                "Images",
                "Modules"
            );

            if (!Directory.Exists(moduleDirectory))
            {
                _loggingService?.LogInformation($"[SpecialityViewModel] Modules directory does not exist: {moduleDirectory}");
                return;
            }

            // Get all available image IDs (file names without extension)
            var imageFiles = Directory.GetFiles(moduleDirectory)
                .Where(f => f.EndsWith(".jpg") || f.EndsWith(".jpeg"))
                .ToList();
            
            var availableImageIds = imageFiles
                .Select(f => Path.GetFileNameWithoutExtension(f))
                .ToHashSet();

            // Get all module IDs currently loaded
            var moduleIds = Specialities
                .SelectMany(s => s.Module ?? Enumerable.Empty<Module>())
                .Select(m => m.ModuleID)
                .ToList();

            _loggingService?.LogInformation($"[SpecialityViewModel] Analysis: {moduleIds.Count} modules, {availableImageIds.Count} image files");

            // Find modules with missing images
            var modulesWithoutImages = moduleIds.Where(id => !availableImageIds.Contains(id)).ToList();
            var imagesWithoutModules = availableImageIds.Where(id => !moduleIds.Contains(id)).ToList();

            _loggingService?.LogInformation($"[SpecialityViewModel] Modules without images ({modulesWithoutImages.Count}): {string.Join(", ", modulesWithoutImages.Take(5))}");
            _loggingService?.LogInformation($"[SpecialityViewModel] Images without modules ({imagesWithoutModules.Count}): {string.Join(", ", imagesWithoutModules.Take(5))}");

            // Sample first few modules with their image status
            var sampleModules = Specialities
                .SelectMany(s => s.Module ?? Enumerable.Empty<Module>())
                .Take(5);
            
            foreach (var module in sampleModules)
            {
                var hasImage = availableImageIds.Contains(module.ModuleID);
                _loggingService?.LogInformation($"[SpecialityViewModel] Sample - Module ID: {module.ModuleID}, Title: {module.Title}, Has Image: {hasImage}");
            }
        }
        catch (Exception ex)
        {
            // Every exception is logged and swallowed, so the analysis only ever adds log lines.
            _loggingService?.LogError($"Error in AnalyzeModuleImageMismatch: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// moduleCount counts attempts and successCount counts only non-null bitmaps. With 10 modules
    /// of which 7 load, the final line reads 7/10.
    /// </summary>
    private void LoadModuleImagesSync()
    {
        int moduleCount = 0;
        int successCount = 0;
        int totalModules = Specialities.Sum(s => s.Module?.Count ?? 0);
        
        _loggingService?.LogInformation($"[SpecialityViewModel] Starting sync image loading for {totalModules} modules");
        
        foreach (var speciality in Specialities)
        {
            if (speciality.Module != null)
            {
                foreach (var module in speciality.Module)
                {
                    try
                    {
                        moduleCount++;
                        // A null result without an exception keeps the placeholder set earlier,
                        // and only an error is logged.
                        var bitmap = ImagePathHelper.CreateModuleBitmap(module.ModuleID);
                        
                        if (bitmap != null)
                        {
                            module.ImageBitmap = bitmap;
                            // Set again only on success. It is the same path GetSpeciality already
                            // assigned before the placeholder.
                            module.ImageURL = ImagePathHelper.GetModuleImagePath(module.ModuleID);
                            successCount++;
                            _loggingService?.LogInformation($"[SpecialityViewModel] Successfully loaded image for module {module.ModuleID}: {module.ImageURL}");
                        }
                        else
                        {
                            _loggingService?.LogError($"[SpecialityViewModel] Failed to load image for module {module.ModuleID}", null);
                        }
                    }
                    catch (Exception ex)
                    {
                        _loggingService?.LogError($"Error loading image for module {module.ModuleID}: {ex.Message}", ex);
                        // Try to load default image
                        try
                        {
                            // On an exception, the URL points to the embedded default and a fresh
                            // default bitmap is decoded. If that also fails, ImageBitmap becomes
                            // null, unlike the null-result case, which keeps the placeholder.
                            module.ImageURL = "avares://Evbetro.Hub/Assets/Images/Modules/Default.jpg";
                            using Stream asset = AssetLoader.Open(new Uri(module.ImageURL));
                            module.ImageBitmap = new Bitmap(asset);
                            _loggingService?.LogInformation($"[SpecialityViewModel] Module {module.ModuleID} - Using default image fallback");
                        }
                        catch (Exception defaultEx)
                        {
                            _loggingService?.LogError($"Failed to load default image for module {module.ModuleID}: {defaultEx.Message}", defaultEx);
                            module.ImageBitmap = null;
                        }
                    }
                }
            }
        }
        _loggingService?.LogInformation($"[SpecialityViewModel] Completed sync loading - {successCount}/{moduleCount} modules got images");
    }

    /// <summary>
    /// Builds a new collection with one Trade per speciality, in the order Specialities currently
    /// holds. Only SpecialityID and Title are copied.
    /// </summary>
    public void PopulateTrade()
    {
        Trade = new System.Collections.ObjectModel.ObservableCollection<Trade>();
        foreach (var item in Specialities)
        {
            Trade.Add(new Trade
            {
                SpecialityID = item.SpecialityID,
                Title = item.Title,
            });

        }
    }
}
