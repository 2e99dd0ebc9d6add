/*
 * A speciality reduced to its ID and title.
 */
using LiteDB;

namespace Evbetro.HubSynchronization.LiteDbModel;

public class Trade
{
    public string SpecialityID { get; set; }
    public string Title { get; set; }
    
}
