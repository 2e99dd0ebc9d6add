using Azure;
using Evbetro.Core.Cloud.Azure.Storage;
using Xunit;

namespace Evbetro.Core.Tests;

/// <summary>
/// Needs Azurite's blob service (see README); EVBETRO_BLOB_CONNECTION_STRING may point elsewhere.
/// </summary>
public class BlobStorageTests
{
    private static readonly string ConnectionString =
        Environment.GetEnvironmentVariable("EVBETRO_BLOB_CONNECTION_STRING") ?? "UseDevelopmentStorage=true";

    [Fact]
    public async Task ObjectsAndFiles_AreUploadedDownloadedAndDeleted()
    {
        var storage = new BlobStorage("devstoreaccount1", ConnectionString);
        // The "N" format gives 32 lowercase hex digits with no hyphens, so each run gets its own
        // container and a valid container name.
        var container = "core-tests-" + Guid.NewGuid().ToString("N");
        await storage.CreateContainer(container);
        try
        {
            await storage.UploadObject(container, "data.bin", new byte[] { 1, 2, 3 });
            // A second upload under the same name must overwrite rather than fail, so the download
            // below sees only the newer two bytes.
            await storage.UploadObject(container, "data.bin", new byte[] { 4, 5 });
            Assert.Equal(new byte[] { 4, 5 }, await storage.DownloadObject(container, "data.bin"));
            await storage.DeleteObject(container, "data.bin");
            await Assert.ThrowsAsync<RequestFailedException>(() => storage.DownloadObject(container, "data.bin"));

            var dir = Directory.CreateTempSubdirectory("evbetro-blob-").FullName;
            File.WriteAllText(Path.Combine(dir, "up.txt"), "blob file body");
            await storage.UploadFile(container, "docs/up.txt", Path.Combine(dir, "up.txt"));
            await storage.DownloadFile(container, "docs/up.txt", Path.Combine(dir, "down.txt"));
            Assert.Equal("blob file body", File.ReadAllText(Path.Combine(dir, "down.txt")));
            await storage.DeleteFile(container, "docs/up.txt");
            // Deleting the same blob again throws, which shows the first delete really removed it.
            await Assert.ThrowsAsync<RequestFailedException>(() => storage.DeleteFile(container, "docs/up.txt"));
        }
        finally
        {
            // Runs even when an assertion fails, so no test container is left behind.
            await storage.DeleteContainer(container);
        }
    }
}
