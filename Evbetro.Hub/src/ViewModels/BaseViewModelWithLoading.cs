/*
 * Gives view models a shared busy indicator: bindable properties for the busy flag, loading text,
 * status text, progress value and progress-bar visibility, plus helpers that set and reset them on
 * the Avalonia UI thread. The ExecuteWithLoadingAsync overloads turn the indicator on, run the
 * work on the thread pool, put any error text in StatusMessage and rethrow, and reset every
 * property in finally. The Action and Func<T> forms wrap their delegate and pass it to the
 * Task-returning forms. UpdateStatus and UpdateProgress let running work report through the same
 * properties, and ShowLoading and HideLoading drive the indicator by hand.
 */
using System;
using System.Threading.Tasks;
using ReactiveUI;
using Avalonia.Threading;

namespace Evbetro.Hub.ViewModels
{
    public abstract class BaseViewModelWithLoading : ReactiveObject
    {
        private bool _isLoading;
        private string _statusMessage;
        private string _loadingMessage;
        private double _progress;
        private bool _showProgress;

        public bool IsLoading
        {
            get => _isLoading;
            set => this.RaiseAndSetIfChanged(ref _isLoading, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
        }

        public string LoadingMessage
        {
            get => _loadingMessage;
            set => this.RaiseAndSetIfChanged(ref _loadingMessage, value);
        }

        public double Progress
        {
            get => _progress;
            set => this.RaiseAndSetIfChanged(ref _progress, value);
        }

        public bool ShowProgress
        {
            get => _showProgress;
            set => this.RaiseAndSetIfChanged(ref _showProgress, value);
        }

        protected async Task ExecuteWithLoadingAsync(Func<Task> operation, 
            string loadingMessage = "Processing...", 
            string operationName = "Operation")
        {
            // IsLoading doubles as a re-entry guard: while it is set, a further call returns at
            // once and never runs its operation. The check happens on the caller's thread, before
            // the UI-thread update below sets the flag.
            if (IsLoading) return;

            try
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    IsLoading = true;
                    LoadingMessage = loadingMessage;
                    StatusMessage = $"Starting {operationName.ToLower()}...";
                    ShowProgress = false;
                });

                // Task.Run starts the operation on the thread pool, so even its synchronous part,
                // such as an Action overload's body, does not run on the UI thread.
                await Task.Run(async () =>
                {
                    await operation();
                });
            }
            catch (Exception ex)
            {
                // The error text is set before the rethrow; the finally block then clears it along
                // with every other property.
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    StatusMessage = $"Error: {ex.Message}";
                    await Task.Delay(3000);
                });
                throw;
            }
            finally
            {
                // Runs after success and failure alike, leaving the indicator idle with Progress
                // at 0 for the next call.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    IsLoading = false;
                    StatusMessage = "";
                    LoadingMessage = "";
                    ShowProgress = false;
                    Progress = 0;
                });
            }
        }

        protected async Task<T> ExecuteWithLoadingAsync<T>(Func<Task<T>> operation, 
            string loadingMessage = "Processing...", 
            string operationName = "Operation")
        {
            // A call made while busy yields default(T), e.g. null for a reference type or 0 for
            // int, without running the operation.
            if (IsLoading) return default(T);

            try
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    IsLoading = true;
                    LoadingMessage = loadingMessage;
                    StatusMessage = $"Starting {operationName.ToLower()}...";
                    ShowProgress = false;
                });

                return await Task.Run(async () =>
                {
                    return await operation();
                });
            }
            catch (Exception ex)
            {
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    StatusMessage = $"Error: {ex.Message}";
                    await Task.Delay(3000);
                });
                throw;
            }
            finally
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    IsLoading = false;
                    StatusMessage = "";
                    LoadingMessage = "";
                    ShowProgress = false;
                    Progress = 0;
                });
            }
        }

        protected async Task ExecuteWithLoadingAsync(Action operation, 
            string loadingMessage = "Processing...", 
            string operationName = "Operation")
        {
            // The Action runs synchronously inside the wrapper, so it still executes inside the
            // base overload's Task.Run, and its exceptions take the same error path.
            await ExecuteWithLoadingAsync(() =>
            {
                operation();
                return Task.CompletedTask;
            }, loadingMessage, operationName);
        }

        protected async Task<T> ExecuteWithLoadingAsync<T>(Func<T> operation, 
            string loadingMessage = "Processing...", 
            string operationName = "Operation")
        {
            return await ExecuteWithLoadingAsync(() =>
            {
                return Task.FromResult(operation());
            }, loadingMessage, operationName);
        }

        /// <summary>
        /// async void: the caller goes on without waiting for the dispatcher to apply the text, so
        /// work running on a pool thread can call this freely.
        /// </summary>
        protected async void UpdateStatus(string status)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                StatusMessage = status;
            });
        }

        protected async void UpdateProgress(double progress, string status = "")
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Progress = progress;
                ShowProgress = true;
                // A null or empty status keeps the current message; e.g. UpdateProgress(0.5) only
                // moves the bar to 0.5 and shows it.
                if (!string.IsNullOrEmpty(status))
                {
                    StatusMessage = status;
                }
            });
        }

        protected async void ShowLoading(string message = "Loading...", string status = "")
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Progress and ShowProgress stay as they are. While IsLoading stays set,
                // ExecuteWithLoadingAsync calls return early.
                IsLoading = true;
                LoadingMessage = message;
                StatusMessage = status;
            });
        }

        protected async void HideLoading()
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsLoading = false;
                StatusMessage = "";
                LoadingMessage = "";
                ShowProgress = false;
                Progress = 0;
            });
        }
    }
}
