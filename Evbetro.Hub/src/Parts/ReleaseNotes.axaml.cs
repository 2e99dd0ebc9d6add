/*
 * Avalonia user control whose constructor only builds its content from the paired XAML markup.
 */
using Avalonia.Controls;

namespace Evbetro.Hub.Parts;

public partial class ReleaseNotes : UserControl
{
    public ReleaseNotes()
    {
        InitializeComponent();
    }
}
