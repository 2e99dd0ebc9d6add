// Calls each job of Evbetro.Core the way a caller would and prints what came back.
// Usage: dotnet run --project examples/Evbetro.Core.Example -- [text] [blob connection string] [scylla host]
using Evbetro.Core;
using Evbetro.Core.Adapters;
using Evbetro.Core.Cloud.Azure.Storage;
using Evbetro.Core.Cloud.ScyllaDB;
using Evbetro.Core.Services;
using LiteDB;

var text = args.Length > 0 ? args[0] : "hello from the Evbetro core example";
var blobConnection = args.Length > 1 ? args[1] : "UseDevelopmentStorage=true";
var scyllaHost = args.Length > 2 ? args[2] : "localhost";
var work = Directory.CreateTempSubdirectory("evbetro-example-").FullName;
Console.WriteLine($"text: {text}\nwork folder: {work}\n");

// LiteDB: a document and a stored file.
var lite = new LiteDBAdapter(Path.Combine(work, "example.db"));
var notes = (ILiteCollection<Note>)lite.CreateCollection<Note>("notes");
var id = lite.Insert(new Note { Text = text });
Console.WriteLine($"LiteDB document {id}: {notes.FindById((BsonValue)id).Text}");
File.WriteAllText(Path.Combine(work, "note.txt"), text);
lite.UploadFile("$/example/note.txt", Path.Combine(work, "note.txt"));
lite.DownloadFile("$/example/note.txt", Path.Combine(work, "note.back.txt"));
Console.WriteLine($"LiteDB file read back: {File.ReadAllText(Path.Combine(work, "note.back.txt"))}");

// SQLite: a row written and read back with a ? argument.
var sql = new SQLiteAdapter(Path.Combine(work, "example.sqlite"));
sql.Create<Row>();
sql.Insert(new Row { Text = text });
var row = sql.Query<Row>("SELECT * FROM Row WHERE Text = ?", text).First();
Console.WriteLine($"SQLite row {row.Id}: {row.Text}");

// Serilog: console always, plus a daily file under the program's folder.
var logName = $"logs/example-{Guid.NewGuid():N}.log";
var log = new SerilogAdapter(Common.LogLevels.Information,
    new Dictionary<Common.LogTargets, object> { [Common.LogTargets.FileLogger] = logName });
log.WriteDebug("below the minimum, not written");
log.WriteInformation($"logged: {text}");
log.WriteError("an error with its exception", new InvalidOperationException("example failure"));
var logFile = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "logs"), Path.GetFileNameWithoutExtension(logName) + "*").Single();
using (var reader = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
    Console.WriteLine($"log file {logFile}:\n{reader.ReadToEnd()}");

// Security: hash, AES-GCM and RSA-OAEP round trips, ECDSA signature check.
Console.WriteLine($"SHA3-256 (Base64): {SecurityService.HashSHA3_256(text)}");
var aesKey = SecurityService.BytesToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
var sealedBytes = SecurityService.EncryptAES_GCM(text, aesKey);
Console.WriteLine($"AES-GCM: {sealedBytes.Length} bytes, decrypted: {SecurityService.DecryptAES_GCM(sealedBytes, aesKey)}");
var (rsaPublic, rsaPrivate) = SecurityService.GenerateKeyPairRSA(2048);
var rsaBytes = SecurityService.EncryptRSA_OAEP(text, 2048, rsaPublic);
Console.WriteLine($"RSA-OAEP: {rsaBytes.Length} bytes, decrypted: {SecurityService.DecryptRSA_OAEP(rsaBytes, 2048, rsaPrivate)}");
var (ecPublic, ecPrivate) = SecurityService.GenerateKeyPairECDSA();
var signature = SecurityService.SignDataECDSA(SecurityService.UTF8StringToBytes(text), ecPrivate);
Console.WriteLine($"ECDSA signature valid: {SecurityService.VerifySignatureECDSA(SecurityService.UTF8StringToBytes(text), signature, ecPublic)}, " +
                  $"on changed text: {SecurityService.VerifySignatureECDSA(SecurityService.UTF8StringToBytes(text + "!"), signature, ecPublic)}");

// Azure Blob Storage (Azurite): an object and a file uploaded and downloaded.
var blob = new BlobStorage("devstoreaccount1", blobConnection);
var container = "example-" + Guid.NewGuid().ToString("N");
await blob.CreateContainer(container);
await blob.UploadObject(container, "text.bin", SecurityService.UTF8StringToBytes(text));
Console.WriteLine($"Blob object read back: {SecurityService.BytesToUTF8String(await blob.DownloadObject(container, "text.bin"))}");
await blob.UploadFile(container, "note.txt", Path.Combine(work, "note.txt"));
await blob.DownloadFile(container, "note.txt", Path.Combine(work, "note.blob.txt"));
Console.WriteLine($"Blob file read back: {File.ReadAllText(Path.Combine(work, "note.blob.txt"))}");
await blob.DeleteContainer(container);

// ScyllaDB (the stand-in in stubs/Cassandra): a CQL row written and read back.
// The stand-in keeps its tables as JSON files under SCYLLA_STANDIN_DATA; this run uses its own folder.
if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SCYLLA_STANDIN_DATA")))
    Environment.SetEnvironmentVariable("SCYLLA_STANDIN_DATA", Path.Combine(work, "scylla"));
var scylla = new ScyllaCluster(scyllaHost, "example", "example");
scylla.Connect("evbetro");
var noteId = Guid.NewGuid();
// ScyllaCluster sends the CQL text as is, so the values are written into it.
await scylla.ExecuteQuery($"INSERT INTO example_notes (note_id, text) VALUES ({noteId}, '{text.Replace("'", "''")}')");
var scyllaNote = (await scylla.GetObjects<ScyllaNote>($"SELECT * FROM example_notes WHERE note_id = {noteId}")).Single();
Console.WriteLine($"CQL row {scyllaNote.NoteId}: {scyllaNote.Text}");
scylla.Disconnect();

class Note
{
    public int Id { get; set; }
    public string Text { get; set; } = "";
}

[Cassandra.Mapping.Attributes.Table("example_notes")]
class ScyllaNote
{
    [Cassandra.Mapping.Attributes.Column("note_id"), Cassandra.Mapping.Attributes.PartitionKey]
    public Guid NoteId { get; set; }
    [Cassandra.Mapping.Attributes.Column("text")]
    public string Text { get; set; } = "";
}

class Row
{
    [SQLite.PrimaryKey, SQLite.AutoIncrement]
    public int Id { get; set; }
    public string Text { get; set; } = "";
}
