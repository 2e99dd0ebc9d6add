/*
 * Avalonia user control whose content is defined in its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Evbetro.Hub.Parts;

public partial class TermsConditions : UserControl
{
    public TermsConditions()
    {
        // Loads the XAML layout; skipping this call leaves the control without content.
        InitializeComponent();
    }
}
