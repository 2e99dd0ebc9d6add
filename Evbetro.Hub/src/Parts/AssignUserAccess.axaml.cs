/*
 * Avalonia user control whose close, assign and cancel button handlers each raise the same
 * CloseRequested event for the host to act on.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Evbetro.Hub.Parts;

public partial class AssignUserAccess : UserControl
{
    public AssignUserAccess()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The control never hides or removes itself, so a subscriber must handle the close; with no
    /// subscriber, the null-conditional invoke makes each click do nothing.
    /// </summary>
    public event EventHandler? CloseRequested;

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Assign_Click(object? sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
