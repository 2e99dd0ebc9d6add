/*
 * Recursive tree node: a folder holds child folders of its own type and the practicals filed under
 * it.
 */
using Avalonia.Media.Imaging;
using LiteDB;

namespace Evbetro.HubSynchronization.LiteDbModel;

public class Folder
{
    public int id { get; set; }
    public string ID { get; set; }
    public string Title { get; set; }
    public NodeType NodeType { get; set; }
    public List<Folder> Children { get; set; }
    public List<Practical> Practicals { get; set; }
}
