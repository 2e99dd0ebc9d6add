/*
 * Shared base type for view models; it adds nothing to `ReactiveObject`.
 */
using ReactiveUI;

namespace Evbetro.Hub.ViewModels
{
    public class ViewModelBase : ReactiveObject
    {
    }
}
