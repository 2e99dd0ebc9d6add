/*
 * Drives the analytics view in a headless window through its PIN popup and checks what it shows
 * for a fixed set of seeded sessions. Each test awaits the shared start-up, builds a Seed, opens
 * the view with OpenAsync, enters a PIN with EnterPinAsync and then polls with Until while the
 * view loads its data. Seed swaps the VRAnalytics rows for five known sessions and restores the
 * old rows when disposed. The figures asserted below are worked out from Seed's rows, so changing
 * a session there changes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ClosedXML.Excel;
using Evbetro.Hub.Parts;
using Evbetro.Hub.ViewModels;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.Service;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Evbetro.Hub.Tests;

/// <summary>
/// The analytics view as the dashboard opens it: the PIN popup first, then the sessions of the
/// VRAnalytics collection joined to users, modules, practicals and packages. Each test puts its
/// own rows in place and the collection's previous rows back afterwards.
/// </summary>
public class AnalyticsViewTests
{
    /// <summary>
    /// Pins of the seeded administrator and two trainees; Session turns them into integer UserPin
    /// values with int.Parse, and Dispose deletes the users by these same strings.
    /// </summary>
    private const string AdminPin = "731001", AlicePin = "731002", BobPin = "731003";
    /// <summary>
    /// Module IDs used by the Module rows, by the practicals' Module field and, through NewPackage,
    /// as the package IDs, so Dispose removes both modules and packages by these two strings.
    /// </summary>
    private const string M1 = "a71a0000-0000-0000-0000-000000000001", M2 = "a71a0000-0000-0000-0000-000000000002";
    /// <summary>
    /// P1 belongs to module One and package Alpha, P2 to module Two and package Beta; the package
    /// filter and profile assertions depend on this pairing.
    /// </summary>
    private const string P1 = "a71a0000-0000-0000-0000-000000000003", P2 = "a71a0000-0000-0000-0000-000000000004";

    [AvaloniaFact]
    public async Task Administrator_pin_after_a_refused_one_shows_everyones_statistics_insights_and_every_chart()
    {
        await HubTestApp.StartAsync();
        using var seed = new Seed();
        var (host, view, popup) = await OpenAsync();
        var submit = popup.FindControl<Button>("SubmitButton")!;
        // Submit is disabled before any PIN has been typed.
        Assert.False(submit.IsEnabled);

        // A PIN that matches no seeded user must show the error and leave the popup open.
        await EnterPinAsync(popup, "999999");
        await Until(() => popup.FindControl<TextBlock>("ErrorMessage")!.IsVisible);
        Assert.True(popup.IsVisible);

        await EnterPinAsync(popup, AdminPin);
        // Only Alice and Bob have sessions, so the list holds two users even though the
        // administrator's PIN was entered.
        await Until(() => !popup.IsVisible && view.FindControl<ListBox>("UserListBox")!.ItemCount == 2);
        var model = (AnalyticsViewModel)view.DataContext!;
        // From Seed: durations 600 + 300 + 420 + 900 + 300 = 2520 s over 5 sessions average 504 s
        // = 00:08:24, and 2 of the 5 sessions are completed, giving 40.0%.
        Assert.Equal((2, 5, "00:08:24", "40.0%"), (model.TotalUsers, model.TotalSessions, model.AverageSessionDuration, model.CompletionRate));
        // Module One's completion rates 100, 100 and 80 average 93.3%; Module Two's 50 and 40
        // average 45.0%, the lower one, which is why Module Two is the attention module.
        Assert.Equal("Module One\n93.3% completion\n3 sessions", view.FindControl<TextBlock>("BestModuleText")!.Text);
        Assert.Equal("Module One\n3 sessions\n2 users", view.FindControl<TextBlock>("MostUsedModuleText")!.Text);
        Assert.Equal("Module Two\n45.0% completion\nNeeds improvement", view.FindControl<TextBlock>("AttentionModuleText")!.Text);
        // 69.2% is the mean of the two module averages, (93.3 + 45.0) / 2, not the mean over
        // sessions, which would be 370 / 5 = 74.0%.
        Assert.Equal("69.2% avg completion\n5 total sessions\n2 active users", view.FindControl<TextBlock>("OverallAverageText")!.Text);
        foreach (var chart in new[] { "SessionDurationChart", "TaskCompletionChart", "ModulePerformanceChart", "DeviceUsageChart", "LocationChart", "UsageHeatmapChart" })
            Assert.NotEmpty(view.FindControl<Canvas>(chart)!.Children);
        // Every variant of the session-duration chart draws without throwing.
        var chartType = view.GetLogicalDescendants().OfType<ComboBox>().First(c => c.ItemsSource is List<string> types && types.Contains("Daily Trend Line"));
        // Counting down makes the final assignment index 0 straight after index 1, so the first
        // variant is also drawn through a real selection change.
        for (var i = chartType.ItemCount - 1; i >= 0; i--)
            chartType.SelectedIndex = i;
        // Checked after the loop, so this is the canvas left by the last selection.
        Assert.NotEmpty(view.FindControl<Canvas>("SessionDurationChart")!.Children);
        host.Close();
    }

    [AvaloniaFact]
    public async Task Thirty_modules_on_a_chart_page_keep_their_bars_inside_the_chart_area()
    {
        await HubTestApp.StartAsync();
        // 28 extra modules plus One and Two make 30, each with a session, so the module chart must
        // fit 30 bars.
        using var seed = new Seed(extraModules: 28);
        var (host, view, popup) = await OpenAsync();
        await EnterPinAsync(popup, AdminPin);
        await Until(() => view.FindControl<ListBox>("UserListBox")!.ItemCount == 2);

        var chart = view.FindControl<Canvas>("ModulePerformanceChart")!;
        // Rectangles without a tooltip are left out, so only tooltipped shapes count as bars.
        var bars = chart.Children.OfType<Avalonia.Controls.Shapes.Rectangle>().Where(r => ToolTip.GetTip(r) != null).ToList();
        // Distinct tooltips are counted rather than shapes, so there must be 30 different
        // tooltips, one per module.
        Assert.Equal(30, bars.Select(ToolTip.GetTip).Distinct().Count());
        // Each bar's right edge must stay at least 60 units inside the canvas width.
        Assert.All(bars, bar => Assert.True(Canvas.GetLeft(bar) + bar.Width <= chart.Width - 60));
        host.Close();
    }

    [AvaloniaFact]
    public async Task Trainee_pin_shows_only_the_trainees_own_sessions()
    {
        await HubTestApp.StartAsync();
        using var seed = new Seed();
        var (host, view, popup) = await OpenAsync();

        await EnterPinAsync(popup, AlicePin);
        var list = view.FindControl<ListBox>("UserListBox")!;
        // The wait also needs the profile panel filled, so the trainee's own profile appears
        // without picking it from the list.
        await Until(() => list.ItemCount == 1 && view.FindControl<StackPanel>("UserDetailsContent")!.Children.Count > 0);
        var model = (AnalyticsViewModel)view.DataContext!;
        // Only Alice's three sessions are counted; Bob's two are not.
        Assert.Equal((1, 3), (model.TotalUsers, model.TotalSessions));
        Assert.Equal(AlicePin, ((UserAnalyticsData)list.Items[0]!).UserPin);
        // The first tab is hidden for a trainee PIN.
        Assert.False(view.FindControl<TabControl>("AnalyticsTabControl")!.Items.Cast<TabItem>().First().IsVisible);
        // One device, so its one slice is the whole circle.
        Assert.Contains(view.FindControl<Canvas>("DeviceUsageChart")!.Children, c => c is Avalonia.Controls.Shapes.Path { Data: Avalonia.Media.EllipseGeometry });
        host.Close();
    }

    [AvaloniaFact]
    public async Task Package_module_and_search_filters_narrow_the_user_list_and_a_pick_opens_the_profile_with_its_packages()
    {
        await HubTestApp.StartAsync();
        using var seed = new Seed();
        var (host, view, popup) = await OpenAsync();
        await EnterPinAsync(popup, AdminPin);
        var list = view.FindControl<ListBox>("UserListBox")!;
        await Until(() => list.ItemCount == 2);
        // Reads the list's pins afresh on each call, so every assertion sees the list after the
        // latest filter change.
        string[] Pins() => list.Items.Cast<UserAnalyticsData>().Select(u => u.UserPin).ToArray();

        // Package Beta holds only practical P2 of module Two, and only Alice has sessions there.
        Select(view.FindControl<ComboBox>("PackageFilterCombo")!, "Package Beta");
        Assert.Equal(new[] { AlicePin }, Pins());
        // Each filter is reset before the next is set, so one filter narrows the list at a time.
        Select(view.FindControl<ComboBox>("PackageFilterCombo")!, "All Packages");
        Select(view.FindControl<ComboBox>("ModuleFilterCombo")!, "Module Two");
        Assert.Equal(new[] { AlicePin }, Pins());
        Select(view.FindControl<ComboBox>("ModuleFilterCombo")!, "All Modules");
        // The search text matches the user name bob; RunJobs lets the change reach the list before
        // the pins are read.
        view.FindControl<TextBox>("UserSearchBox")!.Text = "bob";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(new[] { BobPin }, Pins());

        // Bob is the one entry left after the search, so index 0 selects him.
        list.SelectedIndex = 0;
        await Until(() => view.FindControl<StackPanel>("UserDetailsContent")!.Children.Count > 0);
        Assert.False(view.FindControl<TextBlock>("NoUserSelectedText")!.IsVisible);
        // Bob's sessions use practical P1, which sits in Package Alpha's folder, so his profile
        // lists that package.
        Assert.Contains(view.FindControl<StackPanel>("UserDetailsContent")!.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Package Alpha");
        host.Close();
    }

    [AvaloniaFact]
    public async Task Export_writes_one_row_per_named_task_of_each_session_to_a_workbook_in_Downloads()
    {
        await HubTestApp.StartAsync();
        using var seed = new Seed();
        // HOME is saved and pointed at a folder under the test data root, whose Downloads folder
        // is where the workbook is looked for; the finally block puts the old value back because
        // all tests in the process share the environment.
        var home = Environment.GetEnvironmentVariable("HOME");
        var profile = Path.Combine(HubTestApp.DataRoot, "home");
        Directory.CreateDirectory(Path.Combine(profile, "Downloads"));
        Environment.SetEnvironmentVariable("HOME", profile);
        try
        {
            var (host, view, popup) = await OpenAsync();
            await EnterPinAsync(popup, AdminPin);
            await Until(() => view.FindControl<ListBox>("UserListBox")!.ItemCount == 2);
            // Export is found by its content inside HeaderGrid and clicked by raising the routed
            // Click event.
            view.FindControl<Grid>("HeaderGrid")!.GetLogicalDescendants().OfType<Button>()
                .First(b => (string?)b.Content == "Export").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

            List<string[]>? rows = null;
            // The workbook may not exist yet or may still be being written, so any exception while
            // opening or reading counts as not ready and Until tries again; Single also throws if
            // several export files are present.
            await Until(() =>
            {
                try
                {
                    using var book = new XLWorkbook(Directory.GetFiles(Path.Combine(profile, "Downloads"), "AnalyticsData_*.xlsx").Single());
                    rows = book.Worksheet("Analytics Data").RowsUsed()
                        .Select(r => new[] { r.Cell(1).GetString(), r.Cell(3).GetString(), r.Cell(8).GetString(), r.Cell(17).GetString() }).ToList();
                    return true;
                }
                catch (Exception) { return false; }
            });
            // Newest session first; a session's task rows share its merged session cells.
            Assert.Equal(new[]
            {
                "UserName|Module|SessionDuration (HH:MM:SS)|Task Names",
                "bob|Module One|00:05:00|", "bob|Module One|00:15:00|",
                "alice|Module Two|00:07:00|", "alice|Module Two|00:05:00|Calibrate",
                "alice|Module One|00:10:00|Calibrate", "|||Assemble",
            }, rows!.Select(r => string.Join("|", r)));
            host.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }

    /// <summary>
    /// Shows the view in a 1400 by 900 host window and waits until the host owns exactly one
    /// window, which is taken as the PIN popup.
    /// </summary>
    private static async Task<(Window, AnalyticsView, PinValidationPopup)> OpenAsync()
    {
        var view = new AnalyticsView();
        var host = new Window { Content = view, Width = 1400, Height = 900 };
        host.Show();
        await Until(() => host.OwnedWindows.Count == 1);
        return (host, view, (PinValidationPopup)host.OwnedWindows[0]);
    }

    /// <summary>
    /// Types the PIN, raises Click on Submit and waits until the PIN box is enabled, whether the
    /// PIN was accepted or refused.
    /// </summary>
    private static async Task EnterPinAsync(PinValidationPopup popup, string pin)
    {
        popup.FindControl<TextBox>("PinTextBox")!.Text = pin;
        popup.FindControl<Button>("SubmitButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => popup.FindControl<TextBox>("PinTextBox")!.IsEnabled);
    }

    /// <summary>
    /// Picks the ComboBoxItem whose content equals the text; Single throws when none or several
    /// match.
    /// </summary>
    private static void Select(ComboBox combo, string text) =>
        combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().Single(i => (string?)i.Content == text);

    /// <summary>
    /// Polls up to 500 times, running queued UI-thread jobs and pausing 10 ms each round (about
    /// five seconds), then asserts the condition so a timeout fails the test.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 500 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Assert.True(done());
    }

    /// <summary>
    /// An administrator and two trainees; Alice has three sessions over modules One and Two, Bob
    /// two in module One. Package Alpha holds module One's practical, package Beta module Two's.
    /// </summary>
    private sealed class Seed : IDisposable
    {
        /// <summary>
        /// The database service of the running App, so the view and Seed work on the same
        /// collections.
        /// </summary>
        private readonly SharedLiteDbService _db = App.ServiceProvider.GetRequiredService<SharedLiteDbService>();
        /// <summary>
        /// The VRAnalytics rows present before the test, put back by Dispose.
        /// </summary>
        private readonly List<VRAnalytics> _saved;

        public Seed(int extraModules = 0)
        {
            // The existing rows are read before the collection is cleared, so they survive the
            // test.
            _saved = _db.Execute(db => db.GetCollection<VRAnalytics>("VRAnalytics").FindAll().ToList());
            _db.Execute(db =>
            {
                // Clearing first makes the seeded sessions the whole collection, so totals such as
                // 5 sessions are exact.
                db.GetCollection<VRAnalytics>("VRAnalytics").DeleteAll();
                db.GetCollection<User>("User").Insert(new[]
                {
                    NewUser(AdminPin, "admin", "Ada", "Admin", "Admin"),
                    NewUser(AlicePin, "alice", "Alice", "Archer", "Trainee"),
                    NewUser(BobPin, "bob", "Bob", "Baker", "Trainee"),
                });
                db.GetCollection<Module>("Module").Insert(new[] { new Module { ModuleID = M1, Title = "Module One" }, new Module { ModuleID = M2, Title = "Module Two" } });
                db.GetCollection<Practical>("Practical").Insert(new[] { new Practical { PracticalID = P1, Title = "Practical One", Module = M1 }, new Practical { PracticalID = P2, Title = "Practical Two", Module = M2 } });
                db.GetCollection<Package>("Package").Insert(new[] { NewPackage(M1, "Package Alpha", P1, "Practical One"), NewPackage(M2, "Package Beta", P2, "Practical Two") });
                db.GetCollection<VRAnalytics>("VRAnalytics").Insert(new[]
                {
                    Session(AlicePin, M1, P1, new DateTime(2026, 3, 2, 10, 0, 0), 600, 100, true, "Leeds", "Calibrate", "Assemble"),
                    Session(AlicePin, M2, P2, new DateTime(2026, 3, 3, 11, 0, 0), 300, 50, false, "Leeds", "Calibrate"),
                    Session(AlicePin, M2, P2, new DateTime(2026, 3, 4, 12, 0, 0), 420, 40, false, "Leeds"),
                    Session(BobPin, M1, P1, new DateTime(2026, 3, 5, 14, 0, 0), 900, 100, true, "York"),
                    Session(BobPin, M1, P1, new DateTime(2026, 3, 6, 15, 0, 0), 300, 80, false, "York"),
                });
                // For i = 1 the ID ends in 000000000001 (12 digits, zero-padded) and the title is
                // Extra 01; the a71b prefix is what Dispose deletes by.
                var extra = Enumerable.Range(1, extraModules).Select(i => $"a71b0000-0000-0000-0000-{i:D12}").ToList();
                db.GetCollection<Module>("Module").Insert(extra.Select(id => new Module { ModuleID = id, Title = "Extra " + id[^2..] }));
                // Each extra module gets one short Alice session on practical P1, so it appears in
                // the module chart.
                db.GetCollection<VRAnalytics>("VRAnalytics").Insert(extra.Select(id => Session(AlicePin, id, P1, new DateTime(2026, 3, 7), 60, 70, false, "Leeds")));
            });
        }

        /// <summary>
        /// Restores the saved sessions and deletes only the seeded users, modules, practicals and
        /// packages, matched by their pins, IDs and the a71b prefix.
        /// </summary>
        public void Dispose()
        {
            _db.Execute(db =>
            {
                var analytics = db.GetCollection<VRAnalytics>("VRAnalytics");
                analytics.DeleteAll();
                analytics.Insert(_saved);
                db.GetCollection<User>("User").DeleteMany(u => u.Pin == AdminPin || u.Pin == AlicePin || u.Pin == BobPin);
                db.GetCollection<Module>("Module").DeleteMany(m => m.ModuleID == M1 || m.ModuleID == M2 || m.ModuleID.StartsWith("a71b"));
                db.GetCollection<Practical>("Practical").DeleteMany(p => p.PracticalID == P1 || p.PracticalID == P2);
                // NewPackage gave the packages the module IDs as PackageID, hence the match on M1
                // and M2.
                db.GetCollection<Package>("Package").DeleteMany(p => p.PackageID == M1 || p.PackageID == M2);
            });
        }

        private static User NewUser(string pin, string userName, string first, string last, string role) => new()
        {
            UserId = Guid.NewGuid().ToString(), Pin = pin, UserName = userName, Email = userName + "@example.org",
            FullName = new FullName { FirstName = first, LastName = last }, Roles = new List<string> { role },
        };

        private static Package NewPackage(string id, string title, string practicalId, string practicalTitle) => new()
        {
            PackageID = id, Title = title,
            Children = { new PackageFolder { Title = "Folder", Practicals = { new Practical { PracticalID = practicalId, Title = practicalTitle } } } },
        };

        /// <summary>
        /// EndTime is start plus the seconds, engagement is half the duration and the device name
        /// comes from the city, so all of Alice's sessions share one device and Bob's share
        /// another.
        /// </summary>
        private static VRAnalytics Session(string pin, string module, string practical, DateTime start, float seconds, float completion, bool completed, string city, params string[] tasks) => new()
        {
            UserPin = int.Parse(pin), ModuleId = module, PracticalId = practical, StartTime = start, EndTime = start.AddSeconds(seconds),
            SessionDuration = seconds, EngagementTime = seconds / 2, TaskCompletionRate = completion, IsModuleCompleted = completed,
            DeviceName = "HEADSET-" + city, LocationData = new LocationData { City = city },
            TaskData = tasks.Select(t => new TaskData { TaskName = t, TaskStatus = "Done" }).ToList(),
        };
    }
}
