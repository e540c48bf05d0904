/*
 * Lists the states a server link can be in, including authentication failure.
 */
namespace Selnolia.NetworkManager.AdminClient;

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Online,
    Reconnecting,
    AuthenticationFailed,
}
