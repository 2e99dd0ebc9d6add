/*
 * Drives the login screen. LoginAsync checks that both fields are filled and finds the user by
 * email or username. It compares a SHA3-256 hash of the typed password with the stored value,
 * checks the user's status, and confirms that a local MAC address is enrolled under some client.
 * It then fills the shared AppState, creates a session, records the login and calls
 * OnLoginSuccess. Progress and errors surface through StatusMessage and ErrorMessage, and
 * IsLoading gates LoginCommand while a login runs.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using Evbetro.Hub.Services;
using Evbetro.HubSynchronization.LiteDbModel;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using Evbetro.Hub.Utility;
using System.Collections.Generic;
using Evbetro.Hub.Repository;
using System.Linq;
using Evbetro.Core.Services;

namespace Evbetro.Hub.ViewModels
{
    public class LoginViewModel : ReactiveObject
    {
        private readonly UserRepository _userRepository;
        private readonly ConfigurationSettingsRepository _settingsRepository;
        private readonly ClientRepository _clientRepository;
        private readonly IUserSessionService _sessionService;

        private string _emailOrUsername;
        public string EmailOrUsername
        {
            get => _emailOrUsername;
            set
            {
                this.RaiseAndSetIfChanged(ref _emailOrUsername, value);
                // Editing either field clears any earlier error, so a stale message does not stay
                // up while the user retypes.
                ErrorMessage = string.Empty;
            }
        }

        private string _password;
        public string Password
        {
            get => _password;
            set
            {
                this.RaiseAndSetIfChanged(ref _password, value);
                ErrorMessage = string.Empty;
            }
        }

        private bool _isPasswordVisible;
        public bool IsPasswordVisible
        {
            get => _isPasswordVisible;
            set => this.RaiseAndSetIfChanged(ref _isPasswordVisible, value);
        }

        private string _errorMessage;
        public string ErrorMessage
        {
            get => _errorMessage;
            set => this.RaiseAndSetIfChanged(ref _errorMessage, value);
        }

        private string _statusMessage;
        public string StatusMessage
        {
            get => _statusMessage;
            set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
        }

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set => this.RaiseAndSetIfChanged(ref _isLoading, value);
        }

        public ReactiveCommand<Unit, Unit> LoginCommand { get; }
        public ReactiveCommand<Unit, Unit> ForgotPasswordCommand { get; }
        public ReactiveCommand<Unit, Unit> TogglePasswordVisibilityCommand { get; }

        /// <summary>
        /// Invoked with the authenticated user only after every check passes and the success
        /// message has been shown. A null callback is skipped.
        /// </summary>
        public Action<User> OnLoginSuccess { get; set; }

        public LoginViewModel()
        {
            // GetRequiredService throws if any of these services is not registered, so
            // App.ServiceProvider must be configured before this view model is built.
            _userRepository = App.ServiceProvider.GetRequiredService<UserRepository>();
            _settingsRepository = App.ServiceProvider.GetRequiredService<ConfigurationSettingsRepository>();
            _clientRepository = App.ServiceProvider.GetRequiredService<ClientRepository>();
            _sessionService = App.ServiceProvider.GetRequiredService<IUserSessionService>();
            
            // LoginCommand is enabled only while IsLoading is false, which blocks a second login
            // from starting while LoginAsync is still running.
            var canLogin = this.WhenAnyValue(x => x.IsLoading, loading => !loading);

            LoginCommand = ReactiveCommand.CreateFromTask(LoginAsync, canLogin);
            ForgotPasswordCommand = ReactiveCommand.Create(ForgotPassword);
            TogglePasswordVisibilityCommand = ReactiveCommand.Create(TogglePasswordVisibility);
        }

        private async Task LoginAsync()
        {
            // This check sits outside the try block, so for empty or whitespace-only input
            // IsLoading is never raised and the finally block does not run.
            if (string.IsNullOrWhiteSpace(EmailOrUsername) || string.IsNullOrWhiteSpace(Password))
            {
                ErrorMessage = "Email/Username and Password cannot be empty.";
                return;
            }

            try
            {
                ErrorMessage = "";
                StatusMessage = "";
                IsLoading = true; // Button is disabled during login
                StatusMessage = "Validating credentials...";
                
                var user = _userRepository.GetUserByEmailOrUsername(EmailOrUsername);
                if (user == null)
                {
                    throw new UserNotFoundException("User not found!");
                }

                // The typed password is hashed with SHA3-256 and compared as a string, so the
                // stored Password must hold the hash in the same encoding.
                var hashedPassword = SecurityService.HashSHA3_256(_password);
                if (user.Password != hashedPassword)
                {
                    throw new InvalidPasswordException("Invalid password!");
                }

                // Validate user status
                StatusMessage = "Validating user status...";
                // A failed status check shows the repository's message and returns. The finally
                // block still resets IsLoading and StatusMessage.
                var validationResult = await _userRepository.ValidateUserStatusAsync(user);
                if (!validationResult.IsSuccess)
                {
                    ErrorMessage = validationResult.Message;
                    return;
                }

                // Validate machine enrollment
                StatusMessage = "Checking machine enrollment...";
                // Tries each local MAC address in order, and the first one listed as a MachineID
                // under any client is kept in AppState. For example, with addresses A and B and
                // only B enrolled, A gives false, B gives true, and B is stored. An empty address
                // list leaves the flag false, so login stops as not enrolled.
                var macAddressList = AppState.GetMacAddress();
                var clients = _clientRepository.GetAllClients();
                bool anyMachineMatch = false;
                foreach (var macAddress in macAddressList)
                {
                    anyMachineMatch = clients.Any(c => c.Machines != null && c.Machines.Any(m => m.MachineID == macAddress));
                    if (anyMachineMatch)
                    {
                        AppState.Instance.MachineMacID = macAddress;
                        break;
                    }
                }
                if (!anyMachineMatch)
                {
                    ErrorMessage = "Machine is not enrolled.";
                    return;
                }
                if (user != null)
                {
                    // Setup app state
                    StatusMessage = "Setting up user session...";
                    AppState.Instance.CurrentUser = user;
                    // These AppState values are filled before the session call and the activity
                    // log below, which both read them.
                    AppState.ConfigurationSettings = _settingsRepository.GetConfigurationSettings();
                    AppState.Instance.TPMHash = TPMHelper.GetTPMHash();
                    
                    // Create persistent session
                    try
                    {
                        StatusMessage = "Creating persistent session...";
                        // A user with no roles gets an empty list, so neither AppState nor the
                        // session receives null.
                        var userRoles = user.Roles ?? new List<string>();
                        AppState.Instance.Roles = userRoles;
                        // If this throws, the empty catch drops the error and login continues
                        // without a persistent session.
                        await _sessionService.CreateSessionAsync(user, userRoles, AppState.Instance.MachineMacID, AppState.Instance.TPMHash);
                    }
                    catch (Exception)
                    {
                        // Session creation failed - non-critical
                        // Continue anyway
                    }
                    // Log login
                    var loginActivity = new UserActivityLog()
                    {
                        UserID = AppState.Instance.CurrentUser.UserId,
                        ClientID = AppState.Instance.CurrentUser.ClientId,
                        MachineID = AppState.Instance.MachineMacID,
                        Action = "Log In",
                        CreatedOn = DateTime.Now
                    };

                    // Get repository
                    var userActivityRepository = App.ServiceProvider.GetService<UserActivityRepository>();
                    // If adding the record throws, the general catch shows "Login failed: ..." and
                    // OnLoginSuccess is never called.
                    userActivityRepository.AddUserActivityLog(loginActivity);
                    StatusMessage = "Login successful! Redirecting...";
                    await Task.Delay(1000); // Show success message briefly
                    OnLoginSuccess?.Invoke(user);
                }
                else
                {
                    ErrorMessage = "Invalid email or password.";
                }
            }
            catch (UserNotFoundException ex)
            {
                // Not-found and wrong-password errors show their own text. Any other exception is
                // prefixed with "Login failed: ".
                ErrorMessage = ex.Message;
            }
            catch (InvalidPasswordException ex)
            {
                ErrorMessage = ex.Message;
            }
            catch (Exception ex)
            {
                ErrorMessage = "Login failed: " + ex.Message;
            }
            finally 
            {
                // Runs after success and after the early returns inside the try block, so the
                // command is re-enabled and the status is cleared even after OnLoginSuccess has
                // run.
                IsLoading = false; // Restore button state
                StatusMessage = ""; // Clear status message
            }
        }

        private void ForgotPassword()
        {
        }

        private void TogglePasswordVisibility()
        {
            IsPasswordVisible = !IsPasswordVisible;
        }
    }
}
