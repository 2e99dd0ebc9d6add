/*
 * Backs a generic popup with a title, an arbitrary content object and a close command, each
 * raising change notifications when replaced.
 */
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using System.Windows.Input;

namespace Evbetro.Hub.ViewModels
{
    public class PopupControlViewModel : ViewModelBase
    {
        private string _title = string.Empty;
        private object _content;
        private ICommand _closeCommand;


        public string Title
        {
            get => _title;
            set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        public object Content
        {
            get => _content;
            set => this.RaiseAndSetIfChanged(ref _content, value);
        }

        public ICommand CloseCommand
        {
            get => _closeCommand;
            set => this.RaiseAndSetIfChanged(ref _closeCommand, value);
        }

        public PopupControlViewModel()
        {
            // A do-nothing default; assigning CloseCommand later raises a change notification so
            // bound controls pick up the real command.
            CloseCommand = new RelayCommand(() => { });
        }
    }
}
