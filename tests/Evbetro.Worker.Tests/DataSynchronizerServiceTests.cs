/*
 * Runs DataSynchronizerService.SyncData against a per-test LiteDB pair, a per-test Cassandra
 * keyspace and, for module images, blob storage, and checks both directions of sync. Push tests
 * queue a pending SyncActivityLog with AddPending and expect the record in the cloud tables and
 * the entry marked S. Pull tests insert cloud rows plus a pending LogSync for machine M1 and
 * expect the local collections rebuilt or patched. The constructor seeds the client, its two
 * machines and M1's last-sync time; the local HTTP listener answers the internet check, so
 * stopping it makes a run act offline.
 */
using System.Net;
using System.Net.Sockets;
using Azure.Storage.Blobs;
using Cassandra;
using Cassandra.Data.Linq;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Evbetro.HubSynchronization.Service;
using Evbetro.HubSynchronization.WorkerService;
using Evbetro.HubSynchronization.WorkerService.Data.ScyllaDb;
using Evbetro.HubSynchronization.WorkerService.Utility;
using LiteDB;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using Address = Evbetro.HubSynchronization.LiteDbModel.Address;
using Area = Evbetro.HubSynchronization.LiteDbModel.Area;
using ConfigurationSettings = Evbetro.HubSynchronization.LiteDbModel.ConfigurationSettings;
using ContactNumber = Evbetro.HubSynchronization.LiteDbModel.ContactNumber;
using CreatedBy = Evbetro.HubSynchronization.LiteDbModel.CreatedBy;
using FullName = Evbetro.HubSynchronization.LiteDbModel.FullName;
using Module = Evbetro.HubSynchronization.LiteDbModel.Module;
using Practical = Evbetro.HubSynchronization.LiteDbModel.Practical;

namespace Evbetro.Worker.Tests;

/// <summary>
/// Each test gets its own keyspace in the ScyllaDB stand-in, its own LiteDB pair and a local HTTP
/// listener for the connectivity check. The pull test also needs Azurite on 127.0.0.1:10000.
/// </summary>
public sealed class DataSynchronizerServiceTests : IDisposable
{
    /// <summary>
    /// One root per process, so test runs in separate processes use separate folders.
    /// </summary>
    private static readonly string Root = Path.Combine(Path.GetTempPath(), $"evbetro-worker-tests-{Environment.ProcessId}");
    /// <summary>
    /// The machine this client syncs as; the client record also lists M2, which receives fanned-out
    /// entries.
    /// </summary>
    private const string Machine = "M1";

    /// <summary>
    /// Runs once before any test instance, so the variables are set before any service reads them.
    /// </summary>
    static DataSynchronizerServiceTests()
    {
        Environment.SetEnvironmentVariable("SCYLLA_STANDIN_DATA", Path.Combine(Root, "scylla"));
        // ImageDownloader keeps images under the local application data folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "appdata"));
    }

    /// <summary>
    /// Each test instance gets its own folder for the LiteDB files and sync output, deleted in
    /// Dispose.
    /// </summary>
    private readonly string _dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
    private readonly Guid _clientId = Guid.NewGuid();
    /// <summary>
    /// Answers the internet check; the offline test stops it.
    /// </summary>
    private readonly HttpListener _online = new();
    private readonly DatabaseSettings _settings = new();
    private readonly SharedLiteDbService _lite;
    private readonly ISession _cloud;

    public DataSynchronizerServiceTests()
    {
        Directory.CreateDirectory(_dir);
        var port = FreePort();
        _online.Prefixes.Add($"http://127.0.0.1:{port}/");
        _online.Start();
        // Each request is answered by closing the response with its default status; once the
        // listener is closed GetContextAsync throws and the empty catch ends the loop.
        _ = Task.Run(async () =>
        {
            try { while (true) (await _online.GetContextAsync()).Response.Close(); } catch { }
        });

        // A fresh keyspace name per test keeps each test's cloud rows apart from the others'.
        _settings.ScyllaDb = new ScyllaDbSettings { ContactPoint = "localhost", Port = 9042, Keyspace = "k" + Guid.NewGuid().ToString("N"), Consistency = "One" };
        _settings.LiteDb = new LiteDbSettings { DatabasePath = Path.Combine(_dir, "Evbetro.db"), ConfigDBPath = Path.Combine(_dir, "EvbetroConfig.db") };
        _settings.StorageConnectionString = "UseDevelopmentStorage=true";
        // The internet check goes to the local listener on the port picked above.
        _settings.InternetCheckUrl = $"http://127.0.0.1:{port}/";

        // The configuration database is written and closed before the service opens it, holding
        // the client ID and M1 as the selected machine.
        using (var config = new LiteDatabase(_settings.LiteDb.ConfigDBPath))
            config.GetCollection<ConfigurationSettings>("settings").Insert(new ConfigurationSettings { ClientID = _clientId.ToString(), SelectedMachine = new Machines { MachineID = Machine } });
        _lite = new SharedLiteDbService(_settings.LiteDb.DatabasePath, null);
        // The local client lists M1 and M2; the fan-out test expects M2 to get a pending copy of a
        // pushed entry.
        _lite.Execute(db => db.GetCollection<Client>("Client", BsonAutoId.ObjectId).Insert(new Client
        {
            ClientID = _clientId.ToString(),
            Machines = new List<Machines> { new() { MachineID = Machine }, new() { MachineID = "M2" } }
        }));

        _cloud = Cluster.Builder().AddContactPoint("localhost").Build().Connect(_settings.ScyllaDb.Keyspace);
        // An old LastSyncedOn lets the push test see it move to now and the offline test see it
        // unchanged.
        new Table<ClientMachines>(_cloud).Insert(new ClientMachines { ClientID = _clientId, MachineID = Machine, IsActive = true, LastSyncedOn = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc) }).Execute();
    }

    public void Dispose()
    {
        _online.Close();
        _lite.Dispose();
        // The sync log may still be held open by its file logger, which stops the delete on Windows.
        try { Directory.Delete(_dir, true); Directory.Delete(Path.Combine(Root, "scylla", _settings.ScyllaDb.Keyspace), true); } catch (IOException) { }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Each call builds a new service over the same settings, folder and LiteDB service and runs
    /// one SyncData pass.
    /// </summary>
    private Task Sync() =>
        new DataSynchronizerService(NullLogger<DataSynchronizerService>.Instance, _settings, _dir, _lite, _settings.StorageConnectionString).SyncData();

    /// <summary>
    /// Writes the record, when not null, and a pending entry for M1 in one Execute call, and
    /// returns the entry so its status can be read later; the Client entry in the first push test
    /// passes null and relies on its change list.
    /// </summary>
    private SyncActivityLog AddPending<T>(string table, string entityId, T record, string collection, List<ModifiedChanges>? changes = null)
    {
        var log = new SyncActivityLog
        {
            SyncActivityLogID = Guid.NewGuid(), ClientID = _clientId, UserID = Guid.NewGuid(), MachineID = Machine,
            TableName = table, EntityID = entityId, Status = "P", CreatedOn = DateTime.Now, ModifiedChanges = changes
        };
        _lite.Execute(db =>
        {
            if (record != null) db.GetCollection<T>(collection).Insert(record);
            db.GetCollection<SyncActivityLog>("SyncActivityLog").Insert(log);
        });
        return log;
    }

    /// <summary>
    /// Reads one entry's status: P while pending, S once synced.
    /// </summary>
    private string LocalStatus(Guid logId) =>
        _lite.Execute(db => db.GetCollection<SyncActivityLog>("SyncActivityLog").FindById(logId).Status);

    /// <summary>
    /// A local user with its nested fields filled, pin 1234 and user name local, which tests tell
    /// apart from the cloud user name.
    /// </summary>
    private User LocalUser(Guid userId, string email) => new()
    {
        UserId = userId.ToString(), ClientId = _clientId.ToString(), Pin = "1234", UserName = "local", Email = email,
        Address = new Address { City = "Pune" }, Contacts = new List<ContactNumber>(), FullName = new FullName { FirstName = "Asha" },
        CreatedBy = new CreatedBy { UserId = userId.ToString() }, Roles = new List<string> { "Admin" }
    };

    /// <summary>
    /// Null when no cloud Users row has this ID.
    /// </summary>
    private Users? CloudUser(Guid userId) => new Table<Users>(_cloud).Where(u => u.UserID == userId).FirstOrDefault().Execute();

    [Fact]
    public async Task Push_PendingUserReachesUsersAndClientUsers_IsMarkedSynced_AndStampsTheMachine()
    {
        var userId = Guid.NewGuid();
        var log = AddPending("User", userId.ToString(), LocalUser(userId, "asha@example.org"), "User");
        // The VRAnalytics fields are pushed onto the UnityLog row with the same ID, inserted
        // below, and read back under the cloud names FPSDrop and VRDeviceModel.
        var vr = new VRAnalytics { VRAnalyticsLogID = Guid.NewGuid(), ClientID = _clientId, UserPin = 1234, FpsDrop = 3, VrDeviceModel = "Quest 3", TaskSkipRate = 0.5f };
        AddPending("VRAnalytics", vr.VRAnalyticsLogID.ToString(), vr, "VRAnalytics");
        new Table<UnityLog>(_cloud).Insert(new UnityLog { LogID = vr.VRAnalyticsLogID, ClientID = _clientId }).Execute();
        // No local Client record is written; the change list alone sets the cloud client's Name to
        // Acme.
        AddPending<Client>("Client", _clientId.ToString(), null, "Client", new() { new ModifiedChanges { PropertyName = "Name", NewValue = "Acme" } });

        await Sync();

        var session = new Table<UnityLog>(_cloud).Where(u => u.LogID == vr.VRAnalyticsLogID).FirstOrDefault().Execute();
        Assert.Equal((3f, "Quest 3", 0.5f), (session.FPSDrop, session.VRDeviceModel, session.TaskSkipRate));
        Assert.Equal("asha@example.org", CloudUser(userId)?.Email);
        Assert.Equal("Acme", new Table<Clients>(_cloud).Where(c => c.ClientID == _clientId).FirstOrDefault().Execute()?.Name);
        var link = new Table<ClientUsers>(_cloud).Where(c => c.UserID == userId).FirstOrDefault().Execute();
        // The ClientUsers link carries the local user's pin as a string.
        Assert.Equal((_clientId, "1234"), (link.ClientID, link.UserPin));
        Assert.Equal("S", LocalStatus(log.SyncActivityLogID));
        var machine = new Table<ClientMachines>(_cloud).Where(m => m.ClientID == _clientId && m.MachineID == Machine).FirstOrDefault().Execute();
        // The seeded LastSyncedOn must have moved to within the last five minutes.
        Assert.True(machine.LastSyncedOn > DateTime.UtcNow.AddMinutes(-5));
    }

    [Fact]
    public async Task Pull_ModuleChangeRebuildsTheModuleWithItsPracticalsAndImage()
    {
        var moduleId = Guid.NewGuid();
        _lite.Execute(db =>
        {
            var stale = new Practical { PracticalID = Guid.NewGuid().ToString(), Title = "stale" };
            db.GetCollection<Practical>("Practical").Insert(stale);
            db.GetCollection<Module>("Module").Insert(new Module { ModuleID = moduleId.ToString(), Title = "old", Practicals = new() { stale } });
        });
        new Table<ClientModules>(_cloud).Insert(new ClientModules { ClientID = _clientId, ModuleID = moduleId, ExpiresOn = new DateTime(2030, 1, 1) }).Execute();
        // Orders 2 and 1 are inserted out of sequence; the assertion sorts by Order and expects P1
        // before P2.
        foreach (var order in new short[] { 2, 1 })
            new Table<ModulePracticals>(_cloud).Insert(new ModulePracticals
            {
                ModuleID = moduleId, PracticalID = Guid.NewGuid(), PracticalOrder = order, PracticalTitle = $"P{order}", Title = "Welding",
                BuildInfo = new VRBuild { Name = "Welding.exe", Version = "2", SizeInMB = 10 }, IsActive = true
            }).Execute();
        var logId = Guid.NewGuid();
        // A pending module_practicals entry for M1 is what makes the run rebuild this module.
        new SyncScyllaDBRepo(_cloud).Insert(new LogSync
        {
            LogID = logId, ClientID = _clientId, MachineID = Machine, TableName = "module_practicals",
            EntityID = moduleId.ToString(), Status = "P", CreatedOn = DateTime.UtcNow
        });
        var container = new BlobServiceClient(_settings.StorageConnectionString).GetBlobContainerClient("evbetro-hub-module-images");
        await container.CreateIfNotExistsAsync();
        // The blob is named by the module ID plus .jpg, the same file name the test later reads
        // from the local Modules image folder.
        await container.UploadBlobAsync($"{moduleId}.jpg", BinaryData.FromString("jpeg"));

        await Sync();

        var modules = _lite.Execute(db => db.GetCollection<Module>("Module").Find(m => m.ModuleID == moduleId.ToString()).ToList());
        var module = Assert.Single(modules);
        // Title and build name come from the cloud practical rows, replacing the local title old.
        Assert.Equal(("Welding", "Welding.exe"), (module.Title, module.BuildName));
        Assert.Equal(new[] { "P1", "P2" }, module.Practicals.OrderBy(p => p.Order).Select(p => p.Title));
        // The collection starts with one stale practical and must end with only the two new ones,
        // so the stale one is removed.
        Assert.Equal(2, _lite.Execute(db => db.GetCollection<Practical>("Practical").Count()));
        Assert.Equal("S", new Table<LogSync>(_cloud).Where(l => l.LogID == logId).FirstOrDefault().Execute().Status);
        // On Linux GetFolderPath(LocalApplicationData) follows XDG_DATA_HOME, which the static
        // constructor set under Root.
        var image = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvbetroHub", "Assets", "Images", "Modules", $"{moduleId}.jpg");
        Assert.Equal("jpeg", File.ReadAllText(image));
    }

    [Fact]
    public async Task Pull_PackageChangeWithAChangeListRebuildsThePackageWithTheChange()
    {
        Guid packageId = Guid.NewGuid(), practicalId = Guid.NewGuid(), logId = Guid.NewGuid();
        _lite.Execute(db => db.GetCollection<Package>("Package").Insert(new Package { PackageID = packageId.ToString(), Title = "old" }));
        new Table<ClientPackages>(_cloud).Insert(new ClientPackages { ClientID = _clientId, PackageID = packageId, ExpiresOn = new DateTime(2030, 1, 1) }).Execute();
        // A ModulePracticals row for the same practical is stored next to the package row, under a
        // fresh module ID.
        new Table<ModulePracticals>(_cloud).Insert(new ModulePracticals { ModuleID = Guid.NewGuid(), PracticalID = practicalId, PracticalOrder = 1 }).Execute();
        new Table<PackagePracticals>(_cloud).Insert(new PackagePracticals
        {
            PackageID = packageId, TopicID = Guid.NewGuid(), PracticalID = practicalId, Title = "new", TopicTitle = "Basics", PracticalOrder = 1, TopicOrder = 1,
            CreatedBy = Tuple.Create(Guid.NewGuid(), "admin"), PrimarySpeciality = Tuple.Create(Guid.NewGuid(), Guid.NewGuid())
        }).Execute();
        new SyncScyllaDBRepo(_cloud).Insert(new LogSync
        {
            LogID = logId, ClientID = _clientId, MachineID = Machine, TableName = "package_practicals", EntityID = packageId.ToString(), Status = "P",
            CreatedOn = DateTime.UtcNow, ModifiedChanges = new() { new() { PropertyName = "Title", OldValue = "old", NewValue = "new" } }
        });

        await Sync();

        var package = Assert.Single(_lite.Execute(db => db.GetCollection<Package>("Package").Find(p => p.PackageID == packageId.ToString()).ToList()));
        // The title takes the change list's new value, and the single child folder is named after
        // the topic.
        Assert.Equal(("new", "Basics"), (package.Title, package.Children.Single().Title));
        Assert.Equal("S", new Table<LogSync>(_cloud).Where(l => l.LogID == logId).FirstOrDefault().Execute().Status);
    }

    [Fact]
    public async Task Push_ExistingCloudUserIsUpdatedWithOnlyTheModifiedChanges()
    {
        var userId = Guid.NewGuid();
        new Table<Users>(_cloud).Insert(new Users { UserID = userId, UserName = "cloud", Email = "old@example.org" }).Execute();
        var changes = new List<ModifiedChanges> { new() { PropertyName = "Email", OldValue = "old@example.org", NewValue = "new@example.org" } };
        // The local user also differs from the cloud one in user name, but the change list names
        // only Email.
        AddPending("User", userId.ToString(), LocalUser(userId, "new@example.org"), "User", changes);

        await Sync();

        var user = CloudUser(userId);
        // The cloud user name stays cloud, so only the listed property was written.
        Assert.Equal(("new@example.org", "cloud"), (user?.Email, user?.UserName));
        // Still one row for this ID, so the update added no second user.
        Assert.Single(new Table<Users>(_cloud).Execute(), u => u.UserID == userId);
    }

    [Fact]
    public async Task Push_FinishedPracticalLogGivesTheCloudLogItsEndTimeAndDuration()
    {
        Guid logId = Guid.NewGuid(), userId = Guid.NewGuid(), practicalId = Guid.NewGuid(), moduleId = Guid.NewGuid();
        var start = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        new Table<PracticalLog>(_cloud).Insert(new PracticalLog
        {
            LogID = logId, ClientID = _clientId, LoggedInUser = userId, PracticalID = practicalId, ModuleID = moduleId, StartTime = start, CreatedOn = start
        }).Execute();
        // The local log ends 30 minutes after its start; its collection is PracticalActivityLogs
        // while the entry's table name is PracticalActivityLog.
        var log = AddPending("PracticalActivityLog", logId.ToString(), new PracticalActivityLog
        {
            LogId = logId, ClientID = _clientId.ToString(), LoggedInUser = userId.ToString(), PracticalID = practicalId.ToString(),
            ModuleID = moduleId.ToString(), StartTime = start, EndTime = start.AddMinutes(30), CreatedOn = start
        }, "PracticalActivityLogs");

        await Sync();

        var cloud = new Table<PracticalLog>(_cloud).Where(p => p.LogID == logId).FirstOrDefault().Execute();
        // Duration is stored in ticks: 30 × 60 × 10,000,000 = 18,000,000,000; EndTime is compared
        // after conversion to UTC.
        Assert.Equal((start.AddMinutes(30), TimeSpan.FromMinutes(30).Ticks), (cloud.EndTime?.ToUniversalTime(), cloud.Duration));
        Assert.Equal("S", LocalStatus(log.SyncActivityLogID));
    }

    [Fact]
    public async Task Pull_UserChangePatchesTheExistingLocalUserInPlace()
    {
        var userId = Guid.NewGuid();
        _lite.Execute(db => db.GetCollection<User>("User").Insert(LocalUser(userId, "old@example.org")));
        new Table<Users>(_cloud).Insert(new Users { UserID = userId, UserName = "cloud", Email = "new@example.org" }).Execute();
        new SyncScyllaDBRepo(_cloud).Insert(new LogSync
        {
            LogID = Guid.NewGuid(), ClientID = _clientId, MachineID = Machine, TableName = "users", EntityID = userId.ToString(), Status = "P",
            CreatedOn = DateTime.UtcNow, ModifiedChanges = new() { new() { PropertyName = "Email", NewValue = "new@example.org" } }
        });

        await Sync();

        var user = Assert.Single(_lite.Execute(db => db.GetCollection<User>("User").Find(u => u.UserId == userId.ToString()).ToList()));
        Assert.Equal(("new@example.org", "local"), (user.Email, user.UserName));
    }

    [Fact]
    public async Task Pull_NewClientIsStoredAndItsEntryMarkedAfterTheLogoDownload()
    {
        Guid clientId = Guid.NewGuid(), logId = Guid.NewGuid();
        new Table<Clients>(_cloud).Insert(new Clients { ClientID = clientId, Name = "Beta Clinic" }).Execute();
        new SyncScyllaDBRepo(_cloud).Insert(new LogSync
        {
            LogID = logId, ClientID = _clientId, MachineID = Machine, TableName = "clients", EntityID = clientId.ToString(), Status = "P", CreatedOn = DateTime.UtcNow
        });

        await Sync();

        // The new client is looked up by its own ID, not by the test's client ID.
        Assert.Equal("Beta Clinic", _lite.Execute(db => db.GetCollection<Client>("Client").FindOne(c => c.ClientID == clientId.ToString()))?.Name);
        Assert.Equal("S", new Table<LogSync>(_cloud).Where(l => l.LogID == logId).FirstOrDefault().Execute().Status);
    }

    [Fact]
    public async Task Push_FansTheEntryOutAsPendingToTheClientsOtherMachines()
    {
        var activity = new UserActivityLog { UserActivityLogID = Guid.NewGuid(), ClientID = _clientId.ToString(), UserID = Guid.NewGuid().ToString(), Action = "Login", MachineID = Machine, CreatedOn = DateTime.Now };
        var log = AddPending("UserActivityLog", activity.UserActivityLogID.ToString(), activity, "UserActivityLog");

        await Sync();

        Assert.Equal("Login", new Table<UserLog>(_cloud).Where(u => u.LogID == activity.UserActivityLogID).FirstOrDefault().Execute().Action);
        var entries = new Table<LogSync>(_cloud).Execute().Where(l => l.EntityID == activity.UserActivityLogID.ToString()).OrderBy(l => l.MachineID).ToList();
        // Sorted by machine ID, M1 comes first: the own entry is stored as synced and the copy for
        // M2 as pending.
        Assert.Equal(new[] { (Machine, "S", "log_users"), ("M2", "P", "log_users") }, entries.Select(l => (l.MachineID, l.Status, l.TableName)));
        // The own machine's cloud entry reuses the local entry's ID.
        Assert.Equal(log.SyncActivityLogID, entries[0].LogID);
    }

    [Fact]
    public async Task Push_AnEntryWhosePushFailsIsNotFannedOut()
    {
        // No local record stands behind the entry, so its push fails and it stays pending.
        var log = AddPending("UserActivityLog", Guid.NewGuid().ToString(), new UserActivityLog { UserActivityLogID = Guid.NewGuid() }, "UserActivityLog");

        await Sync();

        // The entry stays pending and no LogSync row exists for its entity ID.
        Assert.Equal("P", LocalStatus(log.SyncActivityLogID));
        Assert.DoesNotContain(new Table<LogSync>(_cloud).Execute(), l => l.EntityID == log.EntityID);
    }

    [Fact]
    public async Task Pull_NewAreaFromASpecialityEntryKeepsItsSpecialities()
    {
        Guid areaId = Guid.NewGuid(), specialityId = Guid.NewGuid();
        new Table<AreaSpeciality>(_cloud).Insert(new AreaSpeciality { AreaID = areaId, AreaName = "Surgery", SpecialityID = specialityId, SpecialityName = "Knee" }).Execute();
        new SyncScyllaDBRepo(_cloud).Insert(new LogSync
        {
            LogID = Guid.NewGuid(), ClientID = _clientId, MachineID = Machine, TableName = "area_speciality",
            EntityID = $"{areaId}~{specialityId}", Status = "P", CreatedOn = DateTime.UtcNow
        });

        await Sync();

        var area = Assert.Single(_lite.Execute(db => db.GetCollection<Area>("Area").Find(a => a.AreaID == areaId.ToString()).ToList()));
        // The area created from this entry holds the one speciality, Knee.
        Assert.Equal("Knee", Assert.Single(area.Speciality).Title);
    }

    [Fact]
    public async Task Offline_CheckFailureLeavesEverythingUntouched()
    {
        var userId = Guid.NewGuid();
        var log = AddPending("User", userId.ToString(), LocalUser(userId, "asha@example.org"), "User");
        // Stopping the listener makes the internet check fail before anything is synced.
        _online.Stop();

        await Sync();

        Assert.Null(CloudUser(userId));
        Assert.Equal("P", LocalStatus(log.SyncActivityLogID));
        var machine = new Table<ClientMachines>(_cloud).Where(m => m.ClientID == _clientId).FirstOrDefault().Execute();
        // LastSyncedOn still has its seeded year, so the machine was not stamped.
        Assert.Equal(2024, machine.LastSyncedOn.Year);
    }
}
