/*
 * User control whose constructor only loads the layout defined in its XAML markup; no handlers,
 * fields or state are declared in this file.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Controls.Platform;
using Avalonia.Interactivity;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Controls.Converters;
using Avalonia.Collections;
using Evbetro.Core;

namespace Evbetro.Hub.Parts
{
    public partial class Filter : UserControl
    {
        public Filter()
        {
            InitializeComponent();
        }
    }
}
