/*
 * Downloads module, package and client images from three Azure Blob containers into a local asset
 * folder, with one id per kind in each call. Initialize must run first: it builds the shared blob
 * service client, picks the asset root (EvbetroHub/Assets under local application data by default)
 * and creates the three image subfolders. DownloadImagesAsync then awaits the matching private
 * method for each non-null id in turn and records a true or false per id in a DownloadResults. The
 * private methods turn every exception into false, so callers learn of failures only through those
 * dictionaries. All state is static, so every caller shares one client and one folder set.
 */
using Azure.Storage.Blobs;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Evbetro.HubSynchronization.WorkerService.Services
{
    public static class ImageDownloader
    {
        /// <summary>
        /// Container names; inside each, the blob for an id is named "{id}.jpg", the same name as
        /// the local file.
        /// </summary>
        private static readonly string _moduleContainer = "evbetro-hub-module-images";
        private static readonly string _packageContainer = "evbetro-hub-package-images";
        private static readonly string _clientContainer = "evbetro-hub-client-logo";
        /// <summary>
        /// Set only by Initialize, together with _assetsPath; until then DownloadImagesAsync
        /// throws.
        /// </summary>
        private static BlobServiceClient _blobClient;
        private static string _assetsPath;

        public static void Initialize(string connectionString, string assetsPath = null)
        {
            _blobClient = new BlobServiceClient(connectionString);
            // An empty string is treated like null and selects the default root.
            if (string.IsNullOrEmpty(assetsPath))
            {
                string appDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvbetroHub");
                _assetsPath = Path.Combine(appDataDirectory, "Assets");
            }
            else
            {
                _assetsPath = assetsPath;
            }
            // CreateDirectory builds missing parent folders and does nothing when the folder
            // already exists, so calling Initialize again is harmless.
            Directory.CreateDirectory(Path.Combine(_assetsPath, "Images", "Modules"));
            Directory.CreateDirectory(Path.Combine(_assetsPath, "Images", "Packages"));
            Directory.CreateDirectory(Path.Combine(_assetsPath, "Images", "Clients"));
        }

        /// <summary>
        /// Each argument is a single id used both as the file name and as the result key.
        /// </summary>
        public static async Task<DownloadResults> DownloadImagesAsync(string moduleId = null, string packageId = null, string clientId = null)
        {
            if (_blobClient == null)
            {
                throw new InvalidOperationException("ImageDownloader not initialized. Call Initialize() first.");
            }

            var results = new DownloadResults();

            // Downloads run one after another, not in parallel, and a null id adds no entry; with
            // moduleId "m1" and clientId "c1" only, TotalAttempted is 2.
            if (moduleId != null)
            {
                results.ModuleResults[moduleId] = await DownloadModuleImage(moduleId);
            }

            if (packageId != null)
            {
                results.PackageResults[packageId] = await DownloadPackageImage(packageId);
            }

            if (clientId != null)
            {
                results.ClientResults[clientId] = await DownloadClientLogo(clientId);
            }

            return results;
        }


        /// <summary>
        /// forceDownload is not read; the old file is replaced once the blob is downloaded, so a
        /// missing blob or a broken download leaves the local image as it was.
        /// </summary>
        private static async Task<bool> DownloadModuleImage(string moduleId, bool forceDownload = false)
        {
            try
            {
                // For id "m1" the blob m1.jpg ends up at Images/Modules/m1.jpg under the asset
                // root.
                string localPath = Path.Combine(_assetsPath, "Images", "Modules", $"{moduleId}.jpg");
                var containerClient = _blobClient.GetBlobContainerClient(_moduleContainer);
                var blobClient = containerClient.GetBlobClient($"{moduleId}.jpg");

                // A missing blob returns false before any local file is touched.
                if (!await blobClient.ExistsAsync())
                {
                    return false;
                }
                // The blob is written to a temporary file first, which replaces the old image once
                // complete; if the download throws, the old image is left as it was.
                var tempPath = localPath + ".tmp";
                // The using block closes the stream before the move, since an open temporary file
                // could not be moved.
                using (var fileStream = File.Create(tempPath))
                {
                    await blobClient.DownloadToAsync(fileStream);
                }
                // The overwrite flag lets the move replace an earlier copy; without it, a second
                // download of the same id would throw and be reported as false.
                File.Move(tempPath, localPath, true);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, from ExistsAsync, the download or the file system, becomes false;
                // a leftover .tmp file is truncated by File.Create on the next attempt.
                return false;
            }
        }

        /// <summary>
        /// Same steps as DownloadModuleImage, against the package container and the Images/Packages
        /// folder.
        /// </summary>
        private static async Task<bool> DownloadPackageImage(string packageId, bool forceDownload = false)
        {
            try
            {
                string localPath = Path.Combine(_assetsPath, "Images", "Packages", $"{packageId}.jpg");
                var containerClient = _blobClient.GetBlobContainerClient(_packageContainer);
                var blobClient = containerClient.GetBlobClient($"{packageId}.jpg");

                if (!await blobClient.ExistsAsync())
                {
                    return false;
                }
                var tempPath = localPath + ".tmp";
                using (var fileStream = File.Create(tempPath))
                {
                    await blobClient.DownloadToAsync(fileStream);
                }
                File.Move(tempPath, localPath, true);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes this client's logo first, so logos of other clients are kept locally.
        /// </summary>
        private static async Task<bool> DownloadClientLogo(string clientId, bool forceDownload = false)
        {
            try
            {
                string clientDir = Path.Combine(_assetsPath, "Images", "Clients");
                string localPath = Path.Combine(clientDir, $"{clientId}.jpg");
                try
                {
                    // Recreates the client folder if it was removed after Initialize.
                    if (Directory.Exists(clientDir))
                    {
                        var existingFiles = Directory.GetFiles(clientDir, $"{clientId}.jpg");

                        if (existingFiles != null && existingFiles.Length > 0)
                        {
                            foreach (var file in existingFiles)
                            {
                                try
                                {
                                    // A failed delete is ignored; the file then stays and the
                                    // existence check below returns true without downloading.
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
                        Directory.CreateDirectory(clientDir);
                    }
                }
                catch
                {
                    // If listing or deleting throws, the method still goes on once the folder can
                    // be created; only a failure here returns false.
                    try
                    {
                        Directory.CreateDirectory(clientDir);
                    }
                    catch
                    {
                        return false;
                    }
                }

                // DownloadImagesAsync passes no forceDownload, so it is false on that path; after
                // the delete above, the file exists here only if it could not be removed.
                if (!forceDownload && File.Exists(localPath))
                {
                    return true;
                }

                var containerClient = _blobClient.GetBlobContainerClient(_clientContainer);
                var blobClient = containerClient.GetBlobClient($"{clientId}.jpg");

                if (!await blobClient.ExistsAsync())
                {
                    return false;
                }

                // Unlike module and package images, the logo is written straight to its final
                // path, with no temporary file.
                using (var fileStream = File.Create(localPath))
                {
                    await blobClient.DownloadToAsync(fileStream);
                    return true;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// One dictionary per kind, keyed by the id passed in, with true when the image was downloaded
    /// or already present.
    /// </summary>
    public class DownloadResults
    {
        public Dictionary<string, bool> ModuleResults { get; set; } = new Dictionary<string, bool>();
        public Dictionary<string, bool> PackageResults { get; set; } = new Dictionary<string, bool>();
        public Dictionary<string, bool> ClientResults { get; set; } = new Dictionary<string, bool>();

        /// <summary>
        /// With ModuleResults {m1: true} and ClientResults {c1: false}, TotalSuccessful is 1 and
        /// TotalAttempted is 2.
        /// </summary>
        public int TotalSuccessful => ModuleResults.Values.Count(v => v) +
                                     PackageResults.Values.Count(v => v) +
                                     ClientResults.Values.Count(v => v);

        public int TotalAttempted => ModuleResults.Count + PackageResults.Count + ClientResults.Count;

        public int GetSkippedCount()
        {
            return 0;
        }
    }
}
