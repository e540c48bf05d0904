/// <summary>
/// Declares one member, RequireCurrent, which returns a LicenseGrant.
/// </summary>
public interface IServerNetworkLicense
{
    SELNOLIA.Security.Licensing.LicenseGrant RequireCurrent();
}
