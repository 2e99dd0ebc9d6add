/*
 * Runs the Hub's own DataSynchronizerService against a local LiteDB store and a ScyllaDB keyspace
 * seeded by HubSeed. Onboard makes this machine belong to the seeded client in three places: the
 * settings document, the local Client with this MAC, and a client_machines row in Scylla. It also
 * replaces the local users with one trainee who becomes the current user. The first test queues
 * one change in each direction and checks both arrive after SyncData. The theory checks
 * SyncPromptService alone against a single seeded SyncActivityLog row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Cassandra.Data.Linq;
using Evbetro.Hub.Repository;
using Evbetro.Hub.Services;
using Evbetro.Hub.Utility;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.ScyllaDbModel;
using Evbetro.HubSynchronization.WorkerService;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Evbetro.Hub.Tests;

/// <summary>
/// The dashboard's sync: this machine onboarded for "Acme Hospital" (settings document, local
/// client, client_machines row), the Hub's DataSynchronizerService from App's container.
/// </summary>
public class SyncTests
{
    /// <summary>
    /// Fixed so that the same user can be addressed in both the local store and the Scylla UPDATE.
    /// </summary>
    private const string TraineeId = "a2222222-2222-4222-8222-222222222222";

    /// <summary>
    /// Returns the MAC address it onboards, so the test can queue cloud changes for this machine.
    /// </summary>
    private static string Onboard()
    {
        var mac = AppState.GetMacAddress().First();
        var repository = App.ServiceProvider.GetRequiredService<ConfigurationSettingsRepository>();
        var settings = repository.GetConfigurationSettings();
        settings.ClientID = HubSeed.AcmeClientId;
        settings.SelectedMachine = new Machines { MachineID = mac, IsActive = true };
        repository.Update(settings);
        HubSeed.Local(db =>
        {
            // Dropping the sync log starts the prompt decision with no sync history.
            db.DropCollection("SyncActivityLog");
            var clients = db.GetCollection<Client>("Client");
            clients.DeleteAll();
            clients.Insert(new Client { ClientID = HubSeed.AcmeClientId, Name = "Acme Hospital", IsActive = true, Machines = new List<Machines> { new() { MachineID = mac } } });
            var users = db.GetCollection<User>("User");
            users.DeleteAll();
            // The insert's result is returned because HubSeed.Local takes a function with a
            // result.
            return users.Insert(new User { UserId = TraineeId, ClientId = HubSeed.AcmeClientId, UserName = "trainee", Email = "trainee@acme.example", IsActive = true });
        });
        // The Scylla side of the onboarding, with a fixed LastSyncedOn.
        new Table<ClientMachines>(HubSeed.Scylla()).Insert(new ClientMachines { ClientID = Guid.Parse(HubSeed.AcmeClientId), MachineID = mac, IsActive = true, LastSyncedOn = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc) }).Execute();
        AppState.Instance.CurrentUser = HubSeed.Local(db => db.GetCollection<User>("User").FindOne(u => u.UserId == TraineeId));
        AppState.Instance.MachineMacID = mac;
        return mac;
    }

    [AvaloniaFact]
    public async Task The_Hubs_sync_moves_a_pending_change_up_and_a_cloud_change_down()
    {
        await HubTestApp.StartAsync();
        HubSeed.SeedScylla();
        HubSeed.Online();
        var mac = Onboard();
        var prompt = App.ServiceProvider.GetRequiredService<SyncPromptService>();
        try
        {
            // Local: a login activity waits. Cloud: the trainee's email changed, queued for this machine.
            var activity = new UserActivityLog { UserActivityLogID = Guid.NewGuid(), ClientID = HubSeed.AcmeClientId, UserID = TraineeId, MachineID = mac, Action = "Log In", CreatedOn = DateTime.Now };
            App.ServiceProvider.GetRequiredService<UserActivityRepository>().AddUserActivityLog(activity);
            var scylla = HubSeed.Scylla();
            await scylla.ExecuteAsync(new Cassandra.SimpleStatement("UPDATE users SET email = ? WHERE user_id = ?", "t.new@acme.example", Guid.Parse(TraineeId)));
            new Table<LogSync>(scylla).Insert(new LogSync
            {
                LogID = Guid.NewGuid(), ClientID = Guid.Parse(HubSeed.AcmeClientId), MachineID = mac, TableName = "users", EntityID = TraineeId, Status = "P", CreatedOn = DateTime.UtcNow,
                ModifiedChanges = new List<ModifiedChanges> { new() { PropertyName = "Email", OldValue = "trainee@acme.example", NewValue = "t.new@acme.example" } }
            }).Execute();
            // The sync log was dropped in Onboard, so a prompt is expected before syncing.
            Assert.True(prompt.ShouldPromptForSync());

            await App.ServiceProvider.GetRequiredService<DataSynchronizerService>().SyncData();

            // Upload: the local login activity appears in Scylla's UserLog under the same id.
            Assert.Contains(new Table<UserLog>(HubSeed.Scylla()).Execute(), l => l.LogID == activity.UserActivityLogID && l.Action == "Log In");
            // Download: the queued Email change has been applied to the local user.
            Assert.Equal("t.new@acme.example", HubSeed.Local(db => db.GetCollection<User>("User").FindOne(u => u.UserId == TraineeId).Email));
            // After the sync, the prompt is no longer expected.
            Assert.False(prompt.ShouldPromptForSync());
        }
        finally
        {
            AppState.Instance.CurrentUser = null;
        }
    }

    /// <summary>
    /// null seeds no log; "P" seeds a row with status "P" and no SyncedOn; "S-2d" and "S-1h" seed
    /// status "S" synced two days or one hour ago.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(null, true)]
    [InlineData("P", true)]
    [InlineData("S-2d", true)]
    [InlineData("S-1h", false)]
    public async Task The_sync_prompt_is_offered_without_a_successful_sync_in_the_last_day(string? lastLog, bool prompted)
    {
        await HubTestApp.StartAsync();
        HubSeed.Local(db =>
        {
            // Each case starts from an empty sync log.
            db.DropCollection("SyncActivityLog");
            if (lastLog != null)
                db.GetCollection<SyncActivityLog>("SyncActivityLog").Insert(new SyncActivityLog
                {
                    SyncActivityLogID = Guid.NewGuid(), TableName = "UserActivityLog", Status = lastLog[..1],
                    SyncedOn = lastLog == "P" ? null : DateTime.Now - (lastLog == "S-2d" ? TimeSpan.FromDays(2) : TimeSpan.FromHours(1))
                });
            // HubSeed.Local needs a result; nothing uses this one.
            return 0;
        });

        Assert.Equal(prompted, App.ServiceProvider.GetRequiredService<SyncPromptService>().ShouldPromptForSync());
    }
}
