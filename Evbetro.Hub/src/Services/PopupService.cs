/*
 * Shows a single reusable popup inside the main window by adding a PopupControl to a panel named
 * PopupHost, and removes it again on close. Initialize must run first. Until then ShowPopup and
 * ClosePopup do nothing.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;
using Evbetro.Hub.Parts;
using Evbetro.Hub.ViewModels;

namespace Evbetro.Hub.Services
{
    /// <summary>
    /// Popup service managing popup lifecycle inside the main window
    /// </summary>
    public class PopupService : IPopupService
    {
        private PopupControl? _popupControl;
        private Window? _mainWindow;
        /// <summary>
        /// One view model is shared by every popup shown, so each ShowPopup call replaces the
        /// previous title and content.
        /// </summary>
        private PopupControlViewModel _viewModel = new PopupControlViewModel();

        public void Initialize(Window mainWindow)
        {
            _mainWindow = mainWindow;
            // The popup's close command is wired to ClosePopup here, so it only works after
            // Initialize.
            _viewModel.CloseCommand = new RelayCommand(ClosePopup);
        }

        public void ShowPopup(UserControl content, string title = "")
        {
            if (_mainWindow == null)
                return;
            
            if (_popupControl == null)
            {
                _popupControl = new PopupControl { DataContext = _viewModel };
            }

            // Set popup content and title
            _viewModel.Title = title;
            _viewModel.Content = content;

            // Add popup to main window
            if (_mainWindow.FindControl<Panel>("PopupHost") is Panel host)
            { 
                // The Contains check prevents adding the same control twice when ShowPopup is
                // called while a popup is already open.
                if (!host.Children.Contains(_popupControl))
                    host.Children.Add(_popupControl); 
            }
        }

        public void ClosePopup()
        {
            if (_mainWindow == null || _popupControl == null)
                return;
            
            // Remove popup from main window
            if (_mainWindow.FindControl<Panel>("PopupHost") is Panel host)
            {
                host.Children.Remove(_popupControl);
                // The content is cleared on close, but the title is kept until the next ShowPopup.
                _viewModel.Content = null;
            }
        }
    }
} 
