/*
 * Pairs a label with the Avalonia UserControl to show for it, both passed to the constructor.
 */
using Avalonia.Controls;

namespace Evbetro.HubSynchronization.LiteDbModel;

using Avalonia.Media.Imaging;

public class LinkItem
{
    public LinkItem(string name, UserControl content)
    {
        Name = name;
        Content = content;
    }

    public string Name { get; set; }
    public UserControl Content { get; set; }
}
