using Evbetro.Core.Interfaces;

using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Identity;

namespace Evbetro.Core.Cloud.Azure.Storage;


/// <summary>
/// A class that represents the Azure Blob Storage service.
/// </summary>
public class BlobStorage: IObjectStorage
{
    private readonly BlobServiceClient _client;


    /// <summary>
    /// A class that represents the Azure Blob Storage service.
    /// </summary>
    public BlobStorage(string storageName, string connectionString = "")
    {
        // With no connection string the account URL is built from the name and
        // DefaultAzureCredential is used; otherwise the name is ignored.
        if(string.IsNullOrEmpty(connectionString)) { _client = new BlobServiceClient(new Uri("https://"+storageName+".blob.core.windows.net/"), new DefaultAzureCredential()); return; }
        _client = new BlobServiceClient(connectionString);
    }

    /// <summary>
    /// Method to create the Azure Blob Containers.
    /// </summary>
    public async Task CreateContainer(string containerName)
    {
        // Create the Azure Blob Container
        await _client.CreateBlobContainerAsync(containerName);
    }

    /// <summary>
    /// Method to delete the Azure Blob Containers.
    /// </summary>
    public async Task DeleteContainer(string containerName)
    {
        // Delete the Azure Blob Container
        await _client.DeleteBlobContainerAsync(containerName);
    }

    /// <summary>
    /// Method to upload a File as an Azure Blob Storage Object/Blob.
    /// </summary>
    public async Task UploadFile(string containerName, string fileName, string filePath)
    {
        // Name the blob and upload the file
        await _client.GetBlobContainerClient(containerName).GetBlobClient(fileName).UploadAsync(filePath, true);
    }

    /// <summary>
    /// Method to download a File from the Azure Blob Storage Object/Blob.
    /// </summary>
    public async Task DownloadFile(string containerName, string fileName, string filePath)
    {
        // Download the Azure Blob Storage Object to a Local File
        await _client.GetBlobContainerClient(containerName).GetBlobClient(fileName).DownloadToAsync(filePath);
    }

    /// <summary>
    /// Method to delete a Azure Blob Storage Object/Blob.
    /// </summary>
    public async Task DeleteFile(string containerName, string fileName)
    {
        // Delete the Azure Blob Storage Object
        await _client.GetBlobContainerClient(containerName).GetBlobClient(fileName).DeleteAsync();
    }

    /// <summary>
    /// Method to upload a data as an Azure Blob Storage Object/Blob.
    /// </summary>
    public async Task UploadObject(string containerName, string objectName, byte[] objectData)
    {
        // Get the client for the blob
        var blobClient = _client.GetBlobContainerClient(containerName).GetBlobClient(objectName);

        // Make a new stream for the copy of objectData
        var memoryStream = new MemoryStream(objectData, false);

        // Upload the stream to the Azure Blob Storage
        await blobClient.UploadAsync(memoryStream, true);
        // The stream is not closed if the upload throws.
        memoryStream.Close();
    }

    /// <summary>
    /// Method to download a data from Azure Blob Storage Object/Blob.
    /// </summary>
    public async Task<byte[]> DownloadObject(string containerName, string objectName)
    {
        // Get the client for the blob
        var blobClient = _client.GetBlobContainerClient(containerName).GetBlobClient(objectName);

        // Make a new stream for the copy of objectData; and then download the Azure blob to the stream
        var memoryStream = new MemoryStream();
        // The whole blob is buffered in memory, so large blobs need matching memory.
        await blobClient.DownloadToAsync(memoryStream);

        // Return the downloaded data
        return memoryStream.ToArray();
    }

    /// <summary>
    /// Method to delete a Azure Blob Storage Object/Blob.
    /// </summary>
    public async Task DeleteObject(string containerName, string objectName)
    {
        // Delete the Azure Blob Storage Object
        await _client.GetBlobContainerClient(containerName).GetBlobClient(objectName).DeleteAsync();
    }

}
