using Evbetro.Core.Interfaces;
using Azure.Security.KeyVault.Secrets;
using Azure.Identity;

namespace Evbetro.Core.Cloud.Azure.Storage;


/// <summary>
/// Represents an object of Azure Key Vault Secrets client which can be used to interact with Azure to perform CRUD operations
/// </summary>
public class KeyVault: ISecretStore
{
    private readonly SecretClient _client;

    /// <summary>
    /// Uses DefaultAzureCredential; the vault URL is built from the name, so the name must be valid
    /// as a DNS label.
    /// </summary>
    public KeyVault(string keyVaultName)
    {
        _client = new SecretClient(new Uri("https://"+keyVaultName+".vault.azure.net/"), new DefaultAzureCredential());
    }

    /// <summary>
    /// Method to get a Secret from the key vault
    /// </summary>
    /// <param name="key">Secret name in the key vault</param>
    /// <returns>Secret Value as string</returns>
    public async Task<string> GetSecret(string key)
    {
        var value = await _client.GetSecretAsync(key);
        // The first Value unwraps the response, and the second is the secret's text.
        return value.Value.Value;
    }

    /// <summary>
    /// Method to set a Secret in the key vault
    /// </summary>
    /// <param name="key">Secret name in the key vault</param>
    /// <param name="value">Secret value to store</param>
    public async Task SetSecret(string key, string value)
    {
        await _client.SetSecretAsync(key, value);
    }

    /// <summary>
    /// Method to Delete a Secret in the key vault. It's a soft delete which can moved into Purge Protection.
    /// </summary>
    /// <param name="key">Secret name in the key vault</param>
    public async Task DeleteSecret(string key)
    {
        // Only starts the delete and returns without waiting, so the secret can still exist right
        // after this call.
        await _client.StartDeleteSecretAsync(key);
    }
}
