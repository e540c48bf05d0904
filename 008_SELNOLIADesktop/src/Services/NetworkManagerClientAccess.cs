/*
 * Produces the SQL connection string a linked terminal uses. It verifies the terminal with the
 * server and refreshes the cached license status first. It then requests a terminal credential and
 * turns it into a strict SqlClient connection string. BuildConnection rejects any credential that
 * does not match the terminal identity it names.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Selnolia.AutoNet.Agent;

namespace SELNOLIA.Desktop.Services;

internal static class NetworkManagerClientAccess
{
    internal static async Task<string?> GetConnectionAsync(
        AgentProfile profile,
        CancellationToken cancellationToken,
        string? profilePath = null)
    {
        using var agent = new AgentRuntime(profile.ServerOrigin);
        // The verified profile replaces the input, since verification may have switched its
        // DeviceToken to the recovery secret. Later calls use that profile.
        profile = await NetworkManagerTerminalAccess.VerifyAsync(
            profile,
            cancellationToken,
            profilePath);
        // Refreshing before asking for credentials means the license shown to the user comes from
        // this same session.
        await NetworkClientLicense.RefreshAsync(
            profile,
            cancellationToken);
        var credential = await agent.GetClientConnectionAsync(
            profile,
            cancellationToken);
        return BuildConnection(credential);
    }

    internal static string BuildConnection(Selnolia.AutoNet.Agent.TerminalSqlConnection credential)
    {
        // The login must be derived from both ids in the N format (32 hex digits, no hyphens), as
        // in SELNOLIA_Terminal_<server>_<terminal>. Empty ids are refused.
        if (
            credential.ServerId == Guid.Empty
            || credential.TerminalId == Guid.Empty
            || credential.Login != $"SELNOLIA_Terminal_{credential.ServerId:N}_{credential.TerminalId:N}"
        )
        {
            throw new UnauthorizedAccessException("La credencial no corresponde a la terminal vinculada.");
        }
        // The string forces encryption with certificate validation and does not keep the password
        // after opening. It also turns off connection retries.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = credential.DataSource,
            InitialCatalog = credential.Database,
            UserID = credential.Login,
            Password = credential.Password,
            IntegratedSecurity = false,
            TrustServerCertificate = false,
            PersistSecurityInfo = false,
            ConnectRetryCount = 0,
            ["Encrypt"] = "True",
        };
        return DirectSqlClientConnection.Validate(builder.ConnectionString);
    }
}
