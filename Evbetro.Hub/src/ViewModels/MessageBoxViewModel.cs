/*
 * Holds a message box's text and a CloseCommand. Message is a plain property, so changing it
 * raises no change notification.
 */
using System.Reactive;
using ReactiveUI;

namespace Evbetro.Hub.ViewModels
{
    public class MessageBoxViewModel : ReactiveObject
    {
        public string Message { get; set; }
        public ReactiveCommand<Unit, Unit> CloseCommand { get; }

        public MessageBoxViewModel()
        {
            CloseCommand = ReactiveCommand.Create(() =>
            {
            });
        }
    }

}
