/*
 * Drives the dashboard's package browsing and the packages grid in headless windows. The catalogue
 * rows come from CatalogSeed, which adds them to the shared LiteDB and removes them on Dispose.
 * Each test opens a window, waits for bound controls to appear with Until, presses them with Press
 * and Find, and reads the resulting view and its view model. The first test walks speciality,
 * package, folder and topic to a practical list and back. The second checks that an expired
 * package is refused both from its card and from a practical search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Evbetro.Hub.Parts;
using Evbetro.Hub.Utility;
using Evbetro.Hub.ViewModels;
using Evbetro.Hub.Views;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.HubSynchronization.Service;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Evbetro.Hub.Tests.UiSteps;
using Speciality = Evbetro.HubSynchronization.LiteDbModel.Speciality;

namespace Evbetro.Hub.Tests;

/// <summary>
/// The dashboard's packages: the left panel's area and speciality filter, a package's tree, a
/// topic's practicals and the expiry refusal. Each test adds its own rows and removes them after.
/// </summary>
public class PackageBrowsingTests
{
    /// <summary>
    /// The dashboard's content box, whose Content is the view currently shown.
    /// </summary>
    private static ContentControl Box(DashboardView dashboard) => dashboard.FindControl<ContentControl>("BoxContents")!;

    [AvaloniaFact]
    public async Task A_speciality_filters_the_grid_a_package_topic_opens_its_practicals_and_Back_returns_to_the_topic()
    {
        await HubTestApp.StartAsync();
        using var seed = new CatalogSeed();
        // The headless window is given a fixed size for layout.
        var window = new Window { Width = 1400, Height = 900, Content = new DashboardView() };
        window.Show();
        var dashboard = (DashboardView)window.Content;
        ((DashboardHomeViewModel)dashboard.DataContext!).AreaGroups.Single(g => g.AreaName == "Test Surgery").IsExpanded = true;

        // Controls are found by their DataContext: this waits for the Border bound to the item
        // titled Test Cardiac in area Test Surgery.
        await Until(() => dashboard.FindDescendant<Border>(c => c is PackageViewModel { Title: "Test Cardiac", Area: "Test Surgery" }) != null);
        Press(Find<Border>(dashboard, c => c is PackageViewModel { Title: "Test Cardiac", Area: "Test Surgery" }));
        await Until(() => Box(dashboard).Content is PackagesGridView);
        var grid = (PackagesGridViewModel)((PackagesGridView)Box(dashboard).Content!).DataContext!;
        // Only Heart Valve is in Test Surgery with Test Cardiac: Old Knee has Test Ortho, and
        // Cardiac Nursing is in Test Nursing.
        Assert.Equal(new[] { "Heart Valve" }, grid.FilteredPackages.Select(p => p.Title));

        await Until(() => dashboard.FindDescendant<TextBlock>(c => c is PackageViewModel { Title: "Heart Valve" }) != null);
        // Opening the package, then its Valves folder, then the Valve Repair topic follows the
        // tree CatalogSeed builds.
        Press(Find<TextBlock>(dashboard, c => c is PackageViewModel { Title: "Heart Valve" }));
        await Until(() => Box(dashboard).Content is PackageView);
        await Until(() => dashboard.FindDescendant<TextBlock>(c => c is PackageViewModel { Title: "Valves" }) != null);
        Press(Find<TextBlock>(dashboard, c => c is PackageViewModel { Title: "Valves" }));
        await Until(() => dashboard.FindDescendant<TextBlock>(c => c is PackageViewModel { Title: "Valve Repair" }) != null);
        Press(Find<TextBlock>(dashboard, c => c is PackageViewModel { Title: "Valve Repair" }));

        await Until(() => Box(dashboard).Content is Practicals);
        var practicals = (PracticalViewModel)((Practicals)Box(dashboard).Content!).DataContext!;
        // The breadcrumb joins the package and topic titles with " > " and ends with "Practical
        // List".
        Assert.Equal((CatalogSeed.PackageId, "Heart Valve > Valve Repair Practical List"), (practicals.PackageId, practicals.Breadcrumb));
        var row = Assert.Single(practicals.PagedData);
        // The row's Module is the module ID, and its button reads Download.
        Assert.Equal(("Suture the valve", CatalogSeed.ModuleId, "Download"), (row.Title, row.Module, row.ButtonText));

        // The Back button's command is executed directly rather than pressed.
        Box(dashboard).GetVisualDescendants().OfType<Button>().First(b => "‹ Back".Equals(b.Content)).Command!.Execute(null);
        // Back returns to the package view with the Valve Repair topic selected again.
        await Until(() => dashboard.FindDescendant<TreeViewItem>(c => c is PackageViewModel { Title: "Valve Repair" })?.IsSelected == true);
        Assert.IsType<PackageView>(Box(dashboard).Content);
        // The dashboard's selection text keeps the package and topic path.
        Assert.Equal("Heart Valve > Valve Repair", ((DashboardHomeViewModel)dashboard.DataContext!).OptSelected);
        window.Close();
    }

    [AvaloniaFact]
    public async Task An_expired_package_is_refused_from_its_card_and_from_a_practical_search_and_a_current_one_opens()
    {
        await HubTestApp.StartAsync();
        using var seed = new CatalogSeed();
        var view = new PackagesGridView();
        var selected = new List<string>();
        // Each PackageSelected event adds its title, so the list shows which presses got through.
        view.PackageSelected += (_, e) => selected.Add(e.SelectedPackage.Title);
        var window = new Window { Width = 1400, Height = 900, Content = view };
        window.Show();
        var overlay = view.FindControl<LoadingOverlay>("PackagesLoadingOverlay")!;

        await Until(() => view.FindDescendant<TextBlock>(c => c is PackageViewModel { Title: "Old Knee" }) != null);
        // Old Knee's ExpiresOn lies three days in the past, so pressing its card shows the overlay
        // instead of selecting the package.
        Press(Find<TextBlock>(view, c => c is PackageViewModel { Title: "Old Knee" }));
        await Until(() => overlay.IsVisible);
        Assert.Equal("Package expired", overlay.Message);
        // The overlay hides again after showing the message.
        await Until(() => !overlay.IsVisible);

        ((PackagesGridViewModel)view.DataContext!).SearchText = "Brace the";
        await Until(() => view.FindDescendant<Border>(c => c is PracticalSearchResult) != null);
        // The search result for "Brace the knee" belongs to Old Knee, so opening it is refused the
        // same way.
        Press(Find<Border>(view, c => c is PracticalSearchResult { PackageTitle: "Old Knee" }));
        await Until(() => overlay.IsVisible);
        Assert.Equal("Package expired", overlay.Message);
        await Until(() => !overlay.IsVisible);

        ((PackagesGridViewModel)view.DataContext!).SearchText = "";
        // After the search is cleared, Heart Valve's card is awaited and pressed. It has no expiry
        // set, so it raises PackageSelected.
        await Until(() => view.FindDescendant<TextBlock>(c => c is PackageViewModel { Title: "Heart Valve" }) != null);
        Press(Find<TextBlock>(view, c => c is PackageViewModel { Title: "Heart Valve" }));
        await Until(() => selected.Count > 0);
        // Only Heart Valve is listed, because neither refusal raised PackageSelected.
        Assert.Equal(new[] { "Heart Valve" }, selected);
        window.Close();
    }
}

/// <summary>Two areas, two specialities, three packages (one expired), a module and a practical.</summary>
internal sealed class CatalogSeed : IDisposable
{
    /// <summary>
    /// These IDs share the b10e prefix that Dispose uses to delete areas, specialities and
    /// packages; the module and practical are deleted by exact ID.
    /// </summary>
    public const string PackageId = "b10e0000-0000-0000-0000-000000000001", ModuleId = "b10e0000-0000-0000-0000-0000000000m1",
        PracticalId = "b10e0000-0000-0000-0000-0000000000p1";
    private const string Surgery = "b10e-area-1", Nursing = "b10e-area-2", Cardiac = "b10e-spec-1", Ortho = "b10e-spec-2";
    /// <summary>
    /// The App's LiteDB service, so the rows land in the store the views read.
    /// </summary>
    private readonly SharedLiteDbService _db = App.ServiceProvider.GetRequiredService<SharedLiteDbService>();
    /// <summary>
    /// Read before the constructor may fill the path in, so Dispose restores what was there.
    /// </summary>
    private readonly string _savedInstallPath = AppState.ConfigurationSettings.ModuleInstallationPath;

    public CatalogSeed()
    {
        // An onboarded machine has a module folder (a login reloads the settings, where an empty one reads as null).
        AppState.ConfigurationSettings.ModuleInstallationPath ??= Path.GetTempPath();
        _db.Execute(db =>
        {
            // Two areas and two specialities give the filter a non-matching choice on each axis.
            db.GetCollection<Area>("Area").Insert(new[] { new Area { AreaID = Surgery, Title = "Test Surgery" }, new Area { AreaID = Nursing, Title = "Test Nursing" } });
            db.GetCollection<Speciality>("Speciality").Insert(new[] { new Speciality { SpecialityID = Cardiac, Title = "Test Cardiac" }, new Speciality { SpecialityID = Ortho, Title = "Test Ortho" } });
            // The module expires a year from now, so it is current.
            db.GetCollection<Module>("Module").Insert(new Module { ModuleID = ModuleId, Title = "Valve Module", BuildName = "Valve", ExpiryDate = DateTime.Now.AddYears(1) });
            db.GetCollection<Practical>("Practical").Insert(new Practical { PracticalID = PracticalId, Title = "Suture the valve", Module = ModuleId });
            db.GetCollection<Package>("Package").Insert(new[]
            {
                new Package
                {
                    // Heart Valve holds one folder, Valves, with one topic, Valve Repair, whose
                    // practical is "Suture the valve".
                    PackageID = PackageId, Title = "Heart Valve", IsActive = true, AreaId = Surgery, SpecialityId = Cardiac, Description = "Valve work",
                    Children = { new PackageFolder { PackageFolderID = "b10e-folder", Title = "Valves", NodeType = "Folder", Children =
                    {
                        new PackageFolder { PackageFolderID = "b10e-topic", Title = "Valve Repair", NodeType = "Topic", Practicals = { new Practical { PracticalID = PracticalId, Title = "Suture the valve" } } },
                    } } },
                },
                new Package
                {
                    PackageID = "b10e0000-0000-0000-0000-000000000002", Title = "Old Knee", IsActive = true, AreaId = Surgery, SpecialityId = Ortho, ExpiresOn = DateTime.UtcNow.AddDays(-3),
                    Children = { new PackageFolder { PackageFolderID = "b10e-topic-2", Title = "Knee", NodeType = "Topic", Practicals = { new Practical { PracticalID = "b10e-p-knee", Title = "Brace the knee" } } } },
                },
                new Package { PackageID = "b10e0000-0000-0000-0000-000000000003", Title = "Cardiac Nursing", IsActive = true, AreaId = Nursing, SpecialityId = Cardiac },
            });
        });
        // The grid's package cache is cleared so the views read the new rows.
        PackagesGridViewModel.InvalidateCache();
    }

    public void Dispose()
    {
        _db.Execute(db =>
        {
            // The prefix match also removes all three packages, and the practicals nested inside
            // them go with them.
            db.GetCollection<Area>("Area").DeleteMany(a => a.AreaID.StartsWith("b10e"));
            db.GetCollection<Speciality>("Speciality").DeleteMany(s => s.SpecialityID.StartsWith("b10e"));
            db.GetCollection<Module>("Module").DeleteMany(m => m.ModuleID == ModuleId);
            db.GetCollection<Practical>("Practical").DeleteMany(p => p.PracticalID == PracticalId);
            db.GetCollection<Package>("Package").DeleteMany(p => p.PackageID.StartsWith("b10e"));
        });
        // Cleared again so later tests do not see the removed rows; then the settings' module path
        // is put back.
        PackagesGridViewModel.InvalidateCache();
        AppState.ConfigurationSettings.ModuleInstallationPath = _savedInstallPath;
    }
}
