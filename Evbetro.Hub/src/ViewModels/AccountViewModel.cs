/*
 * Shows the signed-in user's account details as bindable strings. The constructor copies the
 * values once from AppState.Instance.CurrentUser into the backing fields, so later changes to that
 * user appear only in a new instance. Each property setter raises change notification through
 * ReactiveUI.
 */
using ReactiveUI;
using System;
using System.ComponentModel;
using System.Reactive;
using Evbetro.Hub.Utility;
using Evbetro.HubSynchronization.LiteDbModel;
using System.Linq;

namespace Evbetro.Hub.ViewModels
{
    public class AccountViewModel : ReactiveObject, INotifyPropertyChanged
    {
        private string _contactNumber;
        private string _email;
        private string _name;
        private string _password;
        private string _pin;
        private string _userName;

        public string Name
        {
            get => _name;
            set => this.RaiseAndSetIfChanged(ref _name, value);
        }
        public string Email
        {
            get => _email;
            set => this.RaiseAndSetIfChanged(ref _email, value);
        }

        public string ContactNumber
        {
            get => _contactNumber;
            set => this.RaiseAndSetIfChanged(ref _contactNumber, value);
        }

        public string Username
        {
            get => _userName;
            set => this.RaiseAndSetIfChanged(ref _userName, value);
        }

        public string Password
        {
            get => _password;
            set => this.RaiseAndSetIfChanged(ref _password, value);
        }
        public string PIN
        {
            get => _pin;
            set => this.RaiseAndSetIfChanged(ref _pin, value);
        }

        public AccountViewModel()
        {
            // Joins the first contact's type, country and number with spaces. With no current user
            // or no contacts, each part is null and the result is just the two spaces.
            _contactNumber = AppState.Instance.CurrentUser?.Contacts?.FirstOrDefault()?.Type + " " + AppState.Instance.CurrentUser?.Contacts?.FirstOrDefault()?.Country + " " + AppState.Instance.CurrentUser?.Contacts?.FirstOrDefault()?.Number;
            _email = AppState.Instance.CurrentUser?.Email ?? "";
            // With no current user, both halves are null and Name becomes a single space.
            _name = AppState.Instance.CurrentUser?.FullName.FirstName + " " + AppState.Instance.CurrentUser?.FullName.LastName;
            _password = "password123";
            _pin = AppState.Instance.CurrentUser?.Pin ?? "";
            _userName = AppState.Instance.CurrentUser?.UserName ?? "";
        }
        /// <summary>
        /// Re-declares PropertyChanged and forwards add and remove to the ReactiveObject event, so
        /// handlers attached through either one get the same notifications.
        /// </summary>
        public new event PropertyChangedEventHandler PropertyChanged
        {
            add => base.PropertyChanged += value;
            remove => base.PropertyChanged -= value;
        }
    }
}
