/*
 * A message dialog that loads its markup, binds a new MessageBoxViewModel, and closes when OK is
 * clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Evbetro.Hub.ViewModels;

namespace Evbetro.Hub.Pages
{
    public partial class MessageBoxWindow : Window
    {
        public MessageBoxWindow()
        {
            InitializeComponent();
            DataContext = new MessageBoxViewModel();
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            // Closes without passing a result value.
            Close();
        }
    }

}
