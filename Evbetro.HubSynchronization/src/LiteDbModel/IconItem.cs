/*
 * Display triple of a name, an icon string and an ID, all set by the constructor.
 */
namespace Evbetro.HubSynchronization.LiteDbModel;

public class IconItem
{
    public IconItem(string name, string icon, string id)
    {
        Name = name;
        Icon = icon;
        ID = id;
    }

    public string Name { get; set; }
    public string Icon { get; set; }
    public string ID { get; set; }
}
