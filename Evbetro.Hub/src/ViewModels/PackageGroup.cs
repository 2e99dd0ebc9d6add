/*
 * Groups package view models under a title; both properties start non-null, as an empty string and
 * an empty collection.
 */
using Evbetro.Hub.Repository;
using Evbetro.HubSynchronization.LiteDbModel;
using System.Collections.ObjectModel;

namespace Evbetro.Hub.ViewModels;

public class PackageGroup
{
    public string GroupTitle { get; set; } = string.Empty;
    public ObservableCollection<PackageViewModel> Packages { get; set; } = new();
}
