using System;
using System.IO;
using System.Linq;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Evbetro.Hub.Utility
{
    /// <summary>
    /// Helper class for managing image paths and setting resource-based images in Avalonia.
    /// </summary>
    public static class ImagePathHelper
    {
        /// <summary>
    /// Gets the path to the user data Assets directory
    /// </summary>
    /// <returns>User data assets directory path</returns>
    private static string GetUserDataAssetsPath()
    {
        // LocalApplicationData\EvbetroHub\Assets is the root for downloaded images.
        var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(Path.Combine(appDataPath, "EvbetroHub"), "Assets");
    }

        /// <summary>
        /// Appends a snapshot of the image folders to image_debug.log, listing at most 10 files per
        /// folder, and never throws.
        /// </summary>
        public static void LogImageDirectoryContents()
        {
            try
            {
                var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var debugDir = Path.Combine(appDataPath, "EvbetroHub", "logs");
                var logFile = Path.Combine(debugDir, "image_debug.log");
                var imagesDir = Path.Combine(appDataPath, "EvbetroHub", "Assets", "Images");
                
                Directory.CreateDirectory(debugDir);
                
                var content = $"\n[{DateTime.Now:HH:mm:ss}] === IMAGE DIRECTORY SCAN ===\n";
                content += $"[{DateTime.Now:HH:mm:ss}] Images directory: {imagesDir}\n";
                
                if (Directory.Exists(imagesDir))
                {
                    var moduleDir = Path.Combine(imagesDir, "Modules");
                    var packageDir = Path.Combine(imagesDir, "Packages");
                    
                    content += $"[{DateTime.Now:HH:mm:ss}] Modules directory exists: {Directory.Exists(moduleDir)}\n";
                    content += $"[{DateTime.Now:HH:mm:ss}] Packages directory exists: {Directory.Exists(packageDir)}\n";
                    
                    if (Directory.Exists(moduleDir))
                    {
                        var moduleFiles = Directory.GetFiles(moduleDir, "*.*");
                        content += $"[{DateTime.Now:HH:mm:ss}] Module files found: {moduleFiles.Length}\n";
                        foreach (var file in moduleFiles.Take(10)) // Show first 10
                        {
                            content += $"[{DateTime.Now:HH:mm:ss}]   - {Path.GetFileName(file)}\n";
                        }
                    }
                    
                    if (Directory.Exists(packageDir))
                    {
                        var packageFiles = Directory.GetFiles(packageDir, "*.*");
                        content += $"[{DateTime.Now:HH:mm:ss}] Package files found: {packageFiles.Length}\n";
                        foreach (var file in packageFiles.Take(10)) // Show first 10
                        {
                            content += $"[{DateTime.Now:HH:mm:ss}]   - {Path.GetFileName(file)}\n";
                        }
                    }
                }
                else
                {
                    content += $"[{DateTime.Now:HH:mm:ss}] Images directory does not exist!\n";
                }
                
                content += $"[{DateTime.Now:HH:mm:ss}] === END DIRECTORY SCAN ===\n\n";
                File.AppendAllText(logFile, content);
            }
            catch (Exception)
            {
                // Swallow any exceptions from debugging
            }
        }

        /// <summary>
        /// Gets the full path for a module image based on module ID.
        /// </summary>
        /// <param name="moduleId">The module ID.</param>
        /// <returns>The path to the module image.</returns>
        public static string GetModuleImagePath(string moduleId)
        {
            // Lookup order: downloaded .jpg, then .jpeg, then the temp folder, then an embedded
            // asset for this ID, then Default.jpg.
            try
            {
                // Add debugging for our specific module
                if (moduleId == "06cb69f3-70f1-416a-bd72-f5d73695d7e7")
                {
                    // A full folder scan is logged only for this one module ID.
                    LogImageDirectoryContents();
                }

                var userDataPath = GetUserDataAssetsPath();
                
                // First priority: User downloaded images
                var downloadedJpgPath = Path.Combine(userDataPath, "Images", "Modules", $"{moduleId}.jpg");
                var downloadedJpegPath = Path.Combine(userDataPath, "Images", "Modules", $"{moduleId}.jpeg");
                
                // Second priority: Legacy temp path installation images (for backward compatibility)
                var tempPath = Path.Combine(Path.GetTempPath(), "EvbetroHub", "Assets");
                var modulesJpgPath = Path.Combine(tempPath, "Images", "Modules", $"{moduleId}.jpg");
                var modulesJpegPath = Path.Combine(tempPath, "Images", "Modules", $"{moduleId}.jpeg");
                
                // Debug logging to file
                var debugDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvbetroHub", "logs");
                var logFile = Path.Combine(debugDir, "image_debug.log");
                Directory.CreateDirectory(debugDir);
                
                var logContent = $"[{DateTime.Now:HH:mm:ss}] Looking for module image: {moduleId}\n";
                logContent += $"[{DateTime.Now:HH:mm:ss}] Checking JPG: {downloadedJpgPath}\n";
                logContent += $"[{DateTime.Now:HH:mm:ss}] JPG exists: {File.Exists(downloadedJpgPath)}\n";
                logContent += $"[{DateTime.Now:HH:mm:ss}] Checking JPEG: {downloadedJpegPath}\n";
                logContent += $"[{DateTime.Now:HH:mm:ss}] JPEG exists: {File.Exists(downloadedJpegPath)}\n";
                // A log line is appended on every call, so the log file keeps growing.
                File.AppendAllText(logFile, logContent);
                
                // Check user data downloaded images first (highest priority)
                if (File.Exists(downloadedJpgPath))
                {
                    var imagePath = new Uri(downloadedJpgPath).AbsoluteUri;
                    File.AppendAllText(logFile, $"[{DateTime.Now:HH:mm:ss}] Using downloaded JPG: {imagePath}\n");
                    return imagePath;
                }
                if (File.Exists(downloadedJpegPath))
                {
                    return new Uri(downloadedJpegPath).AbsoluteUri;
                }

                // Check temp path installation images (legacy support)
                if (File.Exists(modulesJpgPath))
                {
                    return new Uri(modulesJpgPath).AbsoluteUri;
                }
                if (File.Exists(modulesJpegPath))
                {
                    return new Uri(modulesJpegPath).AbsoluteUri;
                }
                	
                // Fallback to default image or resource file
                var resourceJpgPath = $"avares://Evbetro.Hub/Assets/Images/Modules/{moduleId}.jpg";
                var resourceJpegPath = $"avares://Evbetro.Hub/Assets/Images/Modules/{moduleId}.jpeg";
                
                // AssetLoader requires the Avalonia platform to be initialized; any failure here
                // falls through to the catch.
                if (AssetLoader.Exists(new Uri(resourceJpgPath)))
                {
                    return resourceJpgPath;
                }
                
                if (AssetLoader.Exists(new Uri(resourceJpegPath)))
                {
                    return resourceJpegPath;
                }
                
                // Final fallback to default module image
                File.AppendAllText(logFile, $"[{DateTime.Now:HH:mm:ss}] Using default image for module: {moduleId}\n");
                return "avares://Evbetro.Hub/Assets/Images/Modules/Default.jpg";
            }
            catch (Exception ex)
            {
                // Return default image if there's any error
                return "avares://Evbetro.Hub/Assets/Images/Modules/Default.jpg";
            }
        }

        /// <summary>
        /// Gets the full path for a package image based on package ID.
        /// </summary>
        /// <param name="packageId">The package ID.</param>
        /// <returns>The path to the package image.</returns>
        public static string GetPackageImagePath(string packageId)
        {
            // Packages only look for .jpg, unlike modules, which also accept .jpeg.
            try
            {
                var userDataPath = GetUserDataAssetsPath();
                
                // First priority: User downloaded images
                var downloadedPath = Path.Combine(userDataPath, "Images", "Packages", $"{packageId}.jpg");
                
                // Second priority: Legacy temp path installation images (for backward compatibility)
                var tempPath = Path.Combine(Path.GetTempPath(), "EvbetroHub", "Assets");
                var packagesPath = Path.Combine(tempPath, "Images", "Packages", $"{packageId}.jpg");
                
                // Check user data downloaded images first (highest priority)
                if (File.Exists(downloadedPath))
                {
                    return new Uri(downloadedPath).AbsoluteUri;
                }

                // Check temp path installation images (legacy support)
                if (File.Exists(packagesPath))
                {
                    return new Uri(packagesPath).AbsoluteUri;
                }
                	
                // Fallback to resource file
                var resourcePath = $"avares://Evbetro.Hub/Assets/Images/Packages/{packageId}.jpg";
                if (AssetLoader.Exists(new Uri(resourcePath)))
                {
                    return resourcePath;
                }
                
                // Final fallback to default package image
                return "avares://Evbetro.Hub/Assets/Images/Packages/Default.jpg";
            }
            catch (Exception)
            {
                // Return default image if there's any error
                return "avares://Evbetro.Hub/Assets/Images/Packages/Default.jpg";
            }
        }

        /// <summary>
        /// Checks if a downloaded module image exists for the given module ID.
        /// </summary>
        /// <param name="moduleId">The module ID.</param>
        /// <returns>True if downloaded image exists; otherwise, false.</returns>
        public static bool HasDownloadedModuleImage(string moduleId)
        {
            // Checks only downloaded and temp files, so embedded assets do not count as
            // downloaded.
            var userDataPath = GetUserDataAssetsPath();
            
            // Check user data path first
            var downloadedJpg = Path.Combine(userDataPath, "Images", "Modules", $"{moduleId}.jpg");
            var downloadedJpeg = Path.Combine(userDataPath, "Images", "Modules", $"{moduleId}.jpeg");
            
            // Check legacy temp path
            var tempPath = Path.Combine(Path.GetTempPath(), "EvbetroHub", "Assets");
            var tempJpg = Path.Combine(tempPath, "Images", "Modules", $"{moduleId}.jpg");
            var tempJpeg = Path.Combine(tempPath, "Images", "Modules", $"{moduleId}.jpeg");
            
            return File.Exists(downloadedJpg) || File.Exists(downloadedJpeg) || 
                   File.Exists(tempJpg) || File.Exists(tempJpeg);
        }

        /// <summary>
        /// Checks if a downloaded package image exists for the given package ID.
        /// </summary>
        /// <param name="packageId">The package ID.</param>
        /// <returns>True if downloaded image exists; otherwise, false.</returns>
        public static bool HasDownloadedPackageImage(string packageId)
        {
            var userDataPath = GetUserDataAssetsPath();
            
            // Check user data path first
            var downloadedPath = Path.Combine(userDataPath, "Images", "Packages", $"{packageId}.jpg");
            
            // Check legacy temp path
            var tempPath = Path.Combine(Path.GetTempPath(), "EvbetroHub", "Assets");
            var tempPathFile = Path.Combine(tempPath, "Images", "Packages", $"{packageId}.jpg");
            
            return File.Exists(downloadedPath) || File.Exists(tempPathFile);
        }

        /// <summary>
        /// Creates a Bitmap instance from a downloaded local file path or fallback to resource.
        /// </summary>
        /// <param name="moduleId">The module ID.</param>
        /// <returns>A Bitmap instance.</returns>
        public static Bitmap? CreateModuleBitmap(string moduleId)
        {
            // Same order as GetModuleImagePath, but it returns a loaded Bitmap, or null if loading
            // fails, even the default.
            try
            {
                var userDataPath = GetUserDataAssetsPath();
                
                // Check user data downloaded images first (highest priority)
                var downloadedJpgPath = Path.Combine(userDataPath, "Images", "Modules", $"{moduleId}.jpg");
                var downloadedJpegPath = Path.Combine(userDataPath, "Images", "Modules", $"{moduleId}.jpeg");
                
                if (File.Exists(downloadedJpgPath))
                {
                    using var fileStream = File.OpenRead(downloadedJpgPath);
                    // The Bitmap reads the stream during construction, so the stream can be
                    // disposed once this returns.
                    return new Bitmap(fileStream);
                }

                if (File.Exists(downloadedJpegPath))
                {
                    using var fileStream = File.OpenRead(downloadedJpegPath);
                    return new Bitmap(fileStream);
                }
                
                // Check legacy temp path installation images
                var tempPath = Path.Combine(Path.GetTempPath(), "EvbetroHub", "Assets");
                var modulesJpgPath = Path.Combine(tempPath, "Images", "Modules", $"{moduleId}.jpg");
                var modulesJpegPath = Path.Combine(tempPath, "Images", "Modules", $"{moduleId}.jpeg");
                
                if (File.Exists(modulesJpgPath))
                {
                    using var fileStream = File.OpenRead(modulesJpgPath);
                    return new Bitmap(fileStream);
                }

                if (File.Exists(modulesJpegPath))
                {
                    using var fileStream = File.OpenRead(modulesJpegPath);
                    return new Bitmap(fileStream);
                }

                // Fallback to default image or resource file
                var resourceJpgPath = $"avares://Evbetro.Hub/Assets/Images/Modules/{moduleId}.jpg";
                var resourceJpegPath = $"avares://Evbetro.Hub/Assets/Images/Modules/{moduleId}.jpeg";
                
                if (AssetLoader.Exists(new Uri(resourceJpgPath)))
                {
                    using var resourceStream = AssetLoader.Open(new Uri(resourceJpgPath));
                    return new Bitmap(resourceStream);
                }

                if (AssetLoader.Exists(new Uri(resourceJpegPath)))
                {
                    using var resourceStream = AssetLoader.Open(new Uri(resourceJpegPath));
                    return new Bitmap(resourceStream);
                }

                // Final fallback to default module image
                using var defaultStream = AssetLoader.Open(new Uri("avares://Evbetro.Hub/Assets/Images/Modules/Default.jpg"));
                return new Bitmap(defaultStream);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Creates a Bitmap instance from a downloaded local file path or fallback to resource.
        /// </summary>
        /// <param name="packageId">The package ID.</param>
        /// <returns>A Bitmap instance.</returns>
        public static Bitmap? CreatePackageBitmap(string packageId)
        {
            // Unlike the module version, this retries Default.jpg after an error and returns null
            // only when that also fails.
            try
            {
                var userDataPath = GetUserDataAssetsPath();
                
                // Check user data downloaded images first (highest priority)
                var downloadedPath = Path.Combine(userDataPath, "Images", "Packages", $"{packageId}.jpg");
                
                if (File.Exists(downloadedPath))
                {
                    using var fileStream = File.OpenRead(downloadedPath);
                    return new Bitmap(fileStream);
                }
                
                // Check legacy temp path installation images
                var tempPath = Path.Combine(Path.GetTempPath(), "EvbetroHub", "Assets");
                var tempFilePath = Path.Combine(tempPath, "Images", "Packages", $"{packageId}.jpg");
                
                if (File.Exists(tempFilePath))
                {
                    using var fileStream = File.OpenRead(tempFilePath);
                    return new Bitmap(fileStream);
                }
                	
                // Fallback to default image or resource file
                var resourcePath = $"avares://Evbetro.Hub/Assets/Images/Packages/{packageId}.jpg";
                if (AssetLoader.Exists(new Uri(resourcePath)))
                {
                    using var resourceStream = AssetLoader.Open(new Uri(resourcePath));
                    return new Bitmap(resourceStream);
                }
                
                // Final fallback to default package image
                using var defaultStream = AssetLoader.Open(new Uri("avares://Evbetro.Hub/Assets/Images/Packages/Default.jpg"));
                return new Bitmap(defaultStream);
            }
            catch (Exception)
            {
                // Try to load default image, return null if that fails too
                try
                {
                    using var defaultStream = AssetLoader.Open(new Uri("avares://Evbetro.Hub/Assets/Images/Packages/Default.jpg"));
                    return new Bitmap(defaultStream);
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}
