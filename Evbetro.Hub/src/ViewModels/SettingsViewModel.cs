/*
 * Declares no state or commands of its own; its constructor is empty.
 */
namespace Evbetro.Hub.ViewModels;
using System.Reactive;
using ReactiveUI;

public class SettingsViewModel :  ViewModelBase
{

    
    
    public SettingsViewModel()
    {

    }


}
