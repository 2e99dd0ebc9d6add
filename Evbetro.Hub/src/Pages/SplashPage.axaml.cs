/*
 * Splash window bound to a fresh MainViewModel, with a static async helper that only waits before
 * completing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Evbetro.Hub.ViewModels;

namespace Evbetro.Hub.Pages;

public partial class SplashPage : Window
{
    public SplashPage()
    {
        InitializeComponent();
        DataContext = new MainViewModel();
    }

    public static async Task Initialize()
    {
        // 5 * 1000 milliseconds makes a five-second pause.
        await Task.Delay(5 * 1000);
    }
}
