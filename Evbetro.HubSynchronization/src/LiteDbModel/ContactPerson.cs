/*
 * A named contact with a title, an email and a list of typed phone numbers.
 */
namespace Evbetro.HubSynchronization.LiteDbModel;

public class ContactPerson
{
    public FullName Name { get; set; }
    public string Title { get; set; }
    public string Email { get; set; }
    public List<ContactNumber> Numbers { get; set; }
}
