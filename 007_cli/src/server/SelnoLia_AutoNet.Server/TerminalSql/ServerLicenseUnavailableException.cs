/// <summary>
/// Thrown when the server licence cannot be read, verified or is outside its period.
/// </summary>
public sealed class ServerLicenseUnavailableException(string message, Exception? inner = null) : Exception(message, inner);
