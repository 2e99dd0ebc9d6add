using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Evbetro.Hub.Pages;
using Evbetro.Hub.ViewModels;
using Evbetro.HubSynchronization.LiteDbModel;

namespace Evbetro.Hub.Parts;

/// <summary>
/// One topic's practicals, bound to a PracticalViewModel; Launch opens the PIN popup for the row's
/// practical and the view model's package.
/// </summary>
public partial class Practicals : UserControl
{
    /// <summary>
    /// Raised with this control as sender, so handlers can read the view model's TopicId from it.
    /// </summary>
    public event EventHandler? BackRequested;

    public Practicals(PracticalViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.BackRequested += (_, e) => BackRequested?.Invoke(this, e);
        viewModel.RefreshDownloadProgress();
    }

    private async void Launch_Click(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not Practical practical || DataContext is not PracticalViewModel viewModel)
            return;

        var pinPopup = new PinPopupWindow(practical.PracticalID, viewModel.PackageId);
        if (TopLevel.GetTopLevel(this) is Window owner)
        {
            await pinPopup.ShowDialog(owner);
        }
        else
        {
            pinPopup.Show();
        }
    }
}
