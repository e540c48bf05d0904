/*
 * One paired device's id, name, status, request time and last-seen time.
 */
namespace SELNOLIA.AutoNet.Server;

public sealed record DeviceInfo(string DeviceId, string DeviceName, string Status, DateTimeOffset RequestedUtc, DateTimeOffset? LastSeenUtc);
