/*
 * Backs a view whose items are Module records, and handles its filter, sort, reset and navigation
 * events. Each instance gets a SpecialityViewModel as its DataContext, and the Apply and Reset
 * handlers write the trade and sort choices into it before calling GetSpeciality. The navigation
 * handlers find the nearest DashboardView ancestor when a user is signed in, or else the nearest
 * MainView. They then replace that host's BoxContents with a HomeView or a ModulesDetail. Apply,
 * Reset and Back each record their action through AccessLogService in a finally block.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Evbetro.Hub.Models;
using Evbetro.Hub.Services;
using Evbetro.Hub.Utility;
using Evbetro.Hub.ViewModels;
using Evbetro.Hub.Views;
using Evbetro.HubSynchronization.LiteDbModel;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Reactive;


namespace Evbetro.Hub.Parts;

public partial class Speciality : UserControl
{
    /// <summary>
    /// Title and AreaID are Avalonia styled properties, so they can be set from XAML or bindings;
    /// the CLR wrappers below only read and write the property store.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty = AvaloniaProperty.Register<Speciality, string>(nameof(Title));
    public static readonly StyledProperty<string> AreaIDProperty = AvaloniaProperty.Register<Speciality, string>(nameof(AreaID));

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string AreaID
    {
        get => GetValue(AreaIDProperty);
        set => SetValue(AreaIDProperty, value);
    }
    public Speciality()
    {
        InitializeComponent();
        DataContext = new SpecialityViewModel(AreaID);
        (DataContext as SpecialityViewModel).AreaID = AreaID;
    }

    /// <summary>
    /// Used when code supplies the area: the view model gets the ID at construction, and the AreaID
    /// styled property is not set.
    /// </summary>
    public Speciality(string areaID)
    {
        InitializeComponent();
        DataContext = new SpecialityViewModel(areaID);
    }

    /// <summary>
    /// Sets the title on the view model, not the Title styled property, and does nothing if
    /// DataContext is not a SpecialityViewModel.
    /// </summary>
    public void SetTitle(string title)
    {
        SpecialityViewModel spvm = DataContext as SpecialityViewModel;
        if (spvm != null)
        {
            spvm.Title = title;
        }
    }

    /// <summary>
    /// The signed-in test here needs a non-null FullName, while the other navigation handlers only
    /// check that CurrentUser is non-null.
    /// </summary>
    private void Home_Tapped(object sender, TappedEventArgs e)
    {
        if (AppState.Instance.CurrentUser?.FullName != null)
        {
            DashboardView parent = this.GetLogicalAncestors().OfType<DashboardView>().FirstOrDefault();
            parent.BoxContents.Content = new HomeView();
        }
        else
        {
            MainView parent = this.GetLogicalAncestors().OfType<MainView>().FirstOrDefault();
            parent.BoxContents.Content = new HomeView();
        }
    }

    private void Filter_Tapped(object sender, TappedEventArgs e)
    {
        // Toggles the filter panel, so a second tap hides it again.
        FilterOptions.IsVisible = !FilterOptions.IsVisible;
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SpecialityViewModel spvm = DataContext as SpecialityViewModel;
            if (spvm != null)
            {
                // With no trade selected, the view model keeps its previous SpecialityID.
                if (Trade.SelectedItem != null)
                    spvm.SpecialityID = (Trade.SelectedItem as Evbetro.HubSynchronization.LiteDbModel.Trade).SpecialityID;
                // A "Z-A" choice sets SortBy to "1"; any other chosen sort sets it to "0".
                if (SortBy.SelectedItem != null && ((SortBy.SelectedItem as ComboBoxItem).Content).ToString().Contains("Z-A"))
                    spvm.SortBy = "1";
                else if (SortBy.SelectedItem != null)
                    spvm.SortBy = "0";
                // Runs only after both fields are assigned, so it is called with the new filter
                // already in place.
                spvm.GetSpeciality();
            }
        }
        catch (Exception ex)
        {

        }
        finally
        {
            // Because it sits in finally, the log entry is written whether or not the refresh
            // threw.
            App.ServiceProvider.GetRequiredService<AccessLogService>().LogAccess("", "", "", "Speciality - Apply");
        }
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SpecialityViewModel spvm = DataContext as SpecialityViewModel;
            if (spvm != null)
            {
                // Resets the filter to an empty SpecialityID and the non Z-A sort code "0"; the
                // Trade and SortBy selections in the UI are left as they are.
                spvm.SpecialityID = "";
                spvm.SortBy = "0";
                spvm.GetSpeciality();
            }
        }
        catch (Exception ex)
        {

        }
        finally
        {
            App.ServiceProvider.GetRequiredService<AccessLogService>().LogAccess("", "", "", "Speciality - Reset");
        }
    }

    private void Back_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        try
        {
            if (AppState.Instance.CurrentUser != null)
            {
                DashboardView parent = this.GetLogicalAncestors().OfType<DashboardView>().FirstOrDefault();
                parent.BoxContents.Content = new HomeView();
            }
            else
            {
                MainView parent = this.GetLogicalAncestors().OfType<MainView>().FirstOrDefault();
                parent.BoxContents.Content = new HomeView();
            }
        }
        catch (Exception ex)
        {

        }
        finally
        {
            App.ServiceProvider.GetRequiredService<AccessLogService>().LogAccess("", "", "", "Speciality - Back");
        }
    }

    private void ModuleImage_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        try
        {
            // The sender is the image Border or the title TextBlock inside the module template,
            // whose DataContext is the bound Module item.
            var module = (sender as Control)?.DataContext as Evbetro.HubSynchronization.LiteDbModel.Module;
            // A sender whose DataContext is not a Module is ignored.
            if (module != null)
            {
                if (AppState.Instance.CurrentUser != null)
                {
                    DashboardView parent = this.GetLogicalAncestors().OfType<DashboardView>().FirstOrDefault();
                    // Only the module's ID is passed, and a new ModulesDetail is built on each
                    // tap.
                    parent.BoxContents.Content = new ModulesDetail(module.ModuleID);
                }
                else
                {
                    MainView parent = this.GetLogicalAncestors().OfType<MainView>().FirstOrDefault();
                    parent.BoxContents.Content = new ModulesDetail(module.ModuleID);
                }
            }
        }
        catch (Exception ex)
        {

        }
    }

    /// <summary>
    /// Delegates to the image handler, which already catches its own exceptions, so the try here
    /// adds no extra handling.
    /// </summary>
    private void ModuleTitle_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        try
        {
            // Tapping a title opens the module's details, as tapping the image does.
            ModuleImage_PointerPressed(sender, e);
        }
        catch (Exception ex)
        {

        }
    }
}
