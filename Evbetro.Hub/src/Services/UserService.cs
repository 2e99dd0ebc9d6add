/*
 * Authenticates users and records consent flags on top of UserRepository, turning a missing user
 * or a wrong password into dedicated exception types. Each method first looks the user up with
 * GetUserByEmail, which matches on UserName, and only then checks the password hash or delegates
 * the flag update, which the repository performs by Email.
 */
using System;
using Evbetro.Hub.Repository;
using Evbetro.HubSynchronization.LiteDbModel;
using Evbetro.Core.Services;

namespace Evbetro.Hub.Services
{
    public class UserService
    {
        private readonly UserRepository _userRepository;

        public UserService(UserRepository userRepository)
        {
            _userRepository = userRepository;
        }

        /// <summary>
        /// The supplied password is hashed with SHA3-256 and compared as a string with the stored
        /// Password; a missing user or mismatch throws, so a returned user is never null.
        /// </summary>
        public User? AuthenticateUser(string email, string password)
        {
            var user = _userRepository.GetUserByEmail(email);
            if (user == null)
            {
                throw new UserNotFoundException("User not found!");
            }

            string hashedPassword = SecurityService.HashSHA3_256(password);
            if (user.Password != hashedPassword)
            {
                throw new InvalidPasswordException("Invalid password!");
            }
            return user;
        }
        public User? AcceptTermsandCondition(string email,bool accept)
        {
            var user = _userRepository.GetUserByEmail(email);
            if (user == null)
            {
                throw new UserNotFoundException("User not found!");
            }
            // The existence check matches UserName, but the update matches Email, so the
            // repository can still throw its own "User not found." exception.
            return _userRepository.AcceptTermsandCondition(email,accept);
        }   public User? AcceptUserGuide(string email,bool accept)
        {
            var user = _userRepository.GetUserByEmail(email);
            if (user == null)
            {
                throw new UserNotFoundException("User not found!");
            }
            return _userRepository.AcceptUserGuide(email,accept);
        }
    }

    public class UserNotFoundException : Exception
    {
        public UserNotFoundException(string message) : base(message) { }
    }

    public class InvalidPasswordException : Exception
    {
        public InvalidPasswordException(string message) : base(message) { }
    }
}
