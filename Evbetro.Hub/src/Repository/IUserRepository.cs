/*
 * Looks up a stored User either by email address or by PIN.
 */
using Evbetro.HubSynchronization.LiteDbModel;

namespace Evbetro.Hub.Repository;

public interface IUserRepository
{
    User GetUserByEmail(string email);
    User GetUserByPin(string userPin);
}
