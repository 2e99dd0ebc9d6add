using System.Text.Json;
using RestSharp;
using RestSharp.Authenticators.OAuth2;
using Evbetro.Core.Interfaces;
using Evbetro.Core.Settings;

namespace Evbetro.Core.Cloud.HashiCorp;

/// <summary>
/// Represents a K/V Static Secret Object that can be store in a Secret Vault.
/// </summary>
internal class StaticSecret
{
    /// <summary>
    /// These properties become the JSON body "Name"/"Value" sent by VaultSecrets.SetSecret.
    /// </summary>
    public string Name { get; set; }
    public string Value { get; set; }

    /// <summary>
    /// Represents a K/V Static Secret Object that can be store in a Secret Vault.
    /// </summary>
    public StaticSecret(string name, string value)
    { 
        Name = name;
        Value = value;
    }

}

/// <summary>
/// Represents an API Client to Hashicorp Cloud Platform's Secrets Vault Service
/// </summary>
internal class HCPClient
{
    /// <summary>
    /// The settings object is referenced, not copied; later changes to it show up in
    /// GetSecretsPath.
    /// </summary>
    private Settings.HashiCorp _hcpSettings; // All the parameters required for HCP Service to work.
    private string? _apiToken; // Session token required to make API Calls to the Vault Services.

    ///<summary>HCPClient class object constructor.</summary>
    public HCPClient(Settings.HashiCorp hcpSettings)
    {
        _hcpSettings = hcpSettings;
    }

    ///<summary>
    /// Method to make request for the API Session Token after successful authentication with the Hashicorp Cloud Platform's OAuth2 Service.
    /// </summary>
    public async Task<string?> GetAccessToken()
    {
        // The token is cached for the life of this client and never refreshed, so calls fail once
        // the service lets it expire.
        if(!string.IsNullOrEmpty(_apiToken)) { return _apiToken; }

        var identityClient = new RestClient("https://auth.idp.hashicorp.com");
        var request = new RestRequest("/oauth2/token", Method.Post);

        request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
        request.AddParameter("client_id", _hcpSettings.ClientID, ParameterType.GetOrPost);
        request.AddParameter("client_secret", _hcpSettings.ClientSecret, ParameterType.GetOrPost);
        request.AddParameter("grant_type", "client_credentials", ParameterType.GetOrPost);
        request.AddParameter("audience", "https://api.hashicorp.cloud", ParameterType.GetOrPost);

        var response = await identityClient.ExecuteAsync(request);
        if (!response.IsSuccessful) { throw new Exception("Failed to get Access Token from HCP OAuth2 Service: " + response.ErrorMessage ); }

        // Parse throws if Content is null or not JSON; a missing "access_token" throws
        // KeyNotFoundException before the null check below.
        var jsonTokenResponse = JsonDocument.Parse(response.Content).RootElement;
        _apiToken = jsonTokenResponse.GetProperty("access_token").GetString();

        return _apiToken ?? throw new Exception("Access Token was not found in HCP OAuth2 Service Response");
    }

    ///<summary>Helper method to get formatted HCP Vault Secret Service API path URI.</summary>
    public string GetSecretsPath()
    {
        // For example, "/secrets/2023-11-28/organizations/o/projects/p/apps/a". An empty ProjectID
        // leaves an empty path segment.
        return $"/secrets/{ApiVersion}/organizations/{_hcpSettings.OrganizationID}/projects/{_hcpSettings.ProjectID}/apps/{_hcpSettings.AppName}";
    }

    //<summary>Static variable to hold the HCP Vault Secret Service API version.</summary>
    private const string ApiVersion = "2023-11-28";
}

/// <summary>
/// Represents a Hashicorp Vault Service application that can store and retrieve static
/// secrets.
/// </summary>
public class VaultSecrets: ISecretStore
{
    private readonly HCPClient _hcpClient; // Represents a HCP HttpClient required to get access.
    private readonly RestClient _apiClient; // Represents a REST API HttpClient required to make calls with proper authentication.

    ///<summary>VaultSecrets class object constructor.</summary>
    public VaultSecrets(Settings.HashiCorp hcpSettings)
    {
        _hcpClient = new HCPClient(hcpSettings);

        // The token is fetched once, blocking, in the constructor, so construction fails if
        // authentication fails and every later request uses that one token.
        var restOptions = new RestClientOptions("https://api.cloud.hashicorp.com")
        {
            Authenticator = new OAuth2AuthorizationRequestHeaderAuthenticator(_hcpClient.GetAccessToken().Result ?? string.Empty, "Bearer") //Parameter passed here will be "Bearer"
        };

        _apiClient = new RestClient(restOptions);
    }
    
    ///<summary>Method to retrieve the static secret value from the Hashicorp Cloud Platform's Vault service.</summary>
    public async Task<string> GetSecret(string key)
    {
        // The key goes into the path unescaped, so characters such as '/' or '?' change the URL.
        var request = new RestRequest(_hcpClient.GetSecretsPath() + "/secrets/" + key + ":open", Method.Get);
        var response = await _apiClient.ExecuteGetAsync(request);

        if (!response.IsSuccessful) { throw new Exception("Failed to get the Secret Value: " + response.ErrorMessage ); }

        //parse the response
        if (string.IsNullOrEmpty(response.Content)) { throw new Exception("Empty response received from HCP Vault Secrets Service"); }
        // Missing properties at any level throw KeyNotFoundException.
        var jsonResponse = JsonDocument.Parse(response.Content).RootElement.GetProperty("secret").GetProperty("static_version").GetProperty("value");

        return jsonResponse.GetString() ?? string.Empty;
    }
    
    ///<summary>Method to set or update a static secret value into the Hashicorp Cloud Platform's Vault service.</summary>
    public async Task SetSecret(string key, string value)
    {
        // Create or update the Secret in the Vault
        var request = new RestRequest(_hcpClient.GetSecretsPath() + "/secrets/kv", Method.Post);
        // The body is serialized from StaticSecret's properties.
        request.AddJsonBody(new StaticSecret(key, value));

        var response = await _apiClient.ExecuteAsync(request);
        if (!response.IsSuccessful) { throw new Exception("Failed to Create/Update the Secret: " + response.ErrorMessage ); }
    }
    
    ///<summary>Method to delete a static secret value from the Hashicorp Cloud Platform's Vault service.</summary>
    public async Task DeleteSecret(string key)
    {
        // The key is inserted unescaped, as in GetSecret.
        var request = new RestRequest(_hcpClient.GetSecretsPath() + "/secrets/" + key, Method.Delete);
        var response = await _apiClient.ExecuteAsync(request);

        if (!response.IsSuccessful) { throw new Exception("Failed to Delete the Secret: " + response.ErrorMessage ); }
    }

}
