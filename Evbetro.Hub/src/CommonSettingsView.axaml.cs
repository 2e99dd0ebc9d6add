/*
 * Shows a settings panel whose link text blocks swap the content area between user guide, terms,
 * privacy policy and release notes pages, then restyle the links so the matching one looks active
 * and the rest plain.
 */
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Evbetro.Hub.Parts;
using Evbetro.Hub.ViewModels;
using Evbetro.Hub.Utility;

namespace Evbetro.Hub
{
    public partial class CommonSettingsView : UserControl
    {

        public CommonSettingsView()
        {
            this.InitializeComponent();
            this.DataContext = new SettingsViewModel();
        }

        private void LnkItemClick(object? sender, RoutedEventArgs e)
        {
            if (DataContext == null) return;
            var source = (sender as TextBlock)?.Text;
            // Any text other than the first three titles, including a null sender, falls through
            // to release notes.
            BoxContents.Content = source switch
            {
                "User Guide" => new UserGuide(),
                "Terms and Conditions" => new TermsConditions(),
                "Privacy Policy" => new PrivacyPolicy(),
                _ => new ReleaseNotes()
            };

            // If the text matches none of the four titles, every link takes the plain style even
            // though release notes are shown.
            StaticResourceTools.ChangeTheme<TextBlock>(this, LnkGuide, source == "User Guide" ? "LinkItemActive" : "LinkItem");
            StaticResourceTools.ChangeTheme<TextBlock>(this, LnkTerms, source == "Terms and Conditions" ? "LinkItemActive" : "LinkItem");
            StaticResourceTools.ChangeTheme<TextBlock>(this, LnkPrivacy, source == "Privacy Policy" ? "LinkItemActive" : "LinkItem");
            StaticResourceTools.ChangeTheme<TextBlock>(this, LnkRelease, source == "Release Notes" ? "LinkItemActive" : "LinkItem");
        }
    }
}
