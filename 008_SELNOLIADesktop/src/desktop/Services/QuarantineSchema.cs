/*
 * Prepares the database for quarantine decisions on returned goods. It creates the decision table,
 * its line index and two permission rows if they are missing, then installs a trigger that blocks
 * changes to that history and a view of each quarantined line's remaining quantity. Every
 * statement runs on the caller's connection and transaction, so they commit or roll back together,
 * and the table must exist before the trigger and view refer to it.
 */
using Microsoft.Data.SqlClient;
namespace SELNOLIA.Desktop.Services;

internal static class QuarantineSchema
{
    /// <summary>
    /// The caller must pass a connection that is already open, together with its active
    /// transaction.
    /// </summary>
    internal static void Apply(SqlConnection c,SqlTransaction t)
    {
        // Binds each command to the caller's connection and transaction.
        void ex(string sql){using var k=new SqlCommand(sql,c,t);k.ExecuteNonQuery();}
        // The IF guards make a rerun harmless; a Supplier decision also needs SupplierId and
        // non-blank Evidence.
        ex(@"IF OBJECT_ID('dbo.QuarantineDecisions','U') IS NULL
CREATE TABLE dbo.QuarantineDecisions(
    OperationId UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    RequestId UNIQUEIDENTIFIER NOT NULL,
    SaleDetailId BIGINT NOT NULL,
    Quantity DECIMAL(18,2) NOT NULL CHECK(Quantity>0),
    Action VARCHAR(12) NOT NULL CHECK(Action IN ('Hold','Release','Supplier','WriteOff')),
    Physical VARCHAR(10) NOT NULL CHECK(Physical IN ('Intact','Damaged','Doubtful')),
    Seal VARCHAR(10) NOT NULL CHECK(Seal IN ('Closed','Open','NA')),
    Complete VARCHAR(10) NOT NULL CHECK(Complete IN ('Yes','No','NA')),
    TraceVerified BIT NOT NULL,
    Resalable BIT NOT NULL,
    Reason NVARCHAR(1000) NOT NULL CHECK(LEN(LTRIM(RTRIM(Reason)))>0),
    LotId INT NULL REFERENCES dbo.Lotes(LoteId),
    SupplierId INT NULL REFERENCES dbo.Proveedores(ProveedorId),
    Evidence NVARCHAR(200) NOT NULL,
    ActorId INT NOT NULL REFERENCES dbo.Usuarios(UsuarioId),
    CreatedUtc DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    FOREIGN KEY(RequestId,SaleDetailId) REFERENCES dbo.ReturnQuarantine(RequestId,SaleDetailId),
    CHECK(Action<>'Supplier' OR (SupplierId IS NOT NULL AND LEN(LTRIM(RTRIM(Evidence)))>0)));
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.QuarantineDecisions') AND name='IX_QuarantineDecisions_Line')
    CREATE INDEX IX_QuarantineDecisions_Line ON dbo.QuarantineDecisions(RequestId,SaleDetailId);
IF NOT EXISTS(SELECT 1 FROM Permisos WHERE Modulo='Inventario' AND Accion='ResolverCuarentena')
    INSERT Permisos(Modulo,Accion,Descripcion,Activo) VALUES('Inventario','ResolverCuarentena','Resolver mercancia retenida con inspeccion e historial',1);
IF NOT EXISTS(SELECT 1 FROM Permisos WHERE Modulo='Inventario' AND Accion='Ver')
    INSERT Permisos(Modulo,Accion,Descripcion,Activo) VALUES('Inventario','Ver','Consultar inventario y cuarentena',1);");
        // SQL Server requires CREATE TRIGGER and CREATE VIEW to start their own batch, which is
        // why each gets a separate call.
        ex(@"CREATE OR ALTER TRIGGER dbo.TR_QuarantineDecisions_Immutable ON dbo.QuarantineDecisions
INSTEAD OF UPDATE, DELETE AS
BEGIN
    SET NOCOUNT ON;
    THROW 51020,'Quarantine history is immutable.',1;
END");
        // Hold decisions don't reduce availability: 10 held, Release 3 and Hold 4 leaves 7;
        // requests with any compensation drop out.
        ex(@"CREATE OR ALTER VIEW dbo.ReturnQuarantineAvailable AS
SELECT q.RequestId,q.SaleDetailId,
    q.Quantity-ISNULL((SELECT SUM(d.Quantity) FROM dbo.QuarantineDecisions d
        WHERE d.RequestId=q.RequestId AND d.SaleDetailId=q.SaleDetailId AND d.Action<>'Hold'),0) Quantity
FROM dbo.ReturnQuarantine q
WHERE NOT EXISTS(SELECT 1 FROM dbo.ReturnCompensations c WHERE c.RequestId=q.RequestId)");
    }
}
