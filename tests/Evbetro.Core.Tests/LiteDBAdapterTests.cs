using Evbetro.Core.Adapters;
using LiteDB;
using Xunit;

namespace Evbetro.Core.Tests;

public class LiteDBAdapterTests
{
    public class Note
    {
        public int Id { get; set; }
        public string Text { get; set; } = "";
    }

    public class Tag : Note { }

    private static string TempPath(string name) =>
        Path.Combine(Directory.CreateTempSubdirectory("evbetro-litedb-").FullName, name);

    [Fact]
    public void Documents_AreInsertedUpdatedAndDeleted()
    {
        var adapter = new LiteDBAdapter(TempPath("docs.db"));
        var notes = (ILiteCollection<Note>)adapter.CreateCollection<Note>();

        var id = (BsonValue)adapter.Insert(new Note { Text = "first" });
        Assert.True(adapter.Update(new Note { Id = id.AsInt32, Text = "changed" }));
        Assert.Equal("changed", notes.FindById(id).Text);

        Assert.True(adapter.Delete<Note>(id.AsInt32));
        Assert.False(adapter.Delete<Note>(id.AsInt32));
        Assert.Equal(0, notes.Count());
    }

    [Fact]
    public void NamedCollection_StaysTheTarget_UntilACollectionWithoutNameIsCreated()
    {
        var adapter = new LiteDBAdapter(TempPath("named.db"));
        var archive = (ILiteCollection<Note>)adapter.CreateCollection<Note>("archive");
        adapter.Insert(new Note { Text = "archived" });

        // A collection created without a name clears "archive", so the next type has its own.
        var tags = (ILiteCollection<Tag>)adapter.CreateCollection<Tag>();
        adapter.Insert(new Tag { Text = "tag" });

        Assert.Equal("archived", archive.FindAll().Single().Text);
        Assert.Equal("tag", tags.FindAll().Single().Text);
        Assert.True(adapter.DropCollection<Tag>());
        Assert.Equal(1, archive.Count());
    }

    [Fact]
    public void DropCollection_WithoutName_DropsTheTypesDefaultCollection()
    {
        var adapter = new LiteDBAdapter(TempPath("drop.db"));
        var notes = (ILiteCollection<Note>)adapter.CreateCollection<Note>();
        adapter.Insert(new Note { Text = "gone" });

        Assert.True(adapter.DropCollection<Note>());
        Assert.Equal(0, notes.Count());
    }

    [Fact]
    public void Files_RoundTrip_ThroughPathAndStream()
    {
        var source = TempPath("source.txt");
        File.WriteAllText(source, "stored file body");
        var adapter = new LiteDBAdapter(TempPath("files.db"));

        adapter.UploadFile("$/docs/source.txt", source);
        var copy = source + ".copy";
        adapter.DownloadFile("$/docs/source.txt", copy);
        Assert.Equal("stored file body", File.ReadAllText(copy));

        adapter.GetStorage<string>("myfiles", "mychunks");
        adapter.UploadFileStream("$/docs/stream.bin", "stream.bin", new MemoryStream(new byte[] { 1, 2, 3 }));
        var read = new MemoryStream();
        adapter.DownloadFileStream("$/docs/stream.bin", read);
        Assert.Equal(new byte[] { 1, 2, 3 }, read.ToArray());

        Assert.ThrowsAny<Exception>(() => adapter.DownloadFile("$/docs/missing.txt", copy));
    }
}
