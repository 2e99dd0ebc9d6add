/*
 * Shows a given text in a window: the constructor gives each instance its own new view model and
 * stores the message on it.
 */
using Avalonia.Controls;
using Evbetro.Hub.ViewModels;

namespace Evbetro.Hub.Parts
{
    /// <summary>
    /// Interaction logic for MessageWindow.xaml
    /// </summary>
    public partial class MessageWindow : Window
    {
        public MessageWindow(string message)
        {
            InitializeComponent();
            DataContext = new MessageWindowViewModel();
            
            if (DataContext is MessageWindowViewModel viewModel)
            {
                viewModel.Message = message;
            }
        }
    }
}
