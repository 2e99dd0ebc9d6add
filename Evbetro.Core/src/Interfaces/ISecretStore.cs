/*
 * Declares async operations to get, set and delete string secrets by key.
 */
using System.Threading.Tasks;

namespace Evbetro.Core.Interfaces
{
    interface ISecretStore
    {
        Task<string> GetSecret(string key);
        Task SetSecret(string key, string value);
        Task DeleteSecret(string key);
    }
}
