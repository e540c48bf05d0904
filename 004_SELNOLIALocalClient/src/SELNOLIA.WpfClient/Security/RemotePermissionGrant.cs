/*
 * A value record pairing a module with an action.
 */
namespace SELNOLIA.LocalClient;

public sealed record RemotePermissionGrant(string Module, string Action);
