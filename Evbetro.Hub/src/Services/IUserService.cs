/*
 * Authenticates a user from an email and password, returning a User.
 */
using Evbetro.HubSynchronization.LiteDbModel;

namespace Evbetro.Hub.Services;

public interface IUserService
{
    User AuthenticateUser(string email, string password);
}
