/*
 * A speciality under an area; its modules sit in an ObservableCollection, so bound lists follow
 * additions and removals.
 */
using System.Collections.ObjectModel;
using LiteDB;

namespace Evbetro.HubSynchronization.LiteDbModel;

public class Speciality
{
    public ObjectId id { get; set; }
    public string SpecialityID { get; set; }
    public string Title { get; set; }
    public bool IsDeleted { get; set; }
    public ObservableCollection<Module> Module { get; set; }
}
