public sealed record StoredTerminalCredential(
    Guid ServerId,
    Guid TerminalId,
    string Database,
    string Login,
    byte[] Sid,
    string Password)
{
    // Prevent accidental disclosure in logs, exceptions or diagnostics.
    public override string ToString() => "Stored terminal credential [redacted]";
}
