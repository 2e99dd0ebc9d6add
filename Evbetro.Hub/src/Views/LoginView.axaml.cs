/*
 * Login screen that creates its own view model, makes it the data context and takes a callback
 * when the view model reports a successful login. After login it walks up the visual tree to the
 * enclosing MainView, relabels the login menu entry, and sends the user on to terms approval, then
 * user guide approval, then the dashboard. Without a MainView ancestor it puts the dashboard
 * straight into the window's content.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia;
using Evbetro.Hub.ViewModels;
using Evbetro.Hub.Parts;
using Evbetro.HubSynchronization.LiteDbModel;

namespace Evbetro.Hub.Views;

public partial class LoginView : UserControl
{
    private readonly LoginViewModel _viewModel;

    public LoginView(ContentControl contentControl)
    {
        InitializeComponent();

        _viewModel = new LoginViewModel();
        // Setting DataContext is what lets the XAML bindings reach the view model's properties.
        DataContext = _viewModel;

            // Subscribe to login success event
        _viewModel.OnLoginSuccess = NavigateAfterLogin;
    
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        base.OnUnloaded(e);
    }

    private void TxtForgotClick(object sender, RoutedEventArgs e)
    {
        var email = _viewModel?.EmailOrUsername;
    }

    /// <summary>
    /// Relies on visual-tree lookups, so it only finds MainView or the window once this control is
    /// attached.
    /// </summary>
    private void NavigateAfterLogin(User user) {
        try {
            MainView main = this.GetVisualAncestors().OfType<MainView>().FirstOrDefault();
            if (main != null) {
                var loginMenuText = main.FindControl<TextBlock>("OptLogin");
                if (loginMenuText!=null) {
                    loginMenuText.Text = "Logout";
                }

                ContentControl boxContents = main.FindControl<ContentControl>("BoxContents");
                if (boxContents != null) {
                    // Unaccepted terms come before an unseen user guide, and only a user with both
                    // flags set reaches the dashboard.
                    if (!user.IsTermsAccepted) {
                        // Load termsConditions...
                        boxContents.Content = new Parts.TermsConditionsApproval(user);
                    } else if (!user.IsUserGuide) {
                        boxContents.Content = new Parts.UserGuideApproval(user);
                    } else {
                        // The dashboard replaces the window's top-level content, not just
                        // BoxContents.
                        Window? window = this.GetVisualRoot() as Window;
                        var contentControl = (window!=null && window.Content!=null ? window.Content as ContentControl : null);
                        if (contentControl!=null) {
                            contentControl.Content = new DashboardView();
                            window!.Title = "Evbetro Hub - Dashboard";
                        }
                    }
                }
            } else {
                Window? window = this.GetVisualRoot() as Window;
                var contentControl = (window!=null && window.Content!=null ? window.Content as ContentControl : null);
                if (contentControl!=null) {
                    contentControl.Content = new DashboardView();
                }
            }
        } catch (Exception ex) {
        }
    }
}
