/*
 * Switches the desktop app to a Server-mode database connection. It confirms the feature and the
 * installed mode, reads the installed target, and gives DatabaseService a connection string built
 * from that target.
 */
using Microsoft.Data.SqlClient;
using System.Data.Common;
using SELNOLIA.Core;
using SELNOLIA.LocalClient;

namespace SELNOLIA.Desktop.Services;

internal static class ServerDesktopStartupService
{
    internal static async Task PrepareAsync(CancellationToken cancellation)
    {
        IntermediateServiceFeature.RequireEnabled();
        // Any installed mode other than Server stops startup before the target is read.
        if (InstallationModeService.ReadInstalled() != InstallationMode.Server) throw new InvalidOperationException("Server desktop startup requires Server mode.");
        var target = await ServerDesktopTargetClient.ReadInstalledAsync(cancellation);
        DatabaseService.UseVerifiedServerConnection(BuildConnection(target));
    }
    /// <summary>
    /// Builds a Windows-authenticated connection string that requires encryption, validates the
    /// server certificate and stops connecting after 10 seconds.
    /// </summary>
    internal static string BuildConnection(LocalDesktopTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Validation runs before the builder, so an invalid target throws here instead of
        // producing a connection string.
        target.Validate();
        // Pooling remains enabled; the verified endpoint is part of the DbConnection pool key.
        return new SqlConnectionStringBuilder
        {
            DataSource = target.SqlServer,
            InitialCatalog = target.Database,
            IntegratedSecurity = true,
            Encrypt = SqlConnectionEncryptOption.Mandatory,
            TrustServerCertificate = false,
            ConnectTimeout = 10,
            ApplicationName = "SELNOLIA.ServerDesktop"
        }.ConnectionString;
    }
}
