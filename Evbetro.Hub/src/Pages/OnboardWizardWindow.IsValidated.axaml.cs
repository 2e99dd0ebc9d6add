/*
 * Adds a validation flag to the onboarding wizard window that starts false and can be set only
 * from inside the class.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Evbetro.Hub.ViewModels;
using Avalonia.Controls.ApplicationLifetimes;
using ReactiveUI;
using Evbetro.Hub.Models;

namespace Evbetro.Hub.Pages;

public partial class OnboardWizardWindow : Window
{
    public bool IsValidated { get; private set; } = false;
}
