using Serilog.Sinks.Grafana.Loki;


namespace Evbetro.Core.Settings;

/// <summary>
/// Grafana is a open source log visualizer which can easily be hosted inside of a docker container. For further information
/// see https://grafana.com/
/// </summary>
public class GrafanaLoki
{
    /// <summary>
    /// Domain or IP Address. Required format is http:// or https:// followed by the domain name or IP address.
    /// </summary>
    public string HostURL { get; set; } = string.Empty;

    /// <summary>
    /// Required for Grafana API Authentication. Can be left empty if authentication is not used.
    /// </summary>
    public string UserName { get; set; } = string.Empty;

    /// <summary>
    /// The password corresponding to the user. Can be left empty if authentication is not used.
    /// </summary>
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// Labels of log entries. At least one label has to be specified. 
    /// </summary>
    public IList<LokiLabel> Labels { get; set; } = new List<LokiLabel>();

    /// <summary>
    /// Properties to be included in the Loki Labels. 
    /// </summary>
    public IList<string> Properties { get; set; } = new List<string>();

}


///<summary>
/// Struct to represent the dynamic configuration settings required for initializing Hashicorp Cloud Platform's Vault Secrets API.
///</summary>
///<para>
/// All required values must be specified to the Client class object to start using it.
///</para>
public class HashiCorp
{
    ///<summary>
    /// The Organization ID which was specified during the creation of Hashicorp Cloud Platform Organization 
    /// Can be taken from either the Hashicorp Cloud Platform's Web UI under Access Control (IAM) -> Organization or
    /// the API section of the service.
    ///</summary>
    public string OrganizationID {get; set;} = string.Empty;

    ///<summary>
    /// The Project ID which can be taken from the Hashicorp Cloud Platform's Web UI under Access Control (IAM) -> Projects or 
    /// the API section of the Service.
    /// If project ID is not provided then API will use by default the one related to the service principle. 
    ///</summary>
    public string ProjectID {get; set;} = string.Empty;

    ///<summary>
    /// The Application Name which was specified during the creation of Hashicorp Cloud Platform's Vault Secrets Application. 
    /// Can be taken from either the Hashicorp Cloud Platform's Web UI under Vault Secrets -> Application or the 
    /// API section of the service.
    ///</summary>
    public string AppName {get; set;} = string.Empty;

    ///<summary>
    /// The Client ID which can be generated from the Hashicorp Cloud Platform's Web UI under Access Control (IAM) -> Service Principals.
    ///</summary>
    public string ClientID {get; set;} = string.Empty;

    ///<summary>
    /// The Client Secret which can be generated from the Hashicorp Cloud Platform's Web UI under Access Control (IAM) -> Service Principals.
    ///</summary>
    public string ClientSecret {get; set;} = string.Empty;

}
