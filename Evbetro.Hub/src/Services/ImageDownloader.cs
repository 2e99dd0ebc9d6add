using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Evbetro.Hub.Repository;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Evbetro.Hub.Services
{
    public static class ImageDownloader
    {
        private static BlobServiceClient _blobClient;
        private static readonly string _moduleContainer = "evbetro-hub-module-images";
        private static readonly string _packageContainer = "evbetro-hub-package-images";
        private static readonly string _clientContainer = "evbetro-hub-client-logo";
        private static string _assetsPath;

        /// <summary>
        /// Initializes the ImageDownloader with the required connection string
        /// </summary>
        /// <param name="connectionString">Azure Blob Storage connection string</param>
        /// <param name="assetsPath">Optional custom assets path (defaults to the local application data folder)</param>
        public static void Initialize(string connectionString, string assetsPath = null)
        {
            // The client is built from the connection string before any folder work. If directory
            // creation below throws, _blobClient is already set while _assetsPath may be unusable.
            _blobClient = new BlobServiceClient(connectionString);

            // Ensure assets path is writable - use ApplicationData folder if not specified
            if (string.IsNullOrEmpty(assetsPath))
            {
                var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // The default location is <LocalApplicationData>/EvbetroHub/Assets, and images go
                // under Images/Modules, Images/Packages and Images/Clients.
                _assetsPath = Path.Combine(appDataPath, "EvbetroHub", "Assets");
            }
            else
            {
                _assetsPath = assetsPath;
            }

            // Create directories if they don't exist
            Directory.CreateDirectory(Path.Combine(_assetsPath, "Images", "Modules"));
            Directory.CreateDirectory(Path.Combine(_assetsPath, "Images", "Packages"));
            Directory.CreateDirectory(Path.Combine(_assetsPath, "Images", "Clients"));
        }

        /// <summary>
        /// Downloads module and package images from Azure Blob Storage
        /// </summary>
        /// <param name="moduleIds">List of module IDs to download (optional)</param>
        /// <param name="packageIds">List of package IDs to download (optional)</param>
        /// <param name="forceDownload">Whether to force download even if files already exist</param>
        /// <returns>Download results summary</returns>
        public static async Task<DownloadResults> DownloadImagesAsync(
            List<string> moduleIds = null,
            List<string> packageIds = null,
            bool forceDownload = false)
        {
            // Initialize must run first. The Exists and Force helpers only read _assetsPath and do
            // not check this, so calling them before Initialize passes a null base path to
            // Path.Combine.
            if (_blobClient == null)
                throw new InvalidOperationException("ImageDownloader not initialized. Call Initialize() first.");

            var results = new DownloadResults();

            // Download module images if specified
            if (moduleIds?.Count > 0)
            {
                foreach (var moduleId in moduleIds)
                {
                    var success = await DownloadModuleImage(moduleId, forceDownload);
                    // The indexer assigns by key, so a duplicate ID in the list is downloaded
                    // again and only its last outcome is kept. TotalAttempted then counts it once.
                    results.ModuleResults[moduleId] = success;
                }
            }

            // Download package images if specified
            if (packageIds?.Count > 0)
            {
                foreach (var packageId in packageIds)
                {
                    var success = await DownloadPackageImage(packageId, forceDownload);
                    results.PackageResults[packageId] = success;
                }
            }

            return results;
        }

        /// <summary>
        /// Downloads a single module image from storage with overwrite functionality
        /// </summary>
        private static async Task<bool> DownloadModuleImage(string moduleId, bool forceDownload = false)
        {
            try
            {
                // The local name mirrors the blob name. For example, moduleId "42" maps to
                // Images/Modules/42.jpg and blob "42.jpg" in the module container.
                var localPath = Path.Combine(_assetsPath, "Images", "Modules", $"{moduleId}.jpg");

                var containerClient = _blobClient.GetBlobContainerClient(_moduleContainer);
                var blobClient = containerClient.GetBlobClient($"{moduleId}.jpg");

                // A missing blob returns false rather than throwing. Callers cannot tell "not in
                // storage" apart from a network or disk error, which the catch below also maps to
                // false.
                if (!await blobClient.ExistsAsync())
                    return false;

                // The blob is written to a temporary file first. If DownloadToAsync throws partway,
                // the existing .jpg is left as it was and the method returns false.
                var tempPath = localPath + ".tmp";
                using (var fileStream = File.Create(tempPath))
                {
                    await blobClient.DownloadToAsync(fileStream);
                }
                File.Move(tempPath, localPath, true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Downloads a single package image from storage with overwrite functionality
        /// </summary>
        private static async Task<bool> DownloadPackageImage(string packageId, bool forceDownload = false)
        {
            try
            {
                var localPath = Path.Combine(_assetsPath, "Images", "Packages", $"{packageId}.jpg");

                var containerClient = _blobClient.GetBlobContainerClient(_packageContainer);
                var blobClient = containerClient.GetBlobClient($"{packageId}.jpg");

                if (!await blobClient.ExistsAsync())
                    return false;

                // Delete existing file to ensure overwrite
                if (File.Exists(localPath))
                    File.Delete(localPath);

                using (var fileStream = File.Create(localPath))
                {
                    await blobClient.DownloadToAsync(fileStream);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Downloads a single client logo from storage with overwrite functionality
        /// </summary>
        private static async Task<bool> DownloadClientLogo(string clientId, bool forceDownload = false)
        {
            try
            {
                // The Clients folder is created again here if it is missing.
                var assetsPath = Path.Combine(_assetsPath, "Images", "Clients");

                // Delete this client's existing image before downloading new one
                var localPath = Path.Combine(assetsPath, $"{clientId}.jpg");

                // Delete this client's file in clients directory to prevent caching old images
                try
                {
                    // Only this client's logo is deleted, so logos fetched earlier in a batch from
                    // DownloadClientLogosAsync stay on disk.
                    if (Directory.Exists(assetsPath))
                    {
                        var existingFiles = Directory.GetFiles(assetsPath, $"{clientId}.jpg");
                        if (existingFiles != null && existingFiles.Length > 0)
                        {
                            foreach (var file in existingFiles)
                            {
                                try
                                {
                                    File.Delete(file);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    else
                    {
                        Directory.CreateDirectory(assetsPath);
                    }
                }
                catch
                {
                    // Ensure directory exists
                    try
                    {
                        Directory.CreateDirectory(assetsPath);
                    }
                    catch
                    {
                        return false;
                    }
                }

                // If file still exists and not force download, skip download
                if (!forceDownload && File.Exists(localPath))
                    return true;

                var containerClient = _blobClient.GetBlobContainerClient(_clientContainer);
                var blobClient = containerClient.GetBlobClient($"{clientId}.jpg");

                if (!await blobClient.ExistsAsync())
                {
                    return false;
                }

                using (var fileStream = File.Create(localPath))
                {
                    await blobClient.DownloadToAsync(fileStream);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks if a client logo file exists locally
        /// </summary>
        public static bool ClientLogoExists(string clientId)
        {
            var localPath = Path.Combine(_assetsPath, "Images", "Clients", $"{clientId}.jpg");
            return File.Exists(localPath);
        }

        /// <summary>
        /// Forces download of a client logo, overwriting existing files
        /// </summary>
        public static async Task<bool> ForceDownloadClientLogoAsync(string clientId)
        {
            return await DownloadClientLogo(clientId, forceDownload: true);
        }

        /// <summary>
        /// Downloads client logos and returns results summary
        /// </summary>
        /// <param name="clientIds">List of client IDs to download</param>
        /// <param name="forceDownload">Whether to force re-download existing files</param>
        /// <returns>Download results summary</returns>
        public static async Task<DownloadResults> DownloadClientLogosAsync(List<string> clientIds, bool forceDownload = false)
        {
            if (_blobClient == null)
                throw new InvalidOperationException("ImageDownloader not initialized. Call Initialize() first.");

            var results = new DownloadResults();

            if (clientIds?.Count > 0)
            {
                foreach (var clientId in clientIds)
                {
                    var success = await DownloadClientLogo(clientId, forceDownload);
                    results.ClientResults[clientId] = success;
                }
            }

            return results;
        }

        /// <summary>
        /// Downloads images for all modules from the database
        /// </summary>
        /// <returns>Download results summary</returns>
        public static async Task<DownloadResults> DownloadAllModuleImagesFromDbAsync()
        {
            try
            {
                // Resolution goes through the static App.ServiceProvider. If the repository is not
                // registered, an empty result is returned instead of throwing.
                var moduleRepoObj = App.ServiceProvider.GetService(typeof(Evbetro.Hub.Repository.ModuleRepository));
                if (moduleRepoObj == null)
                {
                    return new DownloadResults();
                }

                var moduleIds = new List<string>();
                // The repository type is looked up by reflection, trying "GetModules" first and
                // then "GetAllModules". The loop stops at the first method that exists, even if
                // its result is null or not an IEnumerable<object>.
                foreach (var methodName in new[] { "GetModules", "GetAllModules" })
                {
                    var method = moduleRepoObj.GetType().GetMethod(methodName);
                    if (method == null)
                        continue;

                    // The method is invoked with no arguments, so only a parameterless overload
                    // works. A method with parameters throws here and ends in an empty result.
                    var modules = method.Invoke(moduleRepoObj, null) as IEnumerable<object>;
                    if (modules != null)
                    {
                        // Each item is read through dynamic binding. Any item without a ModuleID
                        // member throws, the catch turns that into an empty DownloadResults, and
                        // no module images are downloaded.
                        foreach (dynamic m in modules)
                            moduleIds.Add(m.ModuleID.ToString());
                    }
                    break;
                }

                // All failures above, including reflection, dynamic binding and service lookup
                // errors, are swallowed by the catch and yield an empty result.
                return await DownloadImagesAsync(moduleIds: moduleIds);
            }
            catch (Exception)
            {
                return new DownloadResults();
            }
        }

        /// <summary>
        /// Downloads images for all packages from the database
        /// </summary>
        /// <returns>Download results summary</returns>
        public static async Task<DownloadResults> DownloadAllPackageImagesFromDbAsync()
        {
            try
            {
                var packageRepoObj = App.ServiceProvider.GetService(typeof(Evbetro.Hub.Repository.PackageRepository));
                if (packageRepoObj == null)
                {
                    return new DownloadResults();
                }

                var packageIds = new List<string>();
                // Same lookup order as for modules: "GetPackages" first, then "GetAllPackages",
                // and the first method found wins.
                foreach (var methodName in new[] { "GetPackages", "GetAllPackages" })
                {
                    var method = packageRepoObj.GetType().GetMethod(methodName);
                    if (method == null)
                        continue;

                    var packages = method.Invoke(packageRepoObj, null) as IEnumerable<object>;
                    if (packages != null)
                    {
                        foreach (dynamic p in packages)
                            packageIds.Add(p.PackageID.ToString());
                    }
                    break;
                }

                return await DownloadImagesAsync(packageIds: packageIds);
            }
            catch (Exception)
            {
                return new DownloadResults();
            }
        }

        /// <summary>
        /// Downloads images for all drill down modules (modules used as Speciality) from the database
        /// </summary>
        /// <returns>Download results summary</returns>
        public static async Task<DownloadResults> DownloadAllDrillDownModuleImagesFromDbAsync()
        {
            try
            {
                var specialityRepoObj = App.ServiceProvider.GetService(typeof(Evbetro.Hub.Repository.SpecialityRepository));
                if (specialityRepoObj == null)
                {
                    return new DownloadResults();
                }

                var moduleIds = new List<string>();
                var method = specialityRepoObj.GetType().GetMethod("GetAllSpecialities");
                if (method != null)
                {
                    var specialities = method.Invoke(specialityRepoObj, null) as IEnumerable<object>;
                    if (specialities != null)
                    {
                        // s.Module is treated as a collection of items with a ModuleID. Duplicate
                        // IDs across specialities are dropped here with a linear Contains check.
                        foreach (dynamic s in specialities)
                            if (s.Module != null)
                                foreach (var m in s.Module)
                                {
                                    var moduleId = m.ModuleID.ToString();
                                    if (!moduleIds.Contains(moduleId))
                                        moduleIds.Add(moduleId);
                                }
                    }
                }

                return await DownloadImagesAsync(moduleIds: moduleIds);
            }
            catch (Exception)
            {
                return new DownloadResults();
            }
        }

        /// <summary>
        /// Downloads images for all modules and packages from the database
        /// </summary>
        /// <returns>Download results summary</returns>
        public static async Task<DownloadResults> DownloadAllImagesFromDbAsync()
        {
            // Download module and package images (without verbose logging)
            var moduleResults = await DownloadAllModuleImagesFromDbAsync();
            var packageResults = await DownloadAllPackageImagesFromDbAsync();

            // Combine results
            var combinedResults = new DownloadResults();
            // Only ModuleResults from the first call and PackageResults from the second are
            // copied. Each source call fills only that one dictionary.
            foreach (var result in moduleResults.ModuleResults)
                combinedResults.ModuleResults[result.Key] = result.Value;
            foreach (var result in packageResults.PackageResults)
                combinedResults.PackageResults[result.Key] = result.Value;

            return combinedResults;
        }

        /// <summary>
        /// Downloads images for all modules and packages from the database
        /// </summary>
        /// <param name="forceDownload">Whether to force re-download existing files</param>
        /// <returns>Download results summary</returns>
        public static async Task<DownloadResults> DownloadAllImagesFromDbAsync(bool forceDownload)
        {
            // Download module and package images (without verbose logging)
            var moduleResults = await DownloadAllModuleImagesFromDbAsync();
            var packageResults = await DownloadAllPackageImagesFromDbAsync();

            // Combine results
            var combinedResults = new DownloadResults();

            foreach (var result in moduleResults.ModuleResults)
                combinedResults.ModuleResults[result.Key] = result.Value;

            foreach (var result in packageResults.PackageResults)
                combinedResults.PackageResults[result.Key] = result.Value;

            return combinedResults;
        }

        /// <summary>
        /// Checks if a module image file exists locally
        /// </summary>
        public static bool ModuleImageExists(string moduleId)
        {
            var localPath = Path.Combine(_assetsPath, "Images", "Modules", $"{moduleId}.jpg");
            return File.Exists(localPath);
        }

        /// <summary>
        /// Checks if a package image file exists locally
        /// </summary>
        public static bool PackageImageExists(string packageId)
        {
            var localPath = Path.Combine(_assetsPath, "Images", "Packages", $"{packageId}.jpg");
            return File.Exists(localPath);
        }

        /// <summary>
        /// Forces download of a specific module image, overwriting existing file
        /// </summary>
        public static async Task<bool> ForceDownloadModuleImageAsync(string moduleId)
        {
            return await DownloadModuleImage(moduleId, forceDownload: true);
        }

        /// <summary>
        /// Forces download of a specific package image, overwriting existing file
        /// </summary>
        public static async Task<bool> ForceDownloadPackageImageAsync(string packageId)
        {
            return await DownloadPackageImage(packageId, forceDownload: true);
        }

        /// <summary>
        /// Results of a download operation
        /// </summary>
        public class DownloadResults
        {
            public Dictionary<string, bool> ModuleResults { get; set; } = new Dictionary<string, bool>();
            public Dictionary<string, bool> PackageResults { get; set; } = new Dictionary<string, bool>();
            public Dictionary<string, bool> ClientResults { get; set; } = new Dictionary<string, bool>();

            /// <summary>
            /// A successful download counts as true. TotalAttempted minus TotalSuccessful mixes
            /// missing blobs with errors, because both are recorded as false.
            /// </summary>
            public int TotalSuccessful => ModuleResults.Values.Count(v => v) + PackageResults.Values.Count(v => v) + ClientResults.Values.Count(v => v);
            public int TotalAttempted => ModuleResults.Count + PackageResults.Count + ClientResults.Count;
            /// <summary>
            /// This always returns 0, because skipping is never recorded. Only the client logo path
            /// can return true without downloading.
            /// </summary>
            public int GetSkippedCount() => 0; // Skipped downloads are not tracked separately
        }
    }
}
