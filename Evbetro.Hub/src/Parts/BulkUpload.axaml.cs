/*
 * User control that raises CloseRequested when any of its close, submit or cancel buttons is
 * clicked, leaving the host to dismiss it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;

namespace Evbetro.Hub.Parts
{
    public partial class BulkUpload : UserControl
    {
        public BulkUpload()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Raised with empty event data, so subscribers cannot tell which button closed the
        /// control; with no subscriber, a click has no effect.
        /// </summary>
        public event EventHandler CloseRequested;
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        private void Submit_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }

}
