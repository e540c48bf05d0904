/*
 * Records which client workspace is active: the app user, branch, company, SQL server, database
 * and SQL login identity. Two such records can then be compared. Capture checks the session and
 * connection state and passes the current session values to FromVerifiedIdentity.
 * FromVerifiedIdentity reads server, database and login from the validated connection string.
 * RequireMatch compares a stored scope with a fresh one and throws on any difference.
 */
using Microsoft.Data.SqlClient;
using System.Security.Principal;

namespace SELNOLIA.Desktop.Services;

internal sealed record DirectSqlWorkspaceScope(
    int UserId,
    int BranchId,
    string Company,
    string Server,
    string Database,
    string SqlIdentity)
{
    internal static DirectSqlWorkspaceScope Capture()
    {
        // All four conditions must hold before any session value is read. If any one fails, no
        // scope is built and UnauthorizedAccessException is thrown.
        if (InstallationModeService.ReadInstalled() != InstallationMode.Client
            || !DatabaseService.HasVerifiedClientConnection
            || !SessionService.IsCurrent(SessionService.Generation)
            || !AppStateService.OperationsAuthorized)
        {
            throw new UnauthorizedAccessException("A verified, authenticated Client workspace is required.");
        }
        return FromVerifiedIdentity(
            SessionService.UsuarioId,
            SessionService.SucursalId,
            SessionService.Empresa,
            DatabaseService.ObtenerConnectionStringConfigurado());
    }
    internal static DirectSqlWorkspaceScope FromVerifiedIdentity(
        int userId, int branchId, string company, string connection)
    {
        // A branch of 0 is accepted but a user id of 0 is not. For company, only null is rejected,
        // so an empty string passes.
        if (userId <= 0 || branchId < 0 || company is null)
        {
            throw new ArgumentException("Workspace identity is incomplete.");
        }
        SqlConnectionStringBuilder builder = new(DirectSqlClientConnection.Validate(connection));
        // With integrated security the identity comes from the process's Windows domain and user,
        // for example "Windows:DOMAIN\name". Otherwise it is "SQL:" followed by the connection
        // string's User ID.
        string identity = builder.IntegratedSecurity
            ? "Windows:" + Environment.UserDomainName + "\\" + Environment.UserName
            : "SQL:" + builder.UserID;
        if (!builder.IntegratedSecurity && string.IsNullOrWhiteSpace(builder.UserID))
        {
            throw new ArgumentException("Workspace SQL identity is required.");
        }
        return new DirectSqlWorkspaceScope(userId, branchId, company, builder.DataSource, builder.InitialCatalog, identity);
    }
    internal void RequireMatch(DirectSqlWorkspaceScope candidate)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // Server and SQL identity are compared ignoring case, while company and database must
        // match exactly. So "SRV01" and "srv01" count as the same server, but "Ventas" and
        // "ventas" count as different databases.
        if (UserId != candidate.UserId || BranchId != candidate.BranchId
            || !string.Equals(Company, candidate.Company, StringComparison.Ordinal)
            || !string.Equals(Server, candidate.Server, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Database, candidate.Database, StringComparison.Ordinal)
            || !string.Equals(SqlIdentity, candidate.SqlIdentity, StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException(
                "Only the same account, branch, company, terminal and central database can recover this workspace.");
        }
    }
}
