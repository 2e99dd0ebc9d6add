using Evbetro.Core.Adapters;
using SQLite;
using Xunit;

namespace Evbetro.Core.Tests;

public class SQLiteAdapterTests
{
    public class Item
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int Qty { get; set; }
    }

    [Fact]
    public void Rows_AreCreatedQueriedUpdatedAndDeleted()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("evbetro-sqlite-").FullName, "items.db");
        var adapter = new SQLiteAdapter(path);
        adapter.Create<Item>();

        // Insert returns the number of rows written, and AutoIncrement assigns Id.
        Assert.Equal(1, adapter.Insert(new Item { Name = "bolt", Qty = 3 }));
        Assert.Equal(1, adapter.Insert(new Item { Name = "nut", Qty = 9 }));

        var nut = adapter.Query<Item>("SELECT * FROM Item WHERE Qty > ? AND Name = ?", 5, "nut").Single();
        nut.Qty = 10;
        Assert.Equal(1, adapter.Update(nut));
        Assert.Equal(10, adapter.Get<Item>(nut.Id).Qty);

        // Both rows change, so 2 is returned; Qty goes from 3 to 4 for bolt and from 10 to 11 for
        // nut.
        Assert.Equal(2, adapter.Execute("UPDATE Item SET Qty = Qty + ?", 1));
        Assert.Equal(new[] { 4, 11 }, adapter.GetAll<Item>().OrderBy(i => i.Id).Select(i => i.Qty).ToArray());

        Assert.Equal(1, adapter.Delete(nut));
        // A missing key throws instead of returning null.
        Assert.ThrowsAny<InvalidOperationException>(() => adapter.Get<Item>(nut.Id));
        Assert.Single(adapter.GetAll<Item>());
    }
}
