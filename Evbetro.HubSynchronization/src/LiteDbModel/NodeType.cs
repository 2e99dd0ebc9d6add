/*
 * Marks a node as a folder (stored as 1) or a topic (stored as 2).
 */
namespace Evbetro.HubSynchronization.LiteDbModel
{
    
    public enum NodeType
    {
        
        Folder = 1,
       
        Topic = 2
    }
}
