/*
 * Holds three separate policies for SQL Server connections. SqlPrivilegeAssessment runs one fixed
 * query of 41 probes on the current connection. It wraps the results in a SqlPrivilegeReport,
 * whose counts and NoListedRisksDetected summarize them. SqlStartupFailure searches an exception
 * chain for certificate-validation error codes. SqlTransportPolicy rewrites a connection string's
 * data source and encryption settings, routing same-computer Windows-authentication connections to
 * the lpc: transport.
 */
using Microsoft.Data.SqlClient;
using System.Text.RegularExpressions;

namespace SELNOLIA.Desktop.Services;

/// <summary>Read-only summary of privileges for the exact SQL account in use.</summary>
public sealed record SqlPrivilegeFinding(string Key, bool? Granted);

/// <summary>
/// Each finding's Granted is true, false, or null for unknown.
/// </summary>
public sealed record SqlPrivilegeReport(IReadOnlyList<SqlPrivilegeFinding> Findings)
{
    /// <summary>
    /// Only true counts as granted; null is counted separately by UnknownCount.
    /// </summary>
    public int GrantedCount => Findings.Count(x => x.Granted == true);
    public int UnknownCount => Findings.Count(x => x.Granted is null);

    /// <summary>
    /// No write, schema, server or license risk listed above is effective.
    /// This explicitly does not claim the SQL account is unrestricted: it may
    /// still be able to read data or belong to ordinary database roles.
    /// </summary>
    public bool NoListedRisksDetected =>
        Findings.Count == SqlPrivilegeAssessment.ProbeCount
        && Findings.Select(x => x.Key).Distinct(StringComparer.Ordinal).Count() == SqlPrivilegeAssessment.ProbeCount
        && GrantedCount == 0
        && UnknownCount == 0;
}

public static class SqlPrivilegeAssessment
{
    /// <summary>
    /// Equals the number of rows in the VALUES list of Inspect's query; Inspect and
    /// NoListedRisksDetected both require exactly this many distinct keys.
    /// </summary>
    internal const int ProbeCount = 41;

    /// <summary>
    /// Role and permission checks are evaluated for the connection's login in its current database,
    /// so the report depends on which database the connection is using.
    /// </summary>
    public static SqlPrivilegeReport Inspect(SqlConnection connection)
    {
        // The impersonate probe is null without VIEW DEFINITION and null if any other user's
        // IMPERSONATE check is undecidable. It is 1 if any such check is granted and 0 otherwise,
        // leaving out principals 3, 4 and the caller.
        using var command = new SqlCommand(
            """
SELECT RiskKey,EffectivePermission FROM (VALUES
  ('server.sysadmin',IS_SRVROLEMEMBER('sysadmin')),
  ('server.control',HAS_PERMS_BY_NAME(NULL,NULL,'CONTROL SERVER')),
  ('database.owner',IS_MEMBER('db_owner')),
  ('database.securityadmin',IS_MEMBER('db_securityadmin')),
  ('database.ddladmin',IS_MEMBER('db_ddladmin')),
  ('database.accessadmin',IS_MEMBER('db_accessadmin')),
  ('database.backupoperator',IS_MEMBER('db_backupoperator')),
  ('database.datareader',IS_MEMBER('db_datareader')),
  ('database.datawriter',IS_MEMBER('db_datawriter')),
  ('database.control',HAS_PERMS_BY_NAME(DB_NAME(),'DATABASE','CONTROL')),
  ('database.alter',HAS_PERMS_BY_NAME(DB_NAME(),'DATABASE','ALTER')),
  ('database.alter_users',HAS_PERMS_BY_NAME(DB_NAME(),'DATABASE','ALTER ANY USER')),
  ('database.alter_roles',HAS_PERMS_BY_NAME(DB_NAME(),'DATABASE','ALTER ANY ROLE')),
  ('database.alter_schemas',HAS_PERMS_BY_NAME(DB_NAME(),'DATABASE','ALTER ANY SCHEMA')),
  ('database.impersonate',CASE
    WHEN ISNULL(HAS_PERMS_BY_NAME(DB_NAME(),'DATABASE','VIEW DEFINITION'),-1)<>1 THEN NULL
    WHEN EXISTS(SELECT 1 FROM sys.database_principals WHERE principal_id NOT IN(3,4,USER_ID())
      AND type IN('S','U','G','E','X') AND HAS_PERMS_BY_NAME(name,'USER','IMPERSONATE') IS NULL) THEN NULL
    WHEN EXISTS(SELECT 1 FROM sys.database_principals WHERE principal_id NOT IN(3,4,USER_ID())
      AND type IN('S','U','G','E','X') AND HAS_PERMS_BY_NAME(name,'USER','IMPERSONATE')=1) THEN 1 ELSE 0 END),
  ('database.create_table',HAS_PERMS_BY_NAME(DB_NAME(),'DATABASE','CREATE TABLE')),
  ('database.create_procedure',HAS_PERMS_BY_NAME(DB_NAME(),'DATABASE','CREATE PROCEDURE')),
  ('database.create_function',HAS_PERMS_BY_NAME(DB_NAME(),'DATABASE','CREATE FUNCTION')),
  ('database.create_view',HAS_PERMS_BY_NAME(DB_NAME(),'DATABASE','CREATE VIEW')),
  ('database.insert',HAS_PERMS_BY_NAME(DB_NAME(),'DATABASE','INSERT')),
  ('database.update',HAS_PERMS_BY_NAME(DB_NAME(),'DATABASE','UPDATE')),
  ('database.delete',HAS_PERMS_BY_NAME(DB_NAME(),'DATABASE','DELETE')),
  ('schema.control',HAS_PERMS_BY_NAME('dbo','SCHEMA','CONTROL')),
  ('schema.alter',HAS_PERMS_BY_NAME('dbo','SCHEMA','ALTER')),
  ('credentials.read_hash',HAS_PERMS_BY_NAME('dbo.Usuarios','OBJECT','SELECT','PasswordHash','COLUMN')),
  ('credentials.write_hash',HAS_PERMS_BY_NAME('dbo.Usuarios','OBJECT','UPDATE','PasswordHash','COLUMN')),
  ('security.users_update',HAS_PERMS_BY_NAME('dbo.Usuarios','OBJECT','UPDATE')),
  ('security.roles_update',HAS_PERMS_BY_NAME('dbo.Roles','OBJECT','UPDATE')),
  ('security.role_grant',HAS_PERMS_BY_NAME('dbo.UsuarioRoles','OBJECT','INSERT')),
  ('security.permission_grant',HAS_PERMS_BY_NAME('dbo.RolPermisos','OBJECT','INSERT')),
  ('license.update',HAS_PERMS_BY_NAME('dbo.Licencias','OBJECT','UPDATE')),
  ('migrations.insert',HAS_PERMS_BY_NAME('dbo.__SELNOLIASchemaMigrations','OBJECT','INSERT')),
  ('migrations.delete',HAS_PERMS_BY_NAME('dbo.__SELNOLIASchemaMigrations','OBJECT','DELETE')),
  ('audit.update',HAS_PERMS_BY_NAME('dbo.AuditoriaEventos','OBJECT','UPDATE')),
  ('audit.delete',HAS_PERMS_BY_NAME('dbo.AuditoriaEventos','OBJECT','DELETE')),
  ('audit.alter',HAS_PERMS_BY_NAME('dbo.AuditoriaEventos','OBJECT','ALTER')),
  ('recovery.support_delete',HAS_PERMS_BY_NAME('dbo.SupportRecoveryConsumptions','OBJECT','DELETE')),
  ('direct.sales_insert',HAS_PERMS_BY_NAME('dbo.Ventas','OBJECT','INSERT')),
  ('direct.sales_update',HAS_PERMS_BY_NAME('dbo.Ventas','OBJECT','UPDATE')),
  ('direct.stock_update',HAS_PERMS_BY_NAME('dbo.Inventario','OBJECT','UPDATE')),
  ('direct.fiscal_counter',HAS_PERMS_BY_NAME('dbo.Comprobantes','OBJECT','UPDATE','SecuenciaActual','COLUMN'))
) probes(RiskKey,EffectivePermission);
""", connection) { CommandTimeout = 15 };
        using var reader = command.ExecuteReader();
        var findings = new List<SqlPrivilegeFinding>();
        while (reader.Read())
        {
            // A database NULL gives null; a value of 1 or 0 becomes true or false, and any other
            // integer also becomes null, so it is counted as unknown.
            int? granted = reader.IsDBNull(1) ? null : reader.GetInt32(1);
            findings.Add(new SqlPrivilegeFinding(
                reader.GetString(0),
                granted == 1 ? true : granted == 0 ? false : null));
        }
        // A short, long or duplicated result is refused rather than reported, because a missing
        // probe would otherwise look like an absent risk.
        if (findings.Count != ProbeCount || findings.Select(x => x.Key).Distinct(StringComparer.Ordinal).Count() != findings.Count)
            throw new InvalidOperationException("La comprobacion de privilegios SQL esta incompleta.");
        return new SqlPrivilegeReport(findings.AsReadOnly());
    }
}

/// <summary>
/// Recognizes certificate validation failures anywhere in the exception chain
/// reported by SqlClient or by Windows networking errors.
/// </summary>
public static class SqlStartupFailure
{
    /// <summary>
    /// Checks the error and then each InnerException in turn, and returns true at the first
    /// certificate code; other exception types give code 0 and never match.
    /// </summary>
    public static bool IsCertificateFailure(Exception error)
    {
        for (Exception? current = error; current is not null; current = current.InnerException)
        {
            // Native codes and SqlException numbers are signed ints; the unchecked cast keeps the
            // bits, so -2146893019 becomes 0x80090325 and matches the hex constants.
            uint code = current is System.ComponentModel.Win32Exception win32
                ? unchecked((uint)win32.NativeErrorCode)
                : current is SqlException sql ? unchecked((uint)sql.Number) : 0;
            // SEC_E_UNTRUSTED_ROOT, SEC_E_CERT_EXPIRED, SEC_E_WRONG_PRINCIPAL,
            // CERT_E_EXPIRED, CERT_E_UNTRUSTEDROOT, CERT_E_CN_NO_MATCH.
            if (code is 0x80090325 or 0x80090328 or 0x80090322 or 0x800B0101 or 0x800B0109 or 0x800B010F) return true;
        }
        return false;
    }
}

/// <summary>
/// Applies one transport policy. Same-computer connections with Windows
/// authentication are routed to the local inter-process transport; only that
/// transport and LocalDB skip certificate validation. Every other connection
/// requires encryption unless Strict encryption was already requested.
/// </summary>
public static class SqlTransportPolicy
{
    /// <summary>
    /// Parses the string, applies the policy and returns the rebuilt string.
    /// </summary>
    public static string Normalize(string connectionString)
    {
        var builder = new SqlConnectionStringBuilder(connectionString);
        Apply(builder);
        return builder.ConnectionString;
    }

    /// <summary>
    /// Mutates the builder in place; Normalize wraps it for strings.
    /// </summary>
    public static void Apply(SqlConnectionStringBuilder builder)
    {
        var dataSource = builder.DataSource;
        var local = dataSource.StartsWith("lpc:", StringComparison.OrdinalIgnoreCase);
        var parts = (local ? dataSource[4..] : dataSource).Split('\\');
        // Same-computer means a host of ., (local), localhost or this machine's name, optionally
        // after lpc:, plus at most one instance name of 1 to 128 letters, digits, _, $ or -. A
        // port, as in localhost,1433, keeps the host from matching.
        var sameComputer = parts.Length <= 2 && (parts[0] == "." || parts[0].Equals("(local)", StringComparison.OrdinalIgnoreCase)
            || parts[0].Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || parts[0].Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            && (parts.Length == 1 || Regex.IsMatch(parts[1], @"\A[A-Za-z0-9_$-]{1,128}\z"));
        // A deliberately explicit local-process request is never silently
        // translated to encrypted TCP.
        if (local && (!sameComputer || !builder.IntegratedSecurity))
            throw new ArgumentException("El transporte SQL local requiere este equipo y autenticacion Windows.");
        // Encrypt Strict opts out of rerouting, so a Strict same-computer connection keeps its
        // data source and certificate validation.
        var privateNamedPipe = sameComputer
            && builder.IntegratedSecurity
            && builder.Encrypt != SqlConnectionEncryptOption.Strict;
        // The host becomes the machine name and the instance is kept, so .\SQLEXPRESS turns into
        // lpc: plus the machine name plus \SQLEXPRESS.
        if (privateNamedPipe)
            builder.DataSource = "lpc:" + Environment.MachineName + (parts.Length == 2 ? "\\" + parts[1] : "");

        // Tested on the possibly rewritten data source, so a rerouted connection is never also
        // LocalDB; the length test requires an instance name after the 10-character (localdb)\
        // prefix.
        var localDb = builder.DataSource.StartsWith("(localdb)\\", StringComparison.OrdinalIgnoreCase)
            && builder.DataSource.Length > 10 && !builder.DataSource.Contains(',') && !builder.DataSource.Contains(';');
        // Certificate validation is skipped only in these two cases and never under Strict.
        builder.TrustServerCertificate = builder.Encrypt != SqlConnectionEncryptOption.Strict && (localDb || privateNamedPipe);
        // LocalDB keeps its Encrypt setting; every other non-Strict connection, including a
        // rerouted one, is forced to Mandatory.
        if (!localDb && builder.Encrypt != SqlConnectionEncryptOption.Strict)
            builder.Encrypt = SqlConnectionEncryptOption.Mandatory;
        // Cleared for every string this policy handles, so ConnectionString stops returning the
        // password once the connection is open.
        builder.PersistSecurityInfo = false;
    }
}
