/*
 * Avalonia user control whose code only builds its content from the paired XAML markup.
 */
using System.Reactive;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Evbetro.Hub.Controls
{
    public partial class Search : UserControl
    {
        public Search()
        {
            // Without this call the control would be created with no content.
            InitializeComponent();
        }
    }
}
