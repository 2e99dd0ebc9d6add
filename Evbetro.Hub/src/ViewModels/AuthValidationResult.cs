/*
 * Holds the outcome of a credential check. The private constructor means only the two factories
 * can build one.
 */
using Evbetro.HubSynchronization.LiteDbModel;

namespace Evbetro.Hub.ViewModels
{
    public class AuthValidationResult
    {
        public bool IsSuccess { get; private set; }
        public string ErrorMessage { get; private set; }
        public User User { get; private set; }

        /// <summary>
        /// Success always carries a User and no message, and Failed always carries a message and a
        /// null User, so callers can branch on IsSuccess alone.
        /// </summary>
        private AuthValidationResult(bool isSuccess, string errorMessage = null, User user = null)
        {
            IsSuccess = isSuccess;
            ErrorMessage = errorMessage;
            User = user;
        }

        public static AuthValidationResult Success(User user)
        {
            return new AuthValidationResult(true, null, user);
        }

        public static AuthValidationResult Failed(string errorMessage)
        {
            return new AuthValidationResult(false, errorMessage, null);
        }
    }
}
