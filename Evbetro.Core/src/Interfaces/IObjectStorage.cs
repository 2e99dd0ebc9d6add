/*
 * Declares asynchronous operations on named containers and on the items inside them, each item
 * addressed by container name plus item name; BlobStorage implements it with Azure Blob Storage.
 */
namespace Evbetro.Core.Interfaces;

/// <summary>
/// Interface which defines methods to store and retrieve any object.
/// </summary>
public interface IObjectStorage
{
    Task CreateContainer(string containerName);
    Task DeleteContainer(string containerName);
    
    /// <summary>
    /// Moves data between a local file path and a named item; in BlobStorage an upload replaces any
    /// existing item of that name.
    /// </summary>
    Task UploadFile(string containerName, string fileName, string filePath);
    Task DownloadFile(string containerName, string fileName, string filePath);
    Task DeleteFile(string containerName, string fileName);

    /// <summary>
    /// Carries an item's contents as an in-memory byte array instead of a local file.
    /// </summary>
    Task UploadObject(string containerName, string objectName, byte[] objectData);
    Task<byte[]> DownloadObject(string containerName, string objectName);
    Task DeleteObject(string containerName, string objectName);

}
