using Avalonia.Controls;
using Avalonia.Styling;

namespace Evbetro.Hub.Utility;

public static class StaticResourceTools
{
    /// <summary>
    /// The sender must be a UserControl, because the style is looked up in its resources. Any other
    /// sender, or a missing or non-Style resource, leaves the control unchanged.
    /// </summary>
    public static void ChangeStyle<T>(object? sender, T control, string? styleKey)
        where T : Control
    {
        if (sender is not UserControl userControl)
            return;

        // Look up the style from merged ResourceDictionary in UserControl
        if (userControl.FindResource(styleKey) is not Style style)
            return;

        // Avoid re-applying the same style
        if (control.Styles.Contains(style))
            return;

        // Clear previous styles and apply the new one
        control.Styles.Clear();
        // Clear removes every style on the control, including ones not added here, so this one
        // becomes the only style.
        control.Styles.Add(style);
    }


    /// <summary>
    /// A missing key or a non-ControlTheme resource keeps the current theme. The theme is assigned
    /// only when it differs.
    /// </summary>
    public static void ChangeTheme<T>(object? sender, T control, string? themeKey)
        where T : Control
    {
        if (sender is not UserControl userControl)
            return;

        // Look up the theme from ResourceDictionary
        if (userControl.FindResource(themeKey) is not ControlTheme theme)
            return;

        // Avoid reapplying the same theme
        if (control.Theme != theme)
            control.Theme = theme;
    }
}
