/*
 * A user control that shows one User's details, binds its XAML to itself, lets the viewer switch
 * the password box between masked and plain text, and asks its host to close it by raising an
 * event.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System;
using Avalonia;
using Evbetro.HubSynchronization.LiteDbModel;

namespace Evbetro.Hub.Parts
{
    /// <summary>
    /// Interaction logic for ViewSystemUserDetails.axaml
    /// </summary>
    public partial class ViewSystemUserDetails : UserControl
    {
        public ViewSystemUserDetails()
        {
            InitializeComponent();
            // Setting the control itself as DataContext makes the XAML bindings resolve against
            // the User property instead of an inherited context.
            DataContext = this;
        }

        public static readonly StyledProperty<User?> UserProperty =
         AvaloniaProperty.Register<ViewSystemUserDetails, User?>(nameof(User));

      
        public User User
        {
            get => GetValue(UserProperty);
            set => SetValue(UserProperty, value);
        }




        // Event triggered when the Close button is clicked
        public event EventHandler? CloseRequested;

        // Close button was clicked, raise the CloseRequested event
        private void Close_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty); // Raise the event
        }

        private void OnViewPasswordClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            ViewPassword.IsVisible = false;
            HidePassword.IsVisible = true;
            // A NUL PasswordChar turns masking off, so the password shows as typed, and swapping
            // the two buttons offers only the opposite action.
            txtPassword.PasswordChar = '\0';
        }

        private void OnHidePasswordClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            ViewPassword.IsVisible = true;
            HidePassword.IsVisible = false;
            txtPassword.PasswordChar = '*';
        }
    }
}
