using Avalonia.Controls;
using Avalonia.Interactivity;
using Evbetro.Hub.Repository;
using Evbetro.Hub.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Evbetro.Hub.Pages;

public partial class OnboardWizardWindow : Window
{
    // Runs when the window is shown
    protected override void OnOpened(EventArgs e)
    {
        // Resize lock and normal state are applied only after the base open handling, so they take
        // effect each time the window is shown.
        base.OnOpened(e);
        CanResize = false;
        WindowState = WindowState.Normal; // Ensure window size changes properly
    }

    public OnboardWizardWindow()
    {
        InitializeComponent();
        BuildLayout();

        // Retrieve required dependencies from the service provider
        var connectionRepository = App.ServiceProvider.GetRequiredService<ConfigurationSettingsRepository>();
        // GetRequiredService throws if the service is not registered, so the wizard fails at
        // construction rather than running without a database.
        var dbService = App.ServiceProvider.GetRequiredService<Evbetro.HubSynchronization.Service.SharedLiteDbService>();

        DataContext = new OnboardWizardViewModel(connectionRepository,dbService); // Assign ViewModel as DataContext
    }
}
