/*
 * Markup extension and converter that treats a bound string as a resource key. It returns the
 * resource found from the XAML root control, or else from the application.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using System;
using System.Globalization;

namespace Evbetro.Hub.Utility;

public class StaticResourceConverter : MarkupExtension, IValueConverter
{
    private Control _target;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var key = (string)value;
        // 1. Try the local control’s ResourceDictionary
        return _target?.FindResource(key) ??
               // 2. Fallback to the global application resources
               Application.Current!.FindResource(key);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>
    /// Runs when XAML creates the extension and records the root object as the start of the lookup.
    /// Without an IRootObjectProvider, or when the root is not a Control, only application
    /// resources are searched.
    /// </summary>
    public override object? ProvideValue(IServiceProvider serviceProvider)
    {
        var pvt = serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider;
        if (pvt == null) return this;

        // Store the control we're bound into
        _target = pvt.RootObject as Control;
        return this;
    }
}
