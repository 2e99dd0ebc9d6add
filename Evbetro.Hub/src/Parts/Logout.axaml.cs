using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Evbetro.Hub.Utility;
using Evbetro.Hub.Views;

namespace Evbetro.Hub.Parts
{
    /// <summary>
    /// Interaction logic for Logout.xaml
    /// </summary>
    public partial class Logout : UserControl
    {
        public Logout()
        {
            InitializeComponent();
        }

        private void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            // Closes only when this control is hosted in a popup; in any other root the
            // click does nothing.
            if (this.FindLogicalAncestorOfType<Popup>() is Popup popup)
            {
                popup.IsOpen = false;
            }
        }

        private void OnLogoutClicked(object? sender, RoutedEventArgs e)
        {
            // Clears the session before swapping views, so the new main view never sees the old
            // session.
            AppState.Instance.ClearSession();
            if (this.FindLogicalAncestorOfType<Window>()?.Content is ContentControl windowContent)
            {
                windowContent.Content = new MainView();
            }
        }
    }
}
