namespace Evbetro.Core.Interfaces;

/// <summary>
/// Interface used to store and retrieve any document data. e.g. NoSQL Databases
/// </summary>
public interface IDatabaseDocument
{
    /// <summary>
    /// A given name becomes the target of later document operations.
    /// </summary>
    object CreateCollection<T>(string name="");
    object Insert<T>(T document);
    bool Update<T>(T document);
    /// <summary>
    /// id is matched against the document _id.
    /// </summary>
    bool Delete<T>(object id);
    bool DropCollection<T>();

    //Storage operations
    object GetStorage<T>(string files="", string chunks="");
    /// <summary>
    /// fileID is the file's unique key.
    /// </summary>
    object UploadFile<T>(T fileID, string filePath);
    object UploadFileStream<T>(T fileID, string fileName, Stream stream );
    /// <summary>
    /// Throws if fileID is unknown.
    /// </summary>
    void DownloadFile<T>(T fileID, string filePath);
    void DownloadFileStream<T>(T fileID, Stream stream);
}
