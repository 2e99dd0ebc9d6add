using Evbetro.Core.Cloud.ScyllaDB;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Xunit;

namespace Evbetro.Core.Tests;

/// <summary>
/// ScyllaCluster over the ScyllaDB stand-in (stubs/Cassandra). Each test gives the store its own
/// folder through SCYLLA_STANDIN_DATA; the tests that set it stay in this one class.
/// </summary>
public class ScyllaClusterTests : IDisposable
{
    private const string Keyspace = "evbetro";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own data folder.
    /// </summary>
    private readonly string _data = Path.Combine(Path.GetTempPath(), "scylla-standin-" + Guid.NewGuid().ToString("N"));
    private readonly ScyllaCluster _cluster;

    public ScyllaClusterTests()
    {
        // Set before the cluster is built and connected, so the store opens in this test's folder.
        Environment.SetEnvironmentVariable("SCYLLA_STANDIN_DATA", _data);
        _cluster = new ScyllaCluster("localhost", "user", "password");
        _cluster.Connect(Keyspace);
    }

    public void Dispose()
    {
        _cluster.Disconnect();
        // The variable is process-wide; clearing it keeps this folder from leaking into later
        // tests.
        Environment.SetEnvironmentVariable("SCYLLA_STANDIN_DATA", null);
        if (Directory.Exists(_data)) Directory.Delete(_data, true);
    }

    [Fact]
    public async Task ExecuteQuery_Insert_IsReadBackByGetObjects()
    {
        var areaId = Guid.NewGuid();
        var specialityId = Guid.NewGuid();

        await _cluster.ExecuteQuery("INSERT INTO area_speciality (area_id, speciality_id, area_name, speciality_name, is_deleted) " +
                                    $"VALUES ({areaId}, {specialityId}, 'Surgery', 'O''Brien method', false)");
        var rows = await _cluster.GetObjects<AreaSpeciality>($"SELECT * FROM area_speciality WHERE area_id = {areaId}");

        var row = Assert.Single(rows);
        Assert.Equal(specialityId, row.SpecialityID);
        Assert.Equal("Surgery", row.AreaName);
        Assert.Equal("O'Brien method", row.SpecialityName);
        Assert.False(row.IsDeleted);
    }

    [Fact]
    public async Task GetObjects_ReadsATableFileSeededByHand()
    {
        var clientId = Guid.NewGuid();
        var adminId = Guid.NewGuid();
        // A table file sits at <data>/<keyspace>/<table>.json.
        Directory.CreateDirectory(Path.Combine(_data, Keyspace));
        // The second row leaves most columns out and is excluded by the is_active filter.
        File.WriteAllText(Path.Combine(_data, Keyspace, "clients.json"), $$"""
            [
              { "client_id": "{{clientId}}", "name": "Acme Hospital", "is_active": true, "no_of_machines": 2,
                "address": { "city": "Pune", "country": "IN" },
                "created_by": [ "{{adminId}}", "admin" ],
                "created_on": "2025-03-01T08:30:00Z" },
              { "client_id": "{{Guid.NewGuid()}}", "name": "Other", "is_active": false }
            ]
            """);

        var rows = await _cluster.GetObjects<Clients>("SELECT * FROM clients WHERE is_active = true ALLOW FILTERING");

        var client = Assert.Single(rows);
        Assert.Equal(clientId, client.ClientID);
        Assert.Equal("Acme Hospital", client.Name);
        Assert.Equal(2, client.NoOfMachines);
        Assert.Equal("Pune", client.Address.City);
        // The JSON object maps to Address, and the two-element array maps to the CreatedBy tuple.
        Assert.Equal(Tuple.Create(adminId, "admin"), client.CreatedBy);
        Assert.Equal(new DateTime(2025, 3, 1, 8, 30, 0, DateTimeKind.Utc), client.CreatedOn);
        // updated_on is missing from the file, so it comes back as null.
        Assert.Null(client.UpdatedOn);
    }
}
