/*
 * Event data that carries one PackageViewModel to handlers, set once by the constructor and
 * read-only afterward.
 */
using Evbetro.Hub.ViewModels;
using System;

namespace Evbetro.Hub.Views
{
    public class PackageSelectedEventArgs : EventArgs
    {
        public PackageViewModel SelectedPackage { get; }

        public PackageSelectedEventArgs(PackageViewModel package)
        {
            // Stored as given with no null check.
            SelectedPackage = package;
        }
    }
}
