/*
 * Shows settings pages in headless windows and checks what they display: the account page for a
 * user swapped into AppState, the contact box after editing a user on the user management page,
 * and the markdown heading of each document page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Evbetro.Hub.Parts;
using Evbetro.Hub.Utility;
using Evbetro.HubSynchronization.LiteDbModel;
using Markdown.Avalonia.Full;
using Xunit;

namespace Evbetro.Hub.Tests;

public class SettingsPagesTests
{
    /// <summary>
    /// Hosts the page in a window so it is laid out, collects each TextBlock's text from the visual
    /// tree and closes the window before returning.
    /// </summary>
    private static List<string?> ShownTexts(Control page)
    {
        var window = new Window { Content = page };
        window.Show();
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        window.Close();
        return texts;
    }

    [AvaloniaFact]
    public void The_account_page_shows_the_signed_in_user()
    {
        // AppState is shared by all tests, so the current user is saved here and restored in
        // finally.
        var saved = AppState.Instance.CurrentUser;
        AppState.Instance.CurrentUser = new User
        {
            FullName = new FullName { FirstName = "Asha", LastName = "Rao" },
            Email = "asha@example.org",
            UserName = "arao",
            Pin = "4321",
            Contacts = new List<ContactNumber> { new() { Type = "Mobile", Country = "+91", Number = "9876543210" } }
        };
        try
        {
            var texts = ShownTexts(new Account());
            Assert.Contains("Asha Rao", texts);
            Assert.Contains("asha@example.org", texts);
            // The contact line joins type, country code and number with single spaces.
            Assert.Contains("Mobile +91 9876543210", texts);
            Assert.Contains("arao", texts);
            Assert.Contains("4321", texts);
        }
        finally
        {
            AppState.Instance.CurrentUser = saved;
        }
    }

    [AvaloniaFact]
    public void Editing_a_system_user_fills_the_contact_box_with_the_users_number()
    {
        var page = new SystemUserManagement();
        var window = new Window { Content = page };
        window.Show();
        // The edit button is the first one bound to a User whose icon uses the page's edit_regular
        // resource; that user's contacts are replaced before the click so the expected number is
        // known.
        var edit = window.GetVisualDescendants().OfType<Button>()
            .First(b => b.DataContext is User && b.Content is PathIcon icon && icon.Data == page.FindResource("edit_regular"));
        ((User)edit.DataContext!).Contacts = new List<ContactNumber> { new() { Type = "Mobile", Number = "9876543210" } };

        edit.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

        Assert.Equal("9876543210", page.FindControl<AddUser>("AddUserControl")!.FindControl<TextBox>("txtContactNo")!.Text);
        window.Close();
    }

    [AvaloniaTheory]
    [InlineData(typeof(UserGuide), "# User Guide")]
    [InlineData(typeof(TermsConditions), "# Terms and Conditions")]
    [InlineData(typeof(PrivacyPolicy), "# Privacy Policy")]
    [InlineData(typeof(ReleaseNotes), "# Release Notes")]
    public void Each_document_page_loads_its_document(Type pageType, string heading)
    {
        // Each page is built by its parameterless constructor; the window must hold exactly one
        // viewer, whose content is a TextBlock that begins with the page's heading.
        var window = new Window { Content = Activator.CreateInstance(pageType) };
        window.Show();
        var viewer = window.GetVisualDescendants().OfType<MarkdownScrollViewer>().Single();
        Assert.StartsWith(heading, ((TextBlock)viewer.Content!).Text);
        window.Close();
    }
}
