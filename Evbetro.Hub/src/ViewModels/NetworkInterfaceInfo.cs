/*
 * Describes one network adapter in a selectable list. Display reads "Name - Description
 * (MacAddress)", and only IsSelected raises change notifications.
 */
using ReactiveUI;
using System.Net.NetworkInformation;
namespace Evbetro.Hub.ViewModels
{
    public class NetworkInterfaceInfo : ReactiveObject
    {
        private bool _isSelected;
        public string Name { get; set; }
        public string Description { get; set; }
        public string MacAddress { get; set; }
        public string Display => $"{Name} - {Description} ({MacAddress})";

        public bool IsSelected
        {
            get => _isSelected;
            set => this.RaiseAndSetIfChanged(ref _isSelected, value);
        }
    }

}
