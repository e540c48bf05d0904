namespace SELNOLIA.Data.Networking;

/// <summary>Network Manager server settings (configuration section <c>AutoNet</c>); the server binds it as its AutoNetOptions.</summary>
public sealed class ServerDeploymentOptions
{
    public string ServerId { get; set; } = "";
    public string ServerName { get; set; } = "";
    public string PublicHttpsOrigin { get; set; } = "";
    public string PairingPassword { get; set; } = "";
    public string AdminApiKey { get; set; } = "";
    public string? StorageDirectory { get; set; }
    public bool DirectSqlProvisioningEnabled { get; set; }
    public string SqlAdministrativeDataSource { get; set; } = "";
    public string SqlClientDataSource { get; set; } = "";
    public string SqlDatabaseName { get; set; } = "";
}
