/*
 * Code-behind for the main window, which only loads its markup-defined layout.
 */
using Avalonia.Controls;
using Evbetro.Hub.ViewModels;

namespace Evbetro.Hub.Pages
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

        }
    }
}
