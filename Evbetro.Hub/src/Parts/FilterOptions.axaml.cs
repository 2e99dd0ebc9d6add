/*
 * User control whose constructor does nothing but load its XAML-defined content.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Media.Immutable;

namespace Evbetro.Hub.Parts;

public partial class FilterOptions : UserControl
{
    public FilterOptions()
    {
        // Loads the paired XAML; child controls don't exist until this returns.
        InitializeComponent();
    }
}
