/*
 * Displays a User and a Title through styled properties that its markup can bind to, and signals
 * its host to close through one event. All three button handlers raise that event in the same way,
 * so the host gets the same signal whichever button was clicked.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System;
using Evbetro.HubSynchronization.LiteDbModel;
using Avalonia;

namespace Evbetro.Hub.Parts
{
    public partial class AddUser : UserControl
    {
        public AddUser()
        {
            InitializeComponent();
            // Using the control itself as DataContext lets source-less bindings in the markup
            // resolve against User and Title.
            DataContext = this; // For binding fallback
        }

        /// <summary>
        /// Registered as one-way with a null default, so User stays null until a host or binding
        /// sets it.
        /// </summary>
        private static readonly StyledProperty<User> UserProperty =
    AvaloniaProperty.Register<AddUser, User>(nameof(User), null, defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        public User User
        {
            get => GetValue(UserProperty);
            set => SetValue(UserProperty, value);
        }

        // Dynamic Title property
        private static readonly StyledProperty<string> TitleProperty =
            AvaloniaProperty.Register<AddUser, string>(nameof(Title), null, defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        public string Title
        {
            get => GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }
        /// <summary>
        /// The null-conditional invokes below do nothing when no host has subscribed.
        /// </summary>
        public event EventHandler CloseRequested;

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Add only raises the close signal; it does not read or store User here.
        /// </summary>
        private void Add_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }


}
