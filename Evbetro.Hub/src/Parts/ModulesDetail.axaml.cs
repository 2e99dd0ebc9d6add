/*
 * Shows one module's details through a ModulesDetailViewModel built from the module ID. Pressing
 * the back element replaces the content of the enclosing host with a Speciality view for the
 * module's area. The host is the dashboard when a current user is set, and the main view
 * otherwise.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Evbetro.Hub.Utility;
using Evbetro.Hub.ViewModels;
using Evbetro.Hub.Views;
using System;
using System.Linq;

namespace Evbetro.Hub.Parts;

public partial class ModulesDetail : UserControl
{
    public string ModuleID { get; set; }
    public ModulesDetail()
    {
        try
        {

            InitializeComponent();
            DataContext = new ModulesDetailViewModel();
        }
        catch (Exception ex)
        {
        }
    }
    /// <summary>
    /// Stores the ID on the control as well as passing it to the view model.
    /// </summary>
    public ModulesDetail(string moduleID)
    {
        try
        {
            InitializeComponent();
            DataContext = new ModulesDetailViewModel(moduleID);
            this.ModuleID = moduleID;
        }
        catch (Exception ex)
        {
        }
    }
    private void Back_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        try
        {
            // The "as" cast gives null if the DataContext is not this view model, and the press
            // then does nothing.
            ModulesDetailViewModel vm = this.DataContext as ModulesDetailViewModel;
            if (vm != null)
            {
                if (AppState.Instance.CurrentUser is not null)
                {
                    // The nearest DashboardView ancestor owns the content area. Putting the new
                    // Speciality in it removes this control from view, and the area's title and ID
                    // are then pushed into that view.
                    DashboardView dashboardView = this.GetLogicalAncestors().OfType<DashboardView>().FirstOrDefault();
                    dashboardView.BoxContents.Content = new Speciality(vm.Area.AreaID);
                    ((Speciality)dashboardView.BoxContents.Content).Title = vm.Area.Title;
                    ((Speciality)dashboardView.BoxContents.Content).SetTitle(vm.Area.Title);
                    ((Speciality)dashboardView.BoxContents.Content).AreaID = vm.Area.AreaID;
                }
                else
                {
                    // This is the same swap as the dashboard branch, but for when no current user
                    // is set.
                    MainView mainView = this.GetLogicalAncestors().OfType<MainView>().FirstOrDefault();
                    mainView.BoxContents.Content = new Speciality(vm.Area.AreaID);
                    ((Speciality)mainView.BoxContents.Content).Title = vm.Area.Title;
                    ((Speciality)mainView.BoxContents.Content).SetTitle(vm.Area.Title);
                    ((Speciality)mainView.BoxContents.Content).AreaID = vm.Area.AreaID;
                }
            }
        }
        catch (Exception ex)
        {
        }
    }
}
