/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Evbetro.Hub.Parts;

public partial class UserGuide : UserControl
{
    public UserGuide()
    {
        // Without this call the control renders empty.
        InitializeComponent();
    }
}
