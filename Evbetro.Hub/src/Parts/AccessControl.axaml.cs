/*
 * Code-behind for a user-access screen. The constructor loads the XAML, sets a new
 * AccessControlViewModel as the data context and hooks the close events of the two panels embedded
 * in popups. The click handlers then open or close the assign, user-data, delete and disable
 * popups. Viewing and editing a user share one ViewPracticalAccess panel, told apart only by its
 * title and whether the standard package panel is shown.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Evbetro.HubSynchronization.LiteDbModel;
using Avalonia;
using Avalonia.Input;
using Evbetro.Hub.ViewModels;

namespace Evbetro.Hub.Parts;

public partial class AccessControl : UserControl
{
    public AccessControl()
    {
        // Must run first: it fills the named fields used below, which stay null until then.
        InitializeComponent();
        DataContext = new AccessControlViewModel();
        ((AssignUserAccess)GridPopupContent.Children[0]).CloseRequested += (s, e) =>
        {
            // Runs when the assign panel raises CloseRequested; the cast above needs the grid's
            // first child to be an AssignUserAccess, or the constructor throws.
            AssignControlPopup.IsOpen = false;
        };

        ((ViewPracticalAccess)GridPopupViewAccess.Children[0]).CloseRequested += (s, e) =>
        {
            UserDataPopup.IsOpen = false;
        };

        DeletePopup.IsOpen = false;
        DisablePopup.IsOpen = false;
    }

    private void OnAssignClick(object sender, RoutedEventArgs e)
    {
        AssignControlPopup.IsOpen = true;
    }

    private void Filter_Tapped(object sender, Avalonia.Input.TappedEventArgs e)
    {
        FilterOptions.IsVisible = !FilterOptions.IsVisible;
    }

    private void OnViewUserDataClick(object sender, RoutedEventArgs e)
    {
        // The clicked row's User comes from the button's DataContext; a non-Button sender or
        // another context type throws on the cast.
        var user = (User)((Button)sender).DataContext;

        // The panel is filled before the popup opens, so it appears already showing this user.
        viewPracticalAccess.User = user;
        viewPracticalAccess.Title = "View Practical Access";
        viewPracticalAccess.StandardPackagePanel.IsVisible = false;

        UserDataPopup.IsOpen = true;
    }

    private void OnEditUserDataClick(object sender, RoutedEventArgs e)
    {
        var user = (User)((Button)sender).DataContext;

        viewPracticalAccess.User = user;
        viewPracticalAccess.Title = "Update Practical Access to User";
        // Only this flag and the title make edit mode differ from view mode.
        viewPracticalAccess.StandardPackagePanel.IsVisible = true;

        UserDataPopup.IsOpen = true;
    }

    private void OnDeleteUserDataClick(object sender, RoutedEventArgs e)
    {
        DeletePopup.IsOpen = true;
    }

    private void OnDisableUserDataClick(object sender, RoutedEventArgs e)
    {
        DisablePopup.IsOpen = true;
    }

    private void DeleteCancel_Click(object sender, RoutedEventArgs e)
    {
        DeletePopup.IsOpen = false;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        DeletePopup.IsOpen = false;
    }

    private void DisableCancel_Click(object sender, RoutedEventArgs e)
    {
        DisablePopup.IsOpen = false;
    }

    private void Disable_Click(object sender, RoutedEventArgs e)
    {
        DisablePopup.IsOpen = false;
    }

}
