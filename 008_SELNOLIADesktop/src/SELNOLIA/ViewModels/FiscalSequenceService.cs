/*
 * Manages fiscal receipt number sequences stored in the Comprobantes table: it lists them for sale
 * screens and summaries, creates or edits them, switches them on or off, and hands out the next
 * number to a sale. The save, state-change and assignment paths each open their own connection and
 * run in one transaction. They take the same exclusive application lock,
 * 'SELNOLIA.Fiscal.Preparation', so they run one at a time. Rows are read with UPDLOCK/HOLDLOCK
 * before being checked and written. LeerComprobante maps rows by column position, so every SELECT
 * that feeds it must list the same eight columns in the same order.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public class FiscalSequenceService
{
    /// <summary>
    /// Only supplies the connection string; every public method opens and disposes its own
    /// connection from it.
    /// </summary>
    private readonly DatabaseService _databaseService = new();

    /// <summary>
    /// Returns the choices for a sale form. The first entry always has a null ComprobanteId and
    /// stands for selling without a fiscal number, so the list is never empty even when no sequence
    /// qualifies.
    /// </summary>
    public List<FiscalComprobanteOptionModel> ObtenerComprobantesParaVenta()
    {
        var comprobantes = new List<FiscalComprobanteOptionModel>
        {
            new FiscalComprobanteOptionModel
            {
                ComprobanteId = null,
                TipoComprobante = "Sin comprobante fiscal",
                Activo = true
            }
        };

        // Column order in the SELECT must match the ordinals read by LeerComprobante. ISNULL gives
        // a missing start value of 1. The filter drops inactive rows, exhausted rows
        // (SecuenciaActual past SecuenciaFinal) and rows whose expiry date is before the server's
        // current date. An expiry equal to today still qualifies.
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        using var command = new SqlCommand(
            @"SELECT
    ComprobanteId,
    TipoComprobante,
    Serie,
    ISNULL(SecuenciaInicial, 1),
    SecuenciaActual,
    SecuenciaFinal,
    FechaVencimiento,
    Activo
FROM Comprobantes
WHERE Activo = 1
  AND SecuenciaActual <= SecuenciaFinal
  AND (FechaVencimiento IS NULL OR FechaVencimiento >= CAST(GETDATE() AS date))
ORDER BY TipoComprobante, Serie;",
            connection);

        using var reader = command.ExecuteReader();
        while (reader.Read())
            comprobantes.Add(LeerComprobante(reader));
        return comprobantes;
    }
    /// <summary>
    /// Unlike the sale list, this returns every row, including inactive, exhausted and expired
    /// ones. Active rows come first, then rows are ordered by type and series.
    /// </summary>
    public List<FiscalComprobanteOptionModel> ObtenerResumenSecuencias()
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        using var command = new SqlCommand(
            @"SELECT
    ComprobanteId,
    TipoComprobante,
    Serie,
    ISNULL(SecuenciaInicial, 1),
    SecuenciaActual,
    SecuenciaFinal,
    FechaVencimiento,
    Activo
FROM Comprobantes
ORDER BY Activo DESC, TipoComprobante, Serie;",
            connection);
        using var reader = command.ExecuteReader();
        var secuencias = new List<FiscalComprobanteOptionModel>();
        while (reader.Read()) secuencias.Add(LeerComprobante(reader));
        return secuencias;
    }

    /// <summary>
    /// Public entry for create (null ComprobanteId) or edit; all checks and the write happen in
    /// GuardarComprobanteEnConexion inside one transaction.
    /// </summary>
    public void GuardarComprobante(FiscalComprobanteOptionModel model)
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        GuardarComprobanteEnConexion(connection, model);
    }

    /// <summary>
    /// Works on a normalized copy, so the caller's object is not modified. Validation runs first,
    /// then the lock and authorization, the history checks, the duplicate check and the write. An
    /// exception at any step leaves the transaction uncommitted, and disposing it rolls everything
    /// back.
    /// </summary>
    private static void GuardarComprobanteEnConexion(SqlConnection connection, FiscalComprobanteOptionModel source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var model = new FiscalComprobanteOptionModel
        {
            ComprobanteId = source.ComprobanteId,
            TipoComprobante = source.TipoComprobante?.Trim() ?? "",
            Serie = source.Serie?.Trim().ToUpperInvariant() ?? "",
            SecuenciaInicial = source.SecuenciaInicial,
            SecuenciaActual = source.SecuenciaActual,
            SecuenciaFinal = source.SecuenciaFinal,
            // A date-only fiscal expiry means valid through that date.
            FechaVencimiento = source.FechaVencimiento?.Date,
            Activo = source.Activo
        };
        // A new sequence with no usable counter starts at its first number: Inicial 1 and Actual 0
        // become Actual 1.
        if (!model.ComprobanteId.HasValue && model.SecuenciaActual <= 0)
            model.SecuenciaActual = model.SecuenciaInicial;
        // Range rules: series is 1 to 20 ASCII letters or digits, Inicial is at least 1, and Final
        // is at least Inicial and at most ten digits. Actual lies between Inicial and Final. An
        // existing row may also hold Final + 1, the value left after its last number is used. For
        // example, with Final 100, an edit may keep Actual 101, but a new row may not.
        if (model.ComprobanteId is <= 0 || model.TipoComprobante.Length is < 1 or > 50
            || model.Serie.Length is < 1 or > 20
            || model.Serie.Any(c => !char.IsAsciiLetterOrDigit(c))
            || model.SecuenciaInicial <= 0 || model.SecuenciaFinal < model.SecuenciaInicial
            || model.SecuenciaFinal > 9999999999 || model.SecuenciaActual < model.SecuenciaInicial
            || model.SecuenciaActual > model.SecuenciaFinal + (model.ComprobanteId.HasValue ? 1 : 0))
            throw new ArgumentException("Revise tipo, serie alfanumerica y rango fiscal; no se cambiaron datos.");

        using var transaction = connection.BeginTransaction();
        // Must run before any row is read so the checks below see data no other fiscal operation
        // can change until commit.
        RequireSequenceAdministration(connection, transaction);
        if (model.ComprobanteId.HasValue)
        {
            // Locks the stored row and fails if the id no longer exists, so an edit cannot become
            // an insert.
            var current = LeerSecuenciaBloqueada(
                connection, transaction, model.ComprobanteId.Value);
            // Treats the sequence as used if any SecuenciasFiscales row points at it, or any sale
            // number or e-invoice NCF starts with its stored series. HOLDLOCK keeps those ranges
            // fixed until commit.
            using var usageCommand = new SqlCommand(
                @"SELECT CASE WHEN EXISTS(SELECT 1 FROM dbo.SecuenciasFiscales WITH(HOLDLOCK) WHERE ComprobanteId=@Id)
    OR EXISTS(SELECT 1 FROM dbo.Ventas WITH(HOLDLOCK)
        WHERE LEFT(UPPER(LTRIM(RTRIM(NumeroComprobante))),LEN(@Serie))=@Serie)
    OR EXISTS(SELECT 1 FROM dbo.FacturasElectronicas WITH(HOLDLOCK)
        WHERE LEFT(UPPER(LTRIM(RTRIM(NCF))),LEN(@Serie))=@Serie)
    THEN 1 ELSE 0 END;",
                connection, transaction);
            usageCommand.Parameters.AddWithValue(
                "@Id", model.ComprobanteId.Value);
            usageCommand.Parameters.AddWithValue(
                "@Serie", current.Serie.Trim().ToUpperInvariant());
            // A counter already past its start also counts as used, even when no history rows are
            // found.
            bool used = Convert.ToInt32(usageCommand.ExecuteScalar()) == 1
                || current.SecuenciaActual > current.SecuenciaInicial;
            // Once used, only Activo may differ from the stored row. Type, series, range, counter
            // and expiry must all match. The stored series is normalized the same way as the
            // incoming one before comparing.
            if (used
                && !(model.TipoComprobante == current.TipoComprobante
                    && model.Serie == current.Serie.Trim().ToUpperInvariant()
                    && model.SecuenciaInicial == current.SecuenciaInicial
                    && model.SecuenciaActual == current.SecuenciaActual
                    && model.SecuenciaFinal == current.SecuenciaFinal
                    && model.FechaVencimiento == current.FechaVencimiento?.Date))
                throw new InvalidOperationException(
                    "La secuencia tiene uso o historial. No se permite cambiar tipo, serie, rango, contador o vencimiento; refresque los datos. Solo puede cambiar su estado.");
        }
        // Only an active sequence must be usable; an inactive one can be saved even if it is
        // expired.
        if (model.Activo)
            RequireUsableSequence(connection, transaction, model);
        // Changing a series identity must not orphan an existing counter.
        using (var identityCommand = new SqlCommand(
            @"SELECT CASE WHEN NOT EXISTS(SELECT 1 FROM dbo.Comprobantes WHERE ComprobanteId=@Id
        AND UPPER(LTRIM(RTRIM(Serie)))=@Serie)
    AND (EXISTS(SELECT 1 FROM dbo.SecuenciasFiscales WITH(HOLDLOCK) WHERE LEFT(UPPER(LTRIM(RTRIM(NCF))),LEN(@Serie))=@Serie)
        OR EXISTS(SELECT 1 FROM dbo.Ventas WITH(HOLDLOCK) WHERE LEFT(UPPER(LTRIM(RTRIM(NumeroComprobante))),LEN(@Serie))=@Serie)
        OR EXISTS(SELECT 1 FROM dbo.FacturasElectronicas WITH(HOLDLOCK) WHERE LEFT(UPPER(LTRIM(RTRIM(NCF))),LEN(@Serie))=@Serie))
    THEN 1 ELSE 0 END;",
            connection,
            transaction))
        {
            identityCommand.Parameters.AddWithValue("@Id", (object?)model.ComprobanteId ?? DBNull.Value);
            identityCommand.Parameters.AddWithValue("@Serie", model.Serie);
            if (Convert.ToInt32(identityCommand.ExecuteScalar()) != 0)
                throw new InvalidOperationException("La serie propuesta tiene historial fiscal. Requiere revision, no un rango nuevo o renombrado.");
        }
        // Counts other rows with the same normalized series. @Id NULL means compare against all
        // rows. UPDLOCK/HOLDLOCK keeps a concurrent insert of that series blocked until this
        // transaction ends.
        using (var checkCommand = new SqlCommand(
            @"SELECT COUNT(*) FROM dbo.Comprobantes WITH(UPDLOCK,HOLDLOCK)
WHERE UPPER(LTRIM(RTRIM(Serie)))=@Serie AND (@Id IS NULL OR ComprobanteId<>@Id);",
            connection,
            transaction))
        {
            checkCommand.Parameters.AddWithValue("@Serie", model.Serie);
            checkCommand.Parameters.AddWithValue("@Id", (object?)model.ComprobanteId ?? DBNull.Value);
            if (Convert.ToInt32(checkCommand.ExecuteScalar()) != 0)
                throw new InvalidOperationException("La serie fiscal ya existe; no se creara otro rango con la misma identidad.");
        }

        // Both statements return the id through OUTPUT. An UPDATE that matches no row returns
        // nothing, ExecuteScalar yields null, Convert.ToInt32 turns it into 0, and the check below
        // throws.
        using var command = new SqlCommand(
            model.ComprobanteId.HasValue
                ? @"UPDATE dbo.Comprobantes SET TipoComprobante=@Tipo,Serie=@Serie,SecuenciaInicial=@Inicial,
    SecuenciaActual=@Actual,SecuenciaFinal=@Final,FechaVencimiento=@Vencimiento,Activo=@Activo
OUTPUT INSERTED.ComprobanteId WHERE ComprobanteId=@Id;"
                : @"INSERT dbo.Comprobantes(TipoComprobante,Serie,SecuenciaInicial,SecuenciaActual,SecuenciaFinal,FechaVencimiento,Activo)
OUTPUT INSERTED.ComprobanteId VALUES(@Tipo,@Serie,@Inicial,@Actual,@Final,@Vencimiento,@Activo);",
            connection,
            transaction);
        AgregarParametros(command, model);
        command.Parameters.AddWithValue("@Id", (object?)model.ComprobanteId ?? DBNull.Value);
        int id = Convert.ToInt32(command.ExecuteScalar());
        if (id <= 0) throw new InvalidOperationException("La secuencia no pudo guardarse.");
        // The change record is written with the same transaction, before Commit, and is labelled
        // as an edit or a creation by whether an id came in.
        SecurityAuthorization.RecordChange(
            connection,
            transaction,
            "FacturacionElectronica",
            model.ComprobanteId.HasValue ? "EditarSecuencia" : "CrearSecuencia",
            id.ToString(),
            $"Configuracion de secuencia fiscal #{id} guardada.");
        transaction.Commit();
    }

    /// <summary>
    /// Shared gate for saving and changing state: an administrator check, the 'Administrar'
    /// requirement for FacturacionElectronica, then the exclusive application lock. The lock is
    /// owned by the transaction, so commit or rollback releases it.
    /// </summary>
    private static void RequireSequenceAdministration(
        SqlConnection connection, SqlTransaction transaction)
    {
        SecurityAuthorization.RequireAdministrator(connection, transaction);
        ReturnWorkflowService.Require(
            connection,
            transaction,
            "FacturacionElectronica",
            new[] { "Administrar" });
        using var lockCommand = new SqlCommand(
            @"DECLARE @Result int;
EXEC @Result=sys.sp_getapplock @Resource='SELNOLIA.Fiscal.Preparation',
    @LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=5000;
SELECT @Result;",
            connection, transaction);
        // sp_getapplock returns 0 or 1 when granted and a negative value on timeout (5000 ms),
        // cancel or deadlock.
        if (Convert.ToInt32(lockCommand.ExecuteScalar()) < 0)
            throw new InvalidOperationException(
                "Otra operacion fiscal esta en curso. Intente nuevamente.");
    }

    /// <summary>
    /// Reads one sequence under UPDLOCK/HOLDLOCK so it cannot change before this transaction ends.
    /// The column order matches LeerComprobante.
    /// </summary>
    private static FiscalComprobanteOptionModel LeerSecuenciaBloqueada(
        SqlConnection connection, SqlTransaction transaction, int id)
    {
        using var command = new SqlCommand(
            @"SELECT ComprobanteId,TipoComprobante,Serie,SecuenciaInicial,SecuenciaActual,SecuenciaFinal,FechaVencimiento,Activo
FROM dbo.Comprobantes WITH(UPDLOCK,HOLDLOCK) WHERE ComprobanteId=@Id;",
            connection, transaction);
        command.Parameters.AddWithValue("@Id", id);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            throw new InvalidOperationException("No existe la secuencia fiscal seleccionada.");
        return LeerComprobante(reader);
    }

    /// <summary>
    /// Checks whether a sequence may be active: valid range, counter not past Final, a non-blank
    /// alphanumeric series, and not expired.
    /// </summary>
    private static void RequireUsableSequence(
        SqlConnection connection,
        SqlTransaction transaction,
        FiscalComprobanteOptionModel model)
    {
        // Today comes from the database server, so expiry is judged by the same clock the SQL
        // filters use.
        using var dateCommand = new SqlCommand("SELECT CAST(GETDATE() AS date);",
            connection,
            transaction);
        var today = Convert.ToDateTime(dateCommand.ExecuteScalar());
        // An expiry equal to today passes; one day earlier fails. A counter at Final + 1 counts as
        // exhausted and blocks activation.
        if (model.SecuenciaInicial <= 0
            || model.SecuenciaActual < model.SecuenciaInicial
            || model.SecuenciaActual > model.SecuenciaFinal
            || model.SecuenciaFinal > 9999999999
            || string.IsNullOrWhiteSpace(model.Serie)
            || model.Serie.Any(c => !char.IsAsciiLetterOrDigit(c))
            || (model.FechaVencimiento.HasValue && model.FechaVencimiento.Value.Date < today))
            throw new InvalidOperationException(
                "No puede activar una secuencia vencida, agotada o con rango invalido.");
    }

    /// <summary>
    /// Assigns the next number of the chosen sequence to a sale and returns it. The format is the
    /// series followed by the counter padded to ten digits.
    /// </summary>
    public string AsignarSiguienteNCFAventa(long ventaId, int comprobanteId)
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        return AsignarEnConexion(connection, ventaId, comprobanteId);
    }

    private static string AsignarEnConexion(
        SqlConnection connection, long ventaId, int comprobanteId)
    {
        if (ventaId <= 0 || comprobanteId <= 0)
            throw new ArgumentException("Seleccione una venta y una secuencia fiscal validas.");

        // Every step below runs in this transaction. Any exception, including THROW 51000 from the
        // SQL batches, reaches the catch, which rolls back and rethrows, so no partial assignment
        // is kept.
        using var transaction = connection.BeginTransaction();
        try
        {
            // Preparing a NCF changes the sale identity. It is a fiscal
            // administrative action.
            ReturnWorkflowService.Require(
                connection,
                transaction,
                "FacturacionElectronica",
                new[] { "Administrar" });
            // A session without a selected branch is refused before any lock is taken.
            if (SessionService.SucursalId <= 0)
                throw new UnauthorizedAccessException(
                    "Seleccione una sucursal autorizada.");
            using (var lockCommand = new SqlCommand(
                @"DECLARE @Result int;
EXEC @Result=sys.sp_getapplock @Resource='SELNOLIA.Fiscal.Preparation',
    @LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=5000;
SELECT @Result;",
                connection,
                transaction))
            {
                // A negative value is a lock timeout/deadlock.
                if (Convert.ToInt32(lockCommand.ExecuteScalar()) < 0)
                    throw new InvalidOperationException(
                        "Otra operacion fiscal esta en curso. Intente nuevamente.");
            }
            string estadoVenta;
            string comprobanteActualVenta;

            // Locks the sale and only finds it if it belongs to the session branch. That branch
            // must be active, and the acting user must belong to the branch's company or be a
            // master account. Any other case looks like a missing sale.
            using (var ventaCommand = new SqlCommand(
                @"SELECT
    v.Estado,
    ISNULL(v.NumeroComprobante, '')
FROM Ventas v WITH (UPDLOCK, HOLDLOCK)
JOIN Sucursales s WITH(HOLDLOCK) ON s.SucursalId=v.SucursalId AND s.Activo=1
JOIN Usuarios u WITH(HOLDLOCK) ON u.UsuarioId=@Actor
WHERE v.VentaId = @VentaId AND v.SucursalId=@Branch
  AND (u.EmpresaId=s.EmpresaId OR u.EsCuentaMaestra=1);",
                connection,
                transaction))
            {
                ventaCommand.Parameters.AddWithValue("@VentaId", ventaId);
                ventaCommand.Parameters.AddWithValue("@Actor", SessionService.UsuarioId);
                ventaCommand.Parameters.AddWithValue("@Branch", SessionService.SucursalId);

                using var ventaReader = ventaCommand.ExecuteReader();
                if (!ventaReader.Read())
                    throw new UnauthorizedAccessException("La venta no esta disponible en su empresa y sucursal.");

                estadoVenta = ventaReader.GetString(0);
                comprobanteActualVenta = ventaReader.GetString(1);
            }

            // The status is compared without regard to case.
            if (string.Equals(estadoVenta, "Anulada", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Las ventas anuladas no pueden recibir NCF/e-NCF.");

            // A sale that already has a number is refused here, and again by the conditional
            // UPDATE further down.
            if (!string.IsNullOrWhiteSpace(comprobanteActualVenta))
                throw new InvalidOperationException($"La venta ya tiene asignado el comprobante fiscal {comprobanteActualVenta}.");
            // A sale with an e-invoice row is refused even if its own number column is still
            // empty.
            using (var existing = new SqlCommand(
                "SELECT COUNT(1)\nFROM FacturasElectronicas WITH (UPDLOCK, HOLDLOCK)\nWHERE VentaId = @VentaId;",
                connection,
                transaction))
            {
                existing.Parameters.AddWithValue("@VentaId", ventaId);
                if (Convert.ToInt32(existing.ExecuteScalar()) > 0)
                    throw new InvalidOperationException(
                        "La venta ya tiene un documento fiscal preparado.");
            }

            string tipoComprobante;
            string serie;
            long secuenciaActual;
            long secuenciaFinal;
            DateTime? fechaVencimiento;
            long secuenciaInicial;
            DateTime hoyBase;

            // Read and validate BEFORE advancing a source document counter.
            using (var comprobanteCommand = new SqlCommand(
                @"SELECT TOP 1
    TipoComprobante,
    Serie,
    SecuenciaActual,
    SecuenciaFinal,
    FechaVencimiento,
    ISNULL(SecuenciaInicial,1),
    CAST(GETDATE() AS date)
FROM Comprobantes WITH (UPDLOCK, HOLDLOCK)
WHERE ComprobanteId = @ComprobanteId
  AND Activo = 1;",
                connection,
                transaction))
            {
                comprobanteCommand.Parameters.AddWithValue("@ComprobanteId", comprobanteId);

                using var comprobanteReader = comprobanteCommand.ExecuteReader();
                if (!comprobanteReader.Read())
                    throw new InvalidOperationException("La secuencia fiscal seleccionada no existe o está inactiva.");

                tipoComprobante = comprobanteReader.GetString(0);
                serie = comprobanteReader.GetString(1);
                secuenciaActual = comprobanteReader.GetInt64(2);
                secuenciaFinal = comprobanteReader.GetInt64(3);
                fechaVencimiento = comprobanteReader.IsDBNull(4) ? null : comprobanteReader.GetDateTime(4);
                secuenciaInicial = comprobanteReader.GetInt64(5);
                hoyBase = comprobanteReader.GetDateTime(6);
            }

            if (fechaVencimiento.HasValue && fechaVencimiento.Value.Date < hoyBase.Date)
                throw new InvalidOperationException($"La secuencia fiscal {tipoComprobante} / {serie} está vencida.");

            // The series is normalized before validation and before building the number. Here up
            // to 40 characters are accepted.
            serie = serie.Trim().ToUpperInvariant();
            if (secuenciaInicial <= 0 || secuenciaActual < secuenciaInicial
                || secuenciaActual > 9999999999 || serie.Length is < 1 or > 40
                || serie.Any(c => !char.IsAsciiLetterOrDigit(c)))
                throw new InvalidOperationException(
                    "La configuracion de secuencia fiscal requiere revision.");
            // Exhaustion gets its own message: Final 100 with Actual 101 means all numbers are
            // used.
            if (secuenciaActual > secuenciaFinal)
                throw new InvalidOperationException($"La secuencia fiscal {tipoComprobante} / {serie} está agotada.");

            // D10 pads the counter to ten digits: series "B01" with counter 42 gives
            // "B010000000042".
            string ncf = $"{serie}{secuenciaActual:D10}";

            // Refuses the number if a sale or e-invoice already has it, if it is marked used, or
            // if it is recorded under another sequence. More than one history row for it is also
            // refused. Each THROW raises a SqlException and leaves the method.
            using (var uniqueCommand = new SqlCommand(
                @"IF EXISTS (SELECT 1 FROM Ventas WITH (UPDLOCK, HOLDLOCK) WHERE NumeroComprobante = @NCF)
    THROW 51000, 'El NCF/e-NCF ya está asignado a otra venta.', 1;

IF EXISTS (SELECT 1 FROM FacturasElectronicas WITH (UPDLOCK, HOLDLOCK) WHERE NCF = @NCF)
    THROW 51000, 'El NCF/e-NCF ya está asignado a otro documento fiscal.', 1;

IF EXISTS (SELECT 1 FROM SecuenciasFiscales WITH (UPDLOCK, HOLDLOCK) WHERE NCF = @NCF AND Usado = 1)
    THROW 51000, 'El NCF/e-NCF ya aparece como usado en la tabla de secuencias fiscales.', 1;
IF EXISTS (SELECT 1 FROM SecuenciasFiscales WITH (UPDLOCK,HOLDLOCK) WHERE NCF=@NCF AND ComprobanteId<>@ComprobanteId)
    THROW 51000, 'El NCF/e-NCF pertenece a otra secuencia fiscal.', 1;
IF (SELECT COUNT(*) FROM SecuenciasFiscales WITH(UPDLOCK,HOLDLOCK) WHERE NCF=@NCF)>1
    THROW 51000, 'El historial de ese NCF/e-NCF es ambiguo; requiere revision.', 1;",
                connection,
                transaction))
            {
                uniqueCommand.Parameters.AddWithValue("@NCF", ncf);
                uniqueCommand.Parameters.AddWithValue("@ComprobanteId", comprobanteId);
                uniqueCommand.ExecuteNonQuery();
            }

            // Reserves the number in SecuenciasFiscales, either by marking an unused existing row
            // or by inserting a used one. It then writes the number to the sale only if the sale's
            // number is still empty, and advances the counter by one. Every step must affect
            // exactly one row, or the batch throws.
            using (var updateCommand = new SqlCommand(
                @"IF EXISTS (SELECT 1 FROM SecuenciasFiscales WHERE NCF = @NCF)
BEGIN
    UPDATE SecuenciasFiscales
    SET Usado = 1, FechaUso = SYSDATETIME()
    WHERE NCF = @NCF AND ComprobanteId=@ComprobanteId AND Usado=0;
    IF @@ROWCOUNT<>1 THROW 51000, 'No se pudo reservar exactamente una secuencia.', 1;
END
ELSE
BEGIN
    INSERT INTO SecuenciasFiscales (ComprobanteId, NCF, Usado, FechaUso)
    VALUES (@ComprobanteId, @NCF, 1, SYSDATETIME());
END;

UPDATE Ventas
SET NumeroComprobante = @NCF
WHERE VentaId = @VentaId
  AND ISNULL(NumeroComprobante, '') = '';

IF @@ROWCOUNT <> 1
    THROW 51000, 'No se pudo asignar el comprobante a la venta. Es posible que ya tenga NCF/e-NCF.', 1;

UPDATE Comprobantes
SET SecuenciaActual = SecuenciaActual + 1
WHERE ComprobanteId = @ComprobanteId AND SecuenciaActual=@Esperada AND Activo=1
    AND SecuenciaActual<=SecuenciaFinal
    AND (FechaVencimiento IS NULL OR FechaVencimiento>=CAST(GETDATE() AS date));
IF @@ROWCOUNT<>1 THROW 51000, 'La secuencia fiscal cambio o ya no esta disponible.', 1;",
                connection,
                transaction))
            {
                updateCommand.Parameters.AddWithValue("@ComprobanteId", comprobanteId);
                updateCommand.Parameters.AddWithValue("@VentaId", ventaId);
                updateCommand.Parameters.AddWithValue("@NCF", ncf);
                // @Esperada is the counter value read earlier. The counter only advances if it has
                // not changed since that read and the sequence is still active, not exhausted and
                // not expired.
                updateCommand.Parameters.AddWithValue("@Esperada", secuenciaActual);
                updateCommand.ExecuteNonQuery();
            }

            SecurityAuthorization.RecordChange(
                connection,
                transaction,
                "FacturacionElectronica",
                "AsignarNCF",
                ventaId.ToString(),
                $"Comprobante fiscal de secuencia #{comprobanteId} asignado a venta #{ventaId}.");

            // The returned number is only handed back after commit. On any failure the caller sees
            // the exception instead.
            transaction.Commit();
            return ncf;
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }
    /// <summary>
    /// Public entry for activating or deactivating a sequence; the work runs in
    /// CambiarEstadoEnConexion.
    /// </summary>
    public void CambiarEstado(int comprobanteId, bool activo)
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        CambiarEstadoEnConexion(connection, comprobanteId, activo);
    }

    /// <summary>
    /// Takes the same lock and authorization as saving and reads the row locked. Activating
    /// requires a usable sequence; deactivating is always allowed.
    /// </summary>
    private static void CambiarEstadoEnConexion(SqlConnection connection, int id, bool activo)
    {
        if (id <= 0) throw new ArgumentException("Seleccione una secuencia fiscal.");
        using var transaction = connection.BeginTransaction();
        RequireSequenceAdministration(connection, transaction);
        var current = LeerSecuenciaBloqueada(connection, transaction, id);
        // The usability check runs before the no-change test, so asking to activate an already
        // active but expired sequence still throws.
        if (activo) RequireUsableSequence(connection, transaction, current);
        // When the state already matches, it commits without writing or recording a change.
        if (current.Activo == activo)
        {
            transaction.Commit();
            return;
        }

        using var command = new SqlCommand(
            "UPDATE dbo.Comprobantes SET Activo=@Activo WHERE ComprobanteId=@Id;",
            connection,
            transaction);
        command.Parameters.AddWithValue("@Activo", activo);
        command.Parameters.AddWithValue("@Id", id);
        if (command.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("No se pudo cambiar el estado de la secuencia.");
        SecurityAuthorization.RecordChange(
            connection, transaction, "FacturacionElectronica",
            activo ? "ActivarSecuencia" : "DesactivarSecuencia", id.ToString(),
            $"Estado de secuencia fiscal #{id} cambiado.");
        transaction.Commit();
    }

    /// <summary>
    /// Maps a row by position: 0 id, 1 type, 2 series, 3 start, 4 current, 5 final, 6 nullable
    /// expiry, 7 active. Any query that feeds it must keep this order and types.
    /// </summary>
    private static FiscalComprobanteOptionModel LeerComprobante(SqlDataReader reader)
    {
        var comprobante = new FiscalComprobanteOptionModel
        {
            ComprobanteId = reader.GetInt32(0),
            TipoComprobante = reader.GetString(1),
            Serie = reader.GetString(2),
            SecuenciaInicial = reader.GetInt64(3),
            SecuenciaActual = reader.GetInt64(4),
            SecuenciaFinal = reader.GetInt64(5),
            FechaVencimiento = reader.IsDBNull(6) ? null : reader.GetDateTime(6),
            Activo = reader.GetBoolean(7)
        };
        return comprobante;
    }

    private static void AgregarParametros(
        SqlCommand command,
        FiscalComprobanteOptionModel model)
    {
        command.Parameters.AddWithValue("@Tipo", model.TipoComprobante.Trim());
        command.Parameters.AddWithValue("@Serie", model.Serie.Trim().ToUpperInvariant());
        command.Parameters.AddWithValue("@Inicial", model.SecuenciaInicial);
        command.Parameters.AddWithValue("@Actual", model.SecuenciaActual);
        command.Parameters.AddWithValue("@Final", model.SecuenciaFinal);
        command.Parameters.AddWithValue(
            "@Vencimiento", model.FechaVencimiento.HasValue ? model.FechaVencimiento.Value.Date : DBNull.Value);
        command.Parameters.AddWithValue("@Activo", model.Activo);
    }
}
