/*
 * Settings page that swaps its content area between four document panels when a link is clicked.
 * It restyles the four links so that only the clicked one looks active.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Evbetro.Hub.ViewModels;
using Evbetro.Hub.Utility;
using Evbetro.Hub.Parts;

namespace Evbetro.Hub.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        DataContext = new SettingsViewModel();
    }
    private void LnkItemClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is null)
        {
            return;
        }
        var linkText = (sender as TextBlock)?.Text;
        // Any other text, including a null or non-TextBlock sender, shows ReleaseNotes.
        this.BoxContents.Content = linkText switch
        {
            "User Guide" => (new UserGuide()),
            "Terms and Conditions" => (new TermsConditions()),
            "Privacy Policy" => (new PrivacyPolicy()),
            _ => (new ReleaseNotes())
        };
        // Every link is restyled on each click, so the previously active link reverts to
        // "LinkItem".
        StaticResourceTools.ChangeTheme(this, LnkGuide, linkText == "User Guide" ? "LinkItemActive" : "LinkItem");
        StaticResourceTools.ChangeTheme(this, LnkTerms, linkText == "Terms and Conditions" ? "LinkItemActive" : "LinkItem");
        StaticResourceTools.ChangeTheme(this, LnkPrivacy, linkText == "Privacy Policy" ? "LinkItemActive" : "LinkItem");
        StaticResourceTools.ChangeTheme(this, LnkRelease, linkText == "Release Notes" ? "LinkItemActive" : "LinkItem");
    }
}
