using System;

namespace SELNOLIA.Data.Networking;

/// <summary>Known SQL login/user of one network terminal in one server database.</summary>
public sealed record TerminalSqlAccount(Guid ServerId, Guid TerminalId, string Database, byte[] Sid)
{
    public string LoginName => NameFor(ServerId, TerminalId);

    public static string NameFor(Guid serverId, Guid terminalId) => $"SELNOLIA_Terminal_{serverId:N}_{terminalId:N}";
}

/// <summary>A terminal account with the password SQL was just given for it.</summary>
public sealed record TerminalSqlCredential(TerminalSqlAccount Account, string Password)
{
    // Prevent accidental disclosure in logs, exceptions or diagnostics.
    public override string ToString() => "Terminal SQL credential [redacted]";
}
