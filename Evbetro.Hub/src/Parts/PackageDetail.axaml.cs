/*
 * Code-behind for a user control whose layout comes from its markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Evbetro.Hub.Parts;

public partial class PackageDetail : UserControl
{
    public PackageDetail()
    {
        // Builds the control tree from the paired markup file.
        InitializeComponent();
    }
}
