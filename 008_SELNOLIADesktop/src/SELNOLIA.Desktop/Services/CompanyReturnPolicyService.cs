/*
 * Reads and writes a company's return policy as a series of versions: each save appends a new row,
 * and the row with the highest Version for a company is the current policy. GetCurrent and Save
 * both run RequireAdministrator and RequireCompany before touching policy rows. Save runs those
 * checks, the version check, the rule target lookups, the insert and the audit record in one
 * transaction. The caller must send back the Version it last read, and Save returns a copy with
 * the new id and version to use for the next save.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Transactionally versioned, server-validated return policies. All writes require administrator rights
/// and optimistic locking prevents a stale screen from overwriting another user's change.
/// </summary>
public sealed class CompanyReturnPolicyService
{
    /// <summary>
    /// Factory from DatabaseService.BindConnection; the property below calls it each time a
    /// connection is opened instead of keeping one string from the constructor.
    /// </summary>
    private readonly Func<string> _connection;
    private string _connectionString => _connection();

    public CompanyReturnPolicyService(string? connectionString = null)
    {
        _connection = DatabaseService.BindConnection(connectionString);
    }

    public CompanyReturnPolicy? GetCurrent(int companyId)
    {
        using var connection = new SqlConnection(_connectionString);
        connection.Open();
        SecurityAuthorization.RequireAdministrator(connection, null);
        RequireCompany(connection, null, companyId);
        using var command = new SqlCommand("""
SELECT TOP 1 PolicyId,CompanyId,Version,AcceptReturns,Days,AllowPartial,RequireAuthorization,
    AllowedItems,ExcludedItems,ReceiptText,CreatedUtc,RulesJson
FROM CompanyReturnPolicies WHERE CompanyId=@Company ORDER BY Version DESC;
""", connection);
        command.Parameters.AddWithValue("@Company", companyId);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        // Ordinals follow the SELECT column order. CreatedUtc is marked Utc because the reader
        // returns an Unspecified DateTime. A RulesJson of "null" deserializes to null and becomes
        // an empty list.
        return new CompanyReturnPolicy
        {
            PolicyId = reader.GetInt64(0), CompanyId = reader.GetInt32(1), Version = reader.GetInt32(2),
            AcceptReturns = reader.GetBoolean(3), Days = reader.GetInt32(4), AllowPartial = reader.GetBoolean(5),
            RequireAuthorization = reader.GetBoolean(6), AllowedItems = reader.GetString(7), ExcludedItems = reader.GetString(8),
            ReceiptText = reader.GetString(9), CreatedUtc = DateTime.SpecifyKind(reader.GetDateTime(10), DateTimeKind.Utc),
            Rules = JsonSerializer.Deserialize<List<ReturnRule>>(reader.GetString(11)) ?? []
        };
    }

    public CompanyReturnPolicy Save(CompanyReturnPolicy policy)
    {
        policy.Validate();
        // Rule limits beyond Validate: a rule for Producto #7 and a second rule for Producto #7
        // are rejected as duplicates, while Categoria #7 plus Producto #7 is allowed.
        if (policy.Rules.Count > 500 || policy.Rules.Any(r => r.Scope is not ("Categoria" or "Producto") || r.TargetId <= 0 || r.Days < 0
            || r.Days > 3650 || r.Conditions.Length > 500)
            || policy.Rules.GroupBy(r => (r.Scope, r.TargetId)).Any(g => g.Count() > 1))
        {
            throw new ArgumentException("Revise las reglas: categoria/producto, ID unico, plazo 0-3650 y condiciones hasta 500 caracteres.");
        }

        using var connection = new SqlConnection(_connectionString);
        connection.Open();
        using var transaction = connection.BeginTransaction();
        SecurityAuthorization.RequireAdministrator(connection, transaction);
        RequireCompany(connection, transaction, policy.CompanyId);
        // UPDLOCK,HOLDLOCK keep this company's version range locked until commit, so two
        // concurrent saves wait on each other here. ISNULL turns "no policy yet" into 0, so a
        // first save must carry Version 0.
        using var currentCommand = new SqlCommand("SELECT ISNULL(MAX(Version),0) FROM CompanyReturnPolicies WITH (UPDLOCK,HOLDLOCK) WHERE CompanyId=@Company", connection, transaction);
        currentCommand.Parameters.AddWithValue("@Company", policy.CompanyId);
        var current = Convert.ToInt32(currentCommand.ExecuteScalar());
        // If the screen loaded version 3 and the maximum is still 3, the row is written as version
        // 4. If version 4 was saved in the meantime, this throws before Commit, and disposing the
        // transaction rolls it back.
        if (current != policy.Version)
        {
            throw new InvalidOperationException("La politica fue modificada por otro usuario. Refresque antes de guardar; no se sobrescribieron sus cambios.");
        }

        using var command = new SqlCommand("""
INSERT CompanyReturnPolicies(CompanyId,Version,AcceptReturns,Days,AllowPartial,RequireAuthorization,
    AllowedItems,ExcludedItems,ReceiptText,CreatedUtc,CreatedBy,RulesJson)
OUTPUT INSERTED.PolicyId,INSERTED.CreatedUtc
VALUES(@Company,@Version,@Accept,@Days,@Partial,@Authorization,@Allowed,@Excluded,@Receipt,SYSUTCDATETIME(),@Actor,@Rules);
""", connection, transaction);
        command.Parameters.AddWithValue("@Company", policy.CompanyId);
        command.Parameters.AddWithValue("@Version", current + 1);
        command.Parameters.AddWithValue("@Accept", policy.AcceptReturns);
        command.Parameters.AddWithValue("@Days", policy.Days);
        command.Parameters.AddWithValue("@Partial", policy.AllowPartial);
        command.Parameters.AddWithValue("@Authorization", policy.RequireAuthorization);
        command.Parameters.AddWithValue("@Allowed", policy.AllowedItems.Trim());
        command.Parameters.AddWithValue("@Excluded", policy.ExcludedItems.Trim());
        command.Parameters.AddWithValue("@Receipt", policy.ReceiptText.Trim());
        command.Parameters.AddWithValue("@Actor", SessionService.UsuarioId);
        command.Parameters.AddWithValue("@Rules", JsonSerializer.Serialize(policy.Rules));
        // Verify every linked category/product exists before committing the receipt-visible version.
        foreach (var rule in policy.Rules)
        {
            // A Scope other than "Producto" reaches Categorias, which after the earlier check can
            // only be "Categoria". The target must match exactly one row. The insert command is
            // already built but runs only after every target is found.
            using var targetCommand = new SqlCommand(rule.Scope == "Producto"
                ? "SELECT COUNT(*) FROM Productos WHERE ProductoId=@Id" : "SELECT COUNT(*) FROM Categorias WHERE CategoriaId=@Id",
                connection, transaction);
            targetCommand.Parameters.AddWithValue("@Id", rule.TargetId);
            if (Convert.ToInt32(targetCommand.ExecuteScalar()) != 1)
            {
                throw new ArgumentException($"No existe {rule.Scope} #{rule.TargetId}.");
            }
        }

        long policyId;
        DateTime createdUtc;
        using (var reader = command.ExecuteReader())
        {
            if (!reader.Read())
            {
                throw new InvalidOperationException("No se pudo guardar la politica.");
            }
            policyId = reader.GetInt64(0);
            createdUtc = DateTime.SpecifyKind(reader.GetDateTime(1), DateTimeKind.Utc);
        }
        // Persisted with the same transaction, so the audit event commits or rolls back together
        // with the policy row.
        AuditOutbox.Persist(connection, new PendingAuditEvent(
            Guid.NewGuid(), SessionService.UsuarioId, "Empresa", "PoliticaDevolucion",
            $"Politica comercial version {current + 1} para empresa {policy.CompanyId}.",
            policyId.ToString(), Environment.MachineName, DateTime.UtcNow), transaction);
        transaction.Commit();
        // The caller's object still holds the old Version, so saving that object again would fail
        // the version check.
        return policy with { PolicyId = policyId, Version = current + 1, CreatedUtc = createdUtc };
    }

    /// <summary>
    /// The count is 1 only when the company exists and the session user belongs to it or has
    /// EsCuentaMaestra=1; otherwise it is 0.
    /// </summary>
    private static void RequireCompany(SqlConnection connection, SqlTransaction? transaction, int companyId)
    {
        using var command = new SqlCommand("""
SELECT COUNT(*) FROM Empresas e WITH (HOLDLOCK)
INNER JOIN Usuarios u WITH (HOLDLOCK) ON u.UsuarioId=@Actor
WHERE e.EmpresaId=@Company AND (u.EmpresaId=e.EmpresaId OR u.EsCuentaMaestra=1);
""", connection, transaction);
        command.Parameters.AddWithValue("@Actor", SessionService.UsuarioId);
        command.Parameters.AddWithValue("@Company", companyId);
        if (Convert.ToInt32(command.ExecuteScalar()) != 1)
        {
            throw new UnauthorizedAccessException("La cuenta no tiene acceso a la configuracion de esta empresa.");
        }
    }
}
