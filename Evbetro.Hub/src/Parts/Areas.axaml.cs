/*
 * Presents a clickable list of area items and, when one is pressed, replaces the enclosing view's
 * content region with a Speciality built from that item. The click handler ignores presses that
 * overlap one still in progress. It treats the "Browse All" item as a request to show every area
 * in the view model, and otherwise hands the item to the navigation routine. Navigation finds the
 * host content region by walking logical ancestors: DashboardView when AppState has a current
 * user, MainView otherwise. It wraps the swap in the shared loading overlay that
 * FindMainLoadingOverlay locates, and failures are logged through the optional LoggingService
 * rather than rethrown.
 */
using System.Runtime.ExceptionServices;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls.Primitives;
using CommunityToolkit.Mvvm.Input;
using Evbetro.Hub.ViewModels;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Evbetro.HubSynchronization.LiteDbModel;
using Microsoft.Extensions.Logging;
using Evbetro.Hub.Utility;
using Microsoft.Win32;
using Avalonia.Threading;
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Evbetro.Hub.Views;
using Evbetro.Hub.Services;
using System.Collections;
using System.Threading.Tasks;
using System.Collections.Generic;
using Avalonia.LogicalTree;

namespace Evbetro.Hub.Parts;

public partial class Areas : UserControl
{
    /// <summary>
    /// Resolved from App.ServiceProvider in the constructor and stays null when the provider is
    /// absent, so every logging call is null-conditional.
    /// </summary>
    private LoggingService? _loggingService;
    /// <summary>
    /// Stays true for the whole press, including the awaited navigation delays, so presses arriving
    /// meanwhile are dropped instead of starting a second navigation.
    /// </summary>
    private bool _isNavigating = false;
    /// <summary>
    /// Styled property backing Title; while unset, Title reads as null.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<Areas, string>(nameof(Title));
    
    /// <summary>
    /// Styled property backing Items; while unset, Items reads as null.
    /// </summary>
    public static readonly StyledProperty<IEnumerable> ItemsProperty =
        AvaloniaProperty.Register<Areas, IEnumerable>(nameof(Items));
    
    /// <summary>
    /// Failures during XAML loading, service lookup or view model creation are caught and logged,
    /// so the control still constructs. If InitializeComponent throws, the later steps are skipped,
    /// including assigning AreasViewModel as DataContext.
    /// </summary>
    public Areas()
    {
        try
        {
            InitializeComponent();
            _loggingService = App.ServiceProvider?.GetRequiredService<LoggingService>();
            // Records construction by logging the declaring type's full name.
            _loggingService?.LogInformation(MethodBase.GetCurrentMethod()!.DeclaringType!.FullName!);
            DataContext = new AreasViewModel();
        }
        catch (Exception ex)
        {
            // The inner try keeps a failing logger from throwing out of the constructor.
            try { _loggingService?.LogError(MethodBase.GetCurrentMethod()!.DeclaringType?.FullName ?? nameof(Areas), ex); } catch { }
        }
    }
    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public IEnumerable Items
    {
        get => GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }


	/// <summary>
	/// Handler for a pressed item border. Because it is async void, exceptions must be caught here
	/// rather than by a caller.
	/// </summary>
	private async void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Checked before the try, so an ignored press never reaches the finally, which would clear
        // the flag for the press still in progress.
        if (_isNavigating) return;
        _loggingService?.LogInformation(MethodBase.GetCurrentMethod()!.DeclaringType!.FullName!);
        
        try
        {
            _isNavigating = true;
            var border = (Border)sender!;
            // The border's DataContext is the bound IconItem. A null context ends the press, and
            // the finally still clears the flag.
            var iconItem = (IconItem?)border.DataContext;
            if (iconItem == null)
            {
                return;
            }

            // The "Browse All" entry does not navigate: it replaces the view model's displayed
            // Areas with its AreasAll collection and returns.
            if (iconItem.Name == "Browse All")
            {
                (DataContext as AreasViewModel).Areas = (DataContext as AreasViewModel).AreasAll;
                return;
            }
            
            // Awaited inside the guard, so _isNavigating stays true until the loading overlay has
            // been hidden again.
            await ShowLoadingAndNavigateToSpecialitySimple(iconItem);
        }
        catch (Exception ex)
        {
            _loggingService?.LogError(MethodBase.GetCurrentMethod()!.DeclaringType?.FullName ?? nameof(Areas), ex);
        }
        finally
        {
            _isNavigating = false;
        }
    }
    private async Task ShowLoadingAndNavigateToSpeciality(IconItem item)
    {
        ContentControl? parentContent = null;
        try
        {
            if (AppState.Instance.CurrentUser != null)
            {
                var dashboardView = this.GetLogicalAncestors().OfType<DashboardView>().FirstOrDefault();
                if (dashboardView != null)
                {
                    parentContent = dashboardView.BoxContents;
                }
            }
            else
            {
                var mainView = this.GetLogicalAncestors().OfType<MainView>().FirstOrDefault();
                if (mainView != null)
                {
                    parentContent = mainView.BoxContents;
                }
            }
            
            if (parentContent != null)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var loadingOverlay = FindMainLoadingOverlay();
                    if (loadingOverlay != null)
                    {
                        loadingOverlay.Message = $"Loading {item.Name}...";
                        loadingOverlay.StatusMessage = $"Loading specialities and modules - this may take up to 30 seconds for large areas...";
                        loadingOverlay.IsVisible = true;
                    }
                });
                
                await Task.Delay(10);
            }
            
            if (parentContent != null)
            {
                bool specialityCreated = false;
                
                var timeoutTask = Task.Delay(30000);
                
                var creationTask = Task.Run(async () =>
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        try
                        {
                            var speciality = new Speciality(item.ID);
                            speciality.Title = item.Name;
                            speciality.SetTitle(item.Name);
                            speciality.AreaID = item.ID;
                            parentContent.Content = speciality;
                            specialityCreated = true;
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                    });
                });
                
                var completedTask = await Task.WhenAny(creationTask, timeoutTask);
                if (completedTask == timeoutTask)
                {
                    throw new TimeoutException($"Timeout loading {item.Name} - database operation took too long");
                }
                
                await creationTask;
                
                await Task.Delay(500);
            }
        }
        catch (TimeoutException)
        {
            if (parentContent != null)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var errorMessage = new TextBlock
                    {
                        Text = "Loading timed out. Please try again.",
                        TextAlignment = Avalonia.Media.TextAlignment.Center,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                        FontSize = 14,
                        Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(204, 102, 102))
                    };
                    parentContent.Content = errorMessage;
                });
            }
        }
        catch (Exception ex)
        {
            _loggingService?.LogError(MethodBase.GetCurrentMethod()!.DeclaringType?.FullName ?? nameof(Areas), ex);
            
            if (parentContent != null)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var errorMessage = new TextBlock
                    {
                        Text = $"Error loading {item.Name}. Please try again.",
                        TextAlignment = Avalonia.Media.TextAlignment.Center,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                        FontSize = 14,
                        Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(204, 102, 102))
                    };
                    parentContent.Content = errorMessage;
                });
            }
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var loadingOverlay = FindMainLoadingOverlay();
                if (loadingOverlay != null)
                {
                    loadingOverlay.IsVisible = false;
                }
            });
        }
    }
    
    /// <summary>
    /// Runs as a continuation of the UI click handler, and each await resumes on the UI thread, so
    /// controls are modified directly without going through the dispatcher.
    /// </summary>
    private async Task ShowLoadingAndNavigateToSpecialitySimple(IconItem item)
    {
        LoadingOverlay? overlay = null;
        try
        {
            ContentControl? parentContent = null;
            
            // Logged-in users see the area list inside DashboardView, others inside MainView. The
            // nearest ancestor of that type supplies BoxContents as the region to replace.
            if (AppState.Instance.CurrentUser != null)
            {
                var dashboardView = this.GetLogicalAncestors().OfType<DashboardView>().FirstOrDefault();
                if (dashboardView != null)
                {
                    parentContent = dashboardView.BoxContents;
                }
            }
            else
            {
                var mainView = this.GetLogicalAncestors().OfType<MainView>().FirstOrDefault();
                if (mainView != null)
                {
                    parentContent = mainView.BoxContents;
                }
            }
            
            // Without a host region there is nothing to navigate into, so the method returns
            // before the overlay is shown.
            if (parentContent == null)
            {
                return;
            }
            
            overlay = FindMainLoadingOverlay();
            if (overlay != null)
            {
                overlay.Message = $"Loading {item.Name}...";
                overlay.StatusMessage = $"Loading specialities and modules...";
                overlay.IsVisible = true;
            }
            
            // Yields for 100 ms so the newly visible overlay can render before the Speciality is
            // built on this same thread.
            await Task.Delay(100);
            
            // The Speciality receives the item ID both in its constructor and as AreaID, and the
            // item name both through Title and through SetTitle.
            var speciality = new Speciality(item.ID);
            speciality.Title = item.Name;
            speciality.SetTitle(item.Name);
            speciality.AreaID = item.ID;
            
            parentContent.Content = speciality;
            
            // Keeps the overlay visible for another second after the content swap, which also
            // extends how long further presses are ignored.
            await Task.Delay(1000);
            
            parentContent = null;
        }
        catch (Exception ex)
        {
            _loggingService?.LogError(MethodBase.GetCurrentMethod()!.DeclaringType?.FullName ?? nameof(Areas), ex);
        }
        finally
        {
            // Hides the overlay whether the swap succeeded or threw. The overlay is still null
            // here when the method returned early or no overlay control was found.
            if (overlay != null)
            {
                overlay.IsVisible = false;
            }
        }
    }
    
    /// <summary>
    /// Looks up the control named "MainLoadingOverlay" on a MainView. With a current user it first
    /// finds the DashboardView ancestor and then that view's MainView ancestor, so with no
    /// DashboardView there is no overlay. Without a user it takes this control's own MainView
    /// ancestor. Lookup errors are logged and yield null.
    /// </summary>
    private LoadingOverlay? FindMainLoadingOverlay()
    {
        try
        {
            LoadingOverlay? overlay = null;
            
            if (AppState.Instance.CurrentUser != null)
            {
                var dashboardView = this.GetLogicalAncestors().OfType<DashboardView>().FirstOrDefault();
                var mainView = dashboardView?.GetLogicalAncestors().OfType<MainView>().FirstOrDefault();
                overlay = mainView?.FindControl<LoadingOverlay>("MainLoadingOverlay");
            }
            else
            {
                var mainView = this.GetLogicalAncestors().OfType<MainView>().FirstOrDefault();
                overlay = mainView?.FindControl<LoadingOverlay>("MainLoadingOverlay");
            }
            
            return overlay;
        }
        catch (Exception ex)
        {
            _loggingService?.LogError($"Error finding main loading overlay: {ex.Message}", ex);
            return null;
        }
    }
}
