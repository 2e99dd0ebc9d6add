/*
 * A user control that acts as its own data context and exposes User and Title as one-way styled
 * properties for its markup to bind to. Each of its three click handlers raises CloseRequested so
 * that a host can react.
 */
using Avalonia.Controls;
using System;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Evbetro.Hub.Services;
using ReactiveUI;
using System.Reactive.Linq;
using Avalonia.Threading;
using Avalonia.Data;
using Evbetro.HubSynchronization.LiteDbModel;

namespace Evbetro.Hub.Parts
{
    public partial class ViewPracticalAccess : UserControl
    {

        public ViewPracticalAccess()
        {
            // Loads the markup; its bindings resolve against this control once DataContext is set
            // below.
            InitializeComponent();

            // Set the control itself as DataContext
            DataContext = this;




        }


        /// <summary>
        /// One-way by default, so a bound User flows into the control but nothing set here is
        /// written back to the source; the initial value is null.
        /// </summary>
        public static readonly StyledProperty<User> UserProperty =
            AvaloniaProperty.Register<ViewPracticalAccess, User>(nameof(User), default(User), defaultBindingMode: BindingMode.OneWay);

        public Evbetro.HubSynchronization.LiteDbModel.User User
        {
            get => GetValue(UserProperty);
            set => SetValue(UserProperty, value);
        }


        /// <summary>
        /// Registered under the name "Title", so bindings to Title resolve.
        /// </summary>
        public static readonly StyledProperty<string> TitleProperty =
         AvaloniaProperty.Register<ViewPracticalAccess, string>(nameof(Title),null, defaultBindingMode: BindingMode.OneWay);

        public string Title
        {
            get { return GetValue<string>(TitleProperty); }
            set
            {
                SetValue<string>(TitleProperty, value);
            }
        }





        /// <summary>
        /// Raised with EventArgs.Empty; the null-conditional invoke means clicks do nothing when no
        /// handler is subscribed.
        /// </summary>
        public event EventHandler? CloseRequested;

        private void Close_Click(object? sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Update and Cancel raise the same event as Close, so subscribers get no indication of
        /// which button was pressed.
        /// </summary>
        private void Update_Click(object? sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }


        private void Cancel_Click(object? sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
