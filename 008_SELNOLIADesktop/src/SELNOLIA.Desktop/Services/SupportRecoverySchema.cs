/*
 * Sets up, inside the caller's transaction, storage for support recovery requests and for their
 * one-time consumption. Each table and index is created only if it is missing, so Apply can run
 * repeatedly. It then creates or replaces triggers that make every UPDATE or DELETE on both tables
 * throw.
 */
using Microsoft.Data.SqlClient;

namespace SELNOLIA.Desktop.Services;

internal static class SupportRecoverySchema
{
    internal static void Apply(SqlConnection connection,SqlTransaction transaction)
    {
        // A consumption row's primary key is also a foreign key to its request, so a request can
        // be consumed at most once. The grant expiry must come after its issue time, and the
        // credential digest must be exactly 32 bytes.
        const string sql = """
IF OBJECT_ID('dbo.SupportRecoveryRequests','U') IS NULL
CREATE TABLE dbo.SupportRecoveryRequests(
    RequestHash char(64) NOT NULL PRIMARY KEY,
    UsuarioId int NOT NULL REFERENCES dbo.Usuarios(UsuarioId),
    CredentialDigest varbinary(32) NOT NULL CHECK(DATALENGTH(CredentialDigest)=32),
    CreatedUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME());
IF OBJECT_ID('dbo.SupportRecoveryConsumptions','U') IS NULL
CREATE TABLE dbo.SupportRecoveryConsumptions(
    RequestHash char(64) NOT NULL PRIMARY KEY REFERENCES dbo.SupportRecoveryRequests(RequestHash),
    UsuarioId int NOT NULL REFERENCES dbo.Usuarios(UsuarioId),
    GrantIssuedUnix bigint NOT NULL,
    GrantExpiresUnix bigint NOT NULL,
    AuditEventId uniqueidentifier NOT NULL UNIQUE,
    ConsumedUtc datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
    CONSTRAINT CK_SupportRecoveryGrant_Term CHECK(GrantExpiresUnix>GrantIssuedUnix));
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.SupportRecoveryRequests') AND name='IX_SupportRecoveryRequests_UserDate')
    CREATE INDEX IX_SupportRecoveryRequests_UserDate ON dbo.SupportRecoveryRequests(UsuarioId,CreatedUtc);
""";
        // The tables must exist before the triggers that reference them, hence this batch runs
        // first.
        using (var command=new SqlCommand(sql,connection,transaction)) command.ExecuteNonQuery();
        foreach(string table in new[]{"SupportRecoveryRequests","SupportRecoveryConsumptions"})
        {
            // CREATE OR ALTER TRIGGER has to be the only statement in its batch, so each table
            // gets its own command. Any later UPDATE or DELETE then fails with error 51190.
            using var triggerCommand=new SqlCommand($"""
CREATE OR ALTER TRIGGER dbo.TR_{table}_Immutable ON dbo.{table}
AFTER UPDATE, DELETE AS
BEGIN SET NOCOUNT ON; THROW 51190, 'El historial de recuperacion por soporte es inmutable.', 1; END;
""",connection,transaction);
            triggerCommand.ExecuteNonQuery();
        }
    }
}
