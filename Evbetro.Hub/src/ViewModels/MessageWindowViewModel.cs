/*
 * Holds a message window's text and raises PropertyChanged for Message on every set, even when the
 * value is unchanged.
 */
using System.ComponentModel;

namespace Evbetro.Hub.ViewModels
{
    public class MessageWindowViewModel : INotifyPropertyChanged
    {
        private string _message = "";

        public string Message
        {
            get => _message;
            set
            {
                _message = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Message)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
