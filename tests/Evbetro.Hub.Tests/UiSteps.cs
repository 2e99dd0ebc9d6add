using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Evbetro.Hub.Tests;

/// <summary>Waiting and clicking in a headless window, for the dashboard and VR module tests.</summary>
internal static class UiSteps
{
    public static async Task Until(Func<bool> condition, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>The first shown control of type T whose data context matches.</summary>
    public static T Find<T>(Visual root, Func<object?, bool> context) where T : Control =>
        root.GetVisualDescendants().OfType<T>().First(c => c.IsEffectivelyVisible && context(c.DataContext));

    /// <summary>
    /// A left-button press raised on the control itself (headless text has no hit-testable
    /// glyphs, so a press at a point could miss a TextBlock).
    /// </summary>
    public static void Press(Control control)
    {
        control.RaiseEvent(LeftPress(control));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>A tap (press and release) raised on the control itself.</summary>
    public static void Tap(Control control)
    {
        control.RaiseEvent(new TappedEventArgs(Gestures.TappedEvent, LeftPress(control)));
        Dispatcher.UIThread.RunJobs();
    }

    private static PointerPressedEventArgs LeftPress(Control control) =>
        new(control, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), (Visual)TopLevel.GetTopLevel(control)!, default, 0,
            new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None);
}

internal static class VisualFind
{
    public static T? FindDescendant<T>(this Visual root, Func<object?, bool> context) where T : Control =>
        root.GetVisualDescendants().OfType<T>().FirstOrDefault(c => c.IsEffectivelyVisible && context(c.DataContext));
}
