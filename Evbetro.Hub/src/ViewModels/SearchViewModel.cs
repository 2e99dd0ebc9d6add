/*
 * A generic search list that keeps a source collection and publishes a filtered copy through
 * FilteredItems, raising change notifications for both the text and the result. Setting SearchText
 * reruns ApplyFilter, which keeps the items for which Filter returns true. Subclasses supply the
 * matching rule by overriding Filter.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Evbetro.Hub.ViewModels
{
    public class SearchViewModel<T> : INotifyPropertyChanged
    {
        private readonly ObservableCollection<T> _items;
        private ObservableCollection<T> _filteredItems;
        private string _searchText = string.Empty;

        public SearchViewModel(ObservableCollection<T> items)
        {
            // A null source becomes an empty list. The given collection is kept by reference, so
            // later changes to it appear only on the next filter run.
            _items = items ?? new ObservableCollection<T>();
            _filteredItems = new ObservableCollection<T>(_items);
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText != value)
                {
                    _searchText = value;
                    OnPropertyChanged(nameof(SearchText));
                    ApplyFilter();
                }
            }
        }

        public ObservableCollection<T> FilteredItems
        {
            get => _filteredItems;
            private set
            {
                _filteredItems = value;
                OnPropertyChanged(nameof(FilteredItems));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The default accepts every item, so without an override any search text returns the whole
        /// list. The search text arrives already lowercased.
        /// </summary>
        protected virtual bool Filter(T item, string searchText)
        {
            // Base implementation - override this in derived classes for custom filtering
            return true;
        }

        private void ApplyFilter()
        {
            // Whitespace-only text skips Filter and copies every item. Each run assigns a new
            // collection, so the FilteredItems setter always raises its notification.
            FilteredItems = string.IsNullOrWhiteSpace(_searchText)
                ? new ObservableCollection<T>(_items)
                : new ObservableCollection<T>(_items.Where(item => Filter(item, _searchText.ToLower())));
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

}
