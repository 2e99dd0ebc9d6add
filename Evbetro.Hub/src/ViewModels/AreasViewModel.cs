/*
 * Loads the area list from AreaRepository and exposes a short version for display along with the
 * full list. The constructor resolves LoggingService first, because OnPropertyChanged logs through
 * it and runs on every Areas assignment. GetAllAreas fills Areas and points AreasAll at that same
 * collection. The constructor then replaces Areas with a new collection holding the first five
 * plus a "Browse All" entry, which leaves AreasAll with every area. Each method logs its declaring
 * type and logs, rather than rethrows, any exception.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Evbetro.Hub.Repository;
using Evbetro.HubSynchronization.LiteDbModel;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Evbetro.Hub.Utility;
using Evbetro.Hub.Services;

namespace Evbetro.Hub.ViewModels
{
    public class AreasViewModel : INotifyPropertyChanged
    {
        private ObservableCollection<IconItem>? _areas;
        public ObservableCollection<IconItem>? Areas
        {
            get => _areas;
            set
            {
                _areas = value;
                OnPropertyChanged(nameof(Areas));
            }
        }
        public ObservableCollection<IconItem>? AreasAll { get; set; }
        private LoggingService _loggingService;

        public event PropertyChangedEventHandler PropertyChanged;
        public AreasViewModel()
        {
            try
            {
                _loggingService = App.ServiceProvider.GetRequiredService<LoggingService>();
                _loggingService.LogInformation(MethodBase.GetCurrentMethod().DeclaringType.FullName!);
                GetAllAreas();
                // Builds a new collection instead of trimming the old one, so AreasAll still holds
                // every area. With 8 areas, Areas ends with 6 entries and AreasAll with 8.
                Areas = new ObservableCollection<IconItem>(Areas.Take(5));
                // Add a special "Browse All" option
                Areas.Add(new IconItem("Browse All", "BrowseAll", ""));
            }
            catch (Exception ex)
            {
                _loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName!, ex);
            }
        }

        public void GetAllAreas()
        {
            _loggingService.LogInformation(MethodBase.GetCurrentMethod().DeclaringType.FullName!);
            try
            {
                IEnumerable<Area> areas = App.ServiceProvider.GetRequiredService<AreaRepository>().GetAllAreas();
                Areas = new ObservableCollection<IconItem>();
                foreach (var item in areas)
                {
                    // Each IconItem takes the area's title, icon name and id, whereas the Browse
                    // All entry uses an empty id.
                    Areas.Add(new IconItem(item.Title, item.IconName, item.AreaID));
                }
                AreasAll = Areas;
            }
            catch (Exception ex)
            {
                _loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName!, ex);
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            _loggingService.LogInformation(MethodBase.GetCurrentMethod().DeclaringType.FullName!);
            try
            {
                // Exceptions thrown by handlers are logged here, so a failing handler does not
                // stop the setter that raised the event.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            catch (Exception ex)
            {
                _loggingService.LogError(MethodBase.GetCurrentMethod().DeclaringType.FullName!, ex);
            }
        }
    }
}
