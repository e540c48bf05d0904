/*
 * Describes a SQL Server and database target; Validate throws InvalidDataException on any
 * malformed field.
 */
namespace SELNOLIA.LocalClient;

public sealed record LocalDesktopTarget(int Schema, string SqlServer, string Database)
{
    public void Validate()
    {
        // Schema must be 1, names non-blank, unpadded and control-free, at most 256 (server) and
        // 128 (database) characters, and the server must not mention localdb in any case.
        if (
            Schema != 1
            || string.IsNullOrWhiteSpace(SqlServer)
            || SqlServer.Length > 256
            || string.IsNullOrWhiteSpace(Database)
            || Database.Length > 128
            || SqlServer != SqlServer.Trim()
            || Database != Database.Trim()
            || SqlServer.Any(char.IsControl)
            || Database.Any(char.IsControl)
            || SqlServer.Contains("localdb", StringComparison.OrdinalIgnoreCase)
        )
            throw new InvalidDataException("Invalid local server desktop target.");
    }
}
