/*
 * Prepares local fiscal documents in FacturasElectronicas for existing sales and tracks the later
 * file and physical-delivery steps for each one. Most public methods open their own SqlConnection,
 * check the columns they depend on through DatabaseOperationalSchema, and then run parameterized
 * SQL. Preparation links one sale to one comprobante number (NCF) and inserts a row in state
 * 'Pendiente' with mode 'PreparacionLocal'. The list and selector queries read those rows back,
 * joined to sales, clients and companies. Later steps write XML files to the user's Documents
 * folder, or update EstadoDGII for PDF, sign/seal and delivery events, logging each successful
 * physical step to DgiiEnviosHistorial and AuditoriaService.
 */
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Preparacion fiscal local.
/// Esta clase separa la facturacion electronica de la impresion normal.
/// No hace factura fiscal oficial ni depende de la API de DGII.
/// Sirve para dejar lista la informacion para: XML, PDF y control documental fisico.
/// </summary>
public class FacturaElectronicaService
{
    /// <summary>
    /// Supplies the connection string. Every method that opens a connection builds a new
    /// SqlConnection from it, so no connection is shared between calls.
    /// </summary>
    private readonly DatabaseService _databaseService = new();
    /// <summary>
    /// Builds and validates the XML preparation. Only GenerarXml and ValidarXmlPreparacion use it,
    /// and both pass it a connection that is already open.
    /// </summary>
    private readonly FiscalXmlPreparationService _fiscalXmlPreparationService = new();

    /// <summary>
    /// Passes every FacturasElectronicas column this class reads or writes to RequireColumns. When
    /// a query here starts using a new column, add that column to this list as well.
    /// </summary>
    public void AsegurarFacturacionElectronicaSchema(SqlConnection connection)
        => DatabaseOperationalSchema.RequireColumns(
            connection,
            "dbo.FacturasElectronicas",
            "FacturaElectronicaId", "VentaId", "NCF", "EstadoDGII", "RespuestaDGII",
            "RutaXML", "RutaPDF", "FechaEnvio", "FechaGeneracion", "RutaXMLFirmado",
            "FechaFirmaXML", "HashXMLFirmado", "AmbienteDGII", "TrackIdDGII",
            "CodigoRespuestaDGII", "FechaUltimaConsultaDGII", "IntentosEnvioDGII",
            "EndpointUltimoEnvioDGII", "EndpointUltimaConsultaDGII", "TipoECF",
            "ModoFiscal", "FechaGeneracionXML", "ValidacionFiscal");

    /// <summary>
    /// Public entry for the guarded preparation. It opens a fresh connection, runs the schema check
    /// before any transaction exists, and hands off to PrepararEnConexion, which owns the
    /// transaction. The ECF type code is derived there from the NCF stored on the sale.
    /// </summary>
    public bool CrearFacturaElectronica(long ventaId, string ncf, string tipoECF, string rncEmisor, string rncComprador)
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        AsegurarFacturacionElectronicaSchema(connection);
        return PrepararEnConexion(connection, ventaId, ncf);
    }

    // This single-transaction boundary never calls DGII or fabricates a fiscal seal.
    // It only links one valid local NCF to one active branch sale.
    private static bool PrepararEnConexion(SqlConnection connection, long ventaId, string ncf)
    {
        // Normalizes the caller's NCF exactly as the stored value is normalized further down, so '
        // ab12 ' and 'AB12' compare equal. A null value becomes empty and then fails the length
        // check.
        ncf = (ncf ?? "").Trim().ToUpperInvariant();
        // Accepts only 1 to 50 ASCII letters or digits. A hyphen, an inner space or an accented
        // letter is rejected before any transaction or lock is taken.
        if (ventaId <= 0 || ncf.Length is < 1 or > 50 || ncf.Any(c => !char.IsAsciiLetterOrDigit(c)))
            throw new ArgumentException("Seleccione una venta y su comprobante fiscal asignado.");
        // One transaction covers the permission call, the application lock, every read, and either
        // the insert or the early commit. Disposing an uncommitted SqlTransaction rolls it back,
        // which is how each throw below undoes the work already done.
        using var tx = connection.BeginTransaction();
        // The permission call is made inside the transaction and before the lock request, so its
        // outcome is settled before any wait on the fiscal lock.
        ReturnWorkflowService.Require(connection, tx, "FacturacionElectronica", "Administrar");
        // A session with no selected branch (SucursalId of zero or less) is refused. The sale
        // query below also restricts results to this branch.
        if (SessionService.SucursalId <= 0) throw new UnauthorizedAccessException("Seleccione una sucursal autorizada.");
        // This resource gate removes the TOCTOU window: no alternate process can claim or
        // consume a local NCF between the later reads and this single commit. The
        // timeout fails cleanly instead of waiting with a fiscal lock indefinitely.
        using (var lockCommand = new SqlCommand(
            "DECLARE @Result int;\n" +
            "EXEC @Result=sys.sp_getapplock @Resource='SELNOLIA.Fiscal.Preparation',\n" +
            "    @LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=5000;\n" +
            "SELECT @Result;", connection, tx))
            if (Convert.ToInt32(lockCommand.ExecuteScalar()) < 0)
                throw new InvalidOperationException("Otra preparacion fiscal esta en curso. Intente nuevamente.");
        // Holds the NCF as it is stored on the sale, normalized. From here on this value, not the
        // caller's, is what gets checked and inserted.
        string savedNcf;
        // Returns the sale's comprobante only under these conditions: the sale belongs to the
        // session branch, is not 'Anulada', and its branch is active, and the session user belongs
        // to that branch's company or has EsCuentaMaestra=1. UPDLOCK,HOLDLOCK keeps the sale row
        // locked until commit, so its NCF cannot change between this read and the insert.
        using (var saleCommand = new SqlCommand(
            "SELECT ISNULL(v.NumeroComprobante,'')\n" +
            "FROM dbo.Ventas v WITH(UPDLOCK,HOLDLOCK)\n" +
            "JOIN dbo.Sucursales s WITH(HOLDLOCK) ON s.SucursalId=v.SucursalId AND s.Activo=1\n" +
            "JOIN dbo.Usuarios u WITH(HOLDLOCK) ON u.UsuarioId=@Actor\n" +
            "WHERE v.VentaId=@Sale AND v.SucursalId=@Branch AND v.Estado<>'Anulada'\n" +
            "  AND (u.EmpresaId=s.EmpresaId OR u.EsCuentaMaestra=1);", connection, tx))
        {
            // @Actor is the logged-in user, so the company check applies to whoever runs the
            // preparation, not to whoever recorded the sale.
            saleCommand.Parameters.AddWithValue("@Actor", SessionService.UsuarioId);
            saleCommand.Parameters.AddWithValue("@Branch", SessionService.SucursalId);
            saleCommand.Parameters.AddWithValue("@Sale", ventaId);
            // ExecuteScalar returns null when no row matches. That single case covers a missing
            // sale, a sale from another branch or company, an annulled sale and an inactive
            // branch. A matching sale with a NULL NumeroComprobante instead returns '' through
            // ISNULL.
            var result = saleCommand.ExecuteScalar();
            if (result is null) throw new UnauthorizedAccessException("La venta no esta disponible en su empresa y sucursal.");
            savedNcf = (Convert.ToString(result) ?? "").Trim().ToUpperInvariant();
        }
        // The sale must already carry an NCF, and the caller must select that same value. For
        // example, stored ' ab12' and input 'AB12 ' both normalize to 'AB12' and pass, while input
        // 'AB13' fails.
        if (savedNcf.Length == 0 || savedNcf != ncf) throw new InvalidOperationException("Use Asignar NCF antes de preparar y seleccione el mismo comprobante registrado en la venta.");
        // Counts other sales whose trimmed, upper-cased NumeroComprobante equals this NCF. Any
        // count above zero stops preparation, because one NCF must map to one sale. HOLDLOCK keeps
        // what was scanned locked until commit, so no other sale can take the value in the
        // meantime.
        using (var owner = new SqlCommand("SELECT COUNT(*) FROM dbo.Ventas WITH(HOLDLOCK)\n" +
            "WHERE VentaId<>@Sale AND UPPER(LTRIM(RTRIM(NumeroComprobante)))=@NCF;", connection, tx))
        {
            owner.Parameters.AddWithValue("@Sale", ventaId);
            owner.Parameters.AddWithValue("@NCF", savedNcf);
            if (Convert.ToInt32(owner.ExecuteScalar()) != 0)
                throw new InvalidOperationException("El comprobante aparece en otra venta. Requiere revision fiscal; no se prepararon documentos.");
        }
        // Holding the one-sale/one-NCF range while reading makes concurrent preparation
        // atomic, rather than relying on an index error after a failed double insert.
        using (var query = new SqlCommand("SELECT VentaId,ISNULL(NCF,'') FROM dbo.FacturasElectronicas WITH(UPDLOCK,HOLDLOCK)\n" +
            "WHERE VentaId=@Sale OR UPPER(LTRIM(RTRIM(NCF)))=@NCF;", connection, tx))
        {
            query.Parameters.AddWithValue("@Sale", ventaId);
            query.Parameters.AddWithValue("@NCF", savedNcf);
            // rows counts every existing preparation that shares either the sale or the NCF. exact
            // is overwritten on each row, so it only reflects whether the last row read matches
            // both. With more than one row, the check below fails regardless of exact.
            int rows = 0; bool exact = false;
            using (var reader = query.ExecuteReader())
                while (reader.Read()) { rows++; exact = reader.GetInt64(0) == ventaId && reader.GetString(1).Trim().ToUpperInvariant() == savedNcf; }
            // Exactly one row matching both sale and NCF means this sale was already prepared with
            // this NCF. In that case the transaction commits without inserting and the call still
            // returns true, so repeat calls change nothing. A row for this sale with a different
            // NCF, or for this NCF on another sale, throws instead.
            if (rows > 0) { if (rows != 1 || !exact) throw new InvalidOperationException("Existe una preparacion fiscal incompatible o duplicada. Requiere revision."); tx.Commit(); return true; }
        }
        // Reaching this insert means no FacturasElectronicas row shares either the sale or the
        // NCF. The new row starts as 'Pendiente' in 'PreparacionLocal' mode with zero send
        // attempts. OUTPUT returns the new identity, which the change record then uses.
        using var command = new SqlCommand("INSERT dbo.FacturasElectronicas(VentaId,NCF,EstadoDGII,ModoFiscal,TipoECF,IntentosEnvioDGII,FechaGeneracion)\n" +
            "OUTPUT INSERTED.FacturaElectronicaId\n" +
            "VALUES(@Sale,@NCF,'Pendiente','PreparacionLocal',@Type,0,SYSDATETIME());", connection, tx);
        command.Parameters.AddWithValue("@Sale", ventaId);
        command.Parameters.AddWithValue("@NCF", savedNcf);
        // The type code comes from the NCF prefix. For example, 'E32…' gives '32', 'B01…' gives
        // '01', and any other prefix gives '00'.
        command.Parameters.AddWithValue("@Type", ObtenerTipoECFCodigo(savedNcf));
        var id = Convert.ToInt64(command.ExecuteScalar());
        // A non-positive id aborts before the change record is written, and disposing tx rolls the
        // insert back.
        if (id <= 0) throw new InvalidOperationException("No se pudo preparar el documento fiscal.");
        // The change record receives the same connection and transaction, and the commit that
        // follows covers the insert.
        SecurityAuthorization.RecordChange(connection, tx, "FacturacionElectronica", "Preparar", id.ToString(), $"Documento fiscal local preparado para venta #{ventaId}.");
        tx.Commit();
        return true;
    }

    /// <summary>
    /// Returns one page of prepared documents, newest first. Page values are normalized downstream,
    /// and an empty filtro returns every row of the page.
    /// </summary>
    public List<FacturaElectronicaModel> ObtenerFacturas(string filtro = "", int pagina = 1, int tamanoPagina = 500)
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        return ObtenerFacturasEnConexion(connection, filtro, pagina, tamanoPagina);
    }

    private List<FacturaElectronicaModel> ObtenerFacturasEnConexion(
        SqlConnection connection,
        string filtro,
        int pagina,
        int tamanoPagina)
    {
        var facturas = new List<FacturaElectronicaModel>();
        // Page numbers below 1 become 1, and the page size is forced into the range 50 to 1000. So
        // 500 stays 500, 10 becomes 50 and 5000 becomes 1000. For example, page 3 with size 500
        // gives an offset of 1000.
        pagina = Math.Max(1, pagina);
        tamanoPagina = Math.Clamp(tamanoPagina, 50, 1000);
        var offset = (pagina - 1) * tamanoPagina;

        // The select reads DGII tracking columns such as TrackIdDGII and CodigoRespuestaDGII. For
        // that reason both column checks run first, on this same connection.
        AsegurarFacturacionElectronicaSchema(connection);
        new DgiiTransmissionService().AsegurarColumnas(connection);

        // The LEFT JOINs keep documents whose sale, branch or company is missing. The issuer RNC
        // falls back from the sale's company to the lowest EmpresaId that has a non-blank RNC, and
        // then to ''. The buyer gets the client's RNC when it is not NULL, otherwise the Cedula.
        // The filter matches substrings of NCF, state, response text, sale id, or client name, RNC
        // or Cedula.
        var query = @"
            SELECT
                fe.FacturaElectronicaId,
                fe.VentaId,
                ISNULL(fe.NCF, '') AS NCF,
                ISNULL(fe.EstadoDGII, 'Pendiente') AS EstadoDGII,
                ISNULL(fe.RespuestaDGII, '') AS RespuestaDGII,
                ISNULL(fe.RutaXML, '') AS RutaXML,
                ISNULL(fe.RutaPDF, '') AS RutaPDF,
                fe.FechaEnvio,
                ISNULL(v.Fecha, fe.FechaGeneracion) AS FechaVenta,
                COALESCE(NULLIF(LTRIM(RTRIM(emp.RNC)), ''), NULLIF(LTRIM(RTRIM(empDefault.RNC)), ''), '') AS RNCEmisor,
                ISNULL(c.RNC, ISNULL(c.Cedula, '')) AS RNCComprador,
                ISNULL(fe.RutaXMLFirmado, '') AS RutaXMLFirmado,
                ISNULL(fe.TrackIdDGII, '') AS TrackIdDGII,
                ISNULL(fe.CodigoRespuestaDGII, '') AS CodigoRespuestaDGII,
                fe.FechaUltimaConsultaDGII,
                ISNULL(fe.IntentosEnvioDGII, 0) AS IntentosEnvioDGII,
                ISNULL(fe.FechaGeneracion, ISNULL(v.Fecha, SYSDATETIME())) AS FechaGeneracion
            FROM FacturasElectronicas fe
            LEFT JOIN Ventas v ON v.VentaId = fe.VentaId
            LEFT JOIN Sucursales s ON s.SucursalId = v.SucursalId
            LEFT JOIN Empresas emp ON emp.EmpresaId = s.EmpresaId
            OUTER APPLY
            (
                SELECT TOP 1 RNC
                FROM Empresas
                WHERE NULLIF(LTRIM(RTRIM(ISNULL(RNC, ''))), '') IS NOT NULL
                ORDER BY EmpresaId
            ) empDefault
            LEFT JOIN Clientes c ON c.ClienteId = v.ClienteId
            WHERE @Filtro = ''
               OR ISNULL(fe.NCF, '') LIKE @LikeFiltro
               OR ISNULL(fe.EstadoDGII, '') LIKE @LikeFiltro
               OR ISNULL(fe.RespuestaDGII, '') LIKE @LikeFiltro
               OR CONVERT(nvarchar(30), fe.VentaId) LIKE @LikeFiltro
               OR ISNULL(c.Nombre, '') LIKE @LikeFiltro
               OR ISNULL(c.RNC, '') LIKE @LikeFiltro
               OR ISNULL(c.Cedula, '') LIKE @LikeFiltro
            ORDER BY fe.FacturaElectronicaId DESC
            OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY;
        ";

        using var command = new SqlCommand(query, connection);
        command.CommandTimeout = 30;
        // @Filtro selects the show-all branch, while @LikeFiltro wraps the same trimmed text in
        // %…%, so with filtro 'ab' a row matches when any searched column contains 'ab'. filtro
        // must not be null, since Trim is called on it directly. Any '%' or '_' the user types
        // keeps its LIKE meaning.
        command.Parameters.AddWithValue("@Filtro", filtro.Trim());
        command.Parameters.AddWithValue("@LikeFiltro", "%" + filtro.Trim() + "%");
        command.Parameters.AddWithValue("@Offset", offset);
        command.Parameters.AddWithValue("@PageSize", tamanoPagina);

        using var reader = command.ExecuteReader();

        // Columns are read by position, so the select list above must keep this order. Index 9 and
        // 10 are the two RNCs, 11 is the signed XML path, and 16 is the generation date.
        while (reader.Read())
        {
            // The query already replaces NULLs with ISNULL for columns 2 to 6, so these ??
            // fallbacks only guard against Convert.ToString itself returning null.
            var ncf = Convert.ToString(reader[2]) ?? string.Empty;
            var estadoDGII = Convert.ToString(reader[3]) ?? "Pendiente";
            var mensajeDGII = Convert.ToString(reader[4]) ?? string.Empty;
            var rutaXml = Convert.ToString(reader[5]) ?? string.Empty;
            var rutaPdf = Convert.ToString(reader[6]) ?? string.Empty;

            // TipoECF here holds the readable label from ObtenerTipoECF, not the two-digit code
            // stored in the table. CodigoSeguridad is always left empty by this reader.
            facturas.Add(new FacturaElectronicaModel
            {
                FacturaElectronicaId = Convert.ToInt64(reader[0]),
                VentaId = Convert.ToInt64(reader[1]),
                ENCF = ncf,
                TipoECF = ObtenerTipoECF(ncf),
                RNCEmisor = Convert.ToString(reader[9]) ?? string.Empty,
                RNCComprador = Convert.ToString(reader[10]) ?? string.Empty,
                XMLGenerado = rutaXml,
                PDFGenerado = rutaPdf,
                XMLFirmado = Convert.ToString(reader[11]) ?? string.Empty,
                EstadoDGII = estadoDGII,
                MensajeDGII = mensajeDGII,
                CodigoSeguridad = "",
                TrackIdDGII = Convert.ToString(reader[12]) ?? string.Empty,
                CodigoRespuestaDGII = Convert.ToString(reader[13]) ?? string.Empty,
                FechaUltimaConsultaDGII = reader.IsDBNull(14) ? null : Convert.ToDateTime(reader[14]),
                IntentosEnvioDGII = reader.IsDBNull(15) ? 0 : Convert.ToInt32(reader[15]),
                FechaGeneracion = reader.IsDBNull(16) ? DateTime.Now : Convert.ToDateTime(reader[16]),
                FechaEnvio = reader.IsDBNull(7)
                    ? null
                    : Convert.ToDateTime(reader[7])
            });
        }

        return facturas;
    }

    // ------------------------------------------------------------------
    // Preparar facturación electrónica desde una venta existente.
    // No firma y no envía DGII: solo deja el documento preparado localmente.
    // ------------------------------------------------------------------

    public List<FacturaVentaSelectorModel> ObtenerVentasParaFacturacion(string filtro = "", string estado = "Todas")
    {
        // Opens a connection and delegates. estado accepts loose labels, which
        // NormalizarFiltroEstado maps to one of five filter keys.
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        return ObtenerVentasParaFacturacionEnConexion(connection, filtro, estado);
    }

    /// <summary>
    /// Returns at most 250 sales, newest first, that are not 'Anulada'; a blank Estado counts as
    /// 'Registrada'. Each sale is paired with its latest preparation, if one exists.
    /// </summary>
    private List<FacturaVentaSelectorModel> ObtenerVentasParaFacturacionEnConexion(
        SqlConnection connection,
        string filtro,
        string estado)
    {
        var ventas = new List<FacturaVentaSelectorModel>();

        AsegurarFacturacionElectronicaSchema(connection);

        AsegurarColumnasSelectorVentas(connection);

        // Normalized before binding, so the SQL only ever compares against 'Todas', 'Pendientes',
        // 'Preparadas', 'ConNCF' or 'SinNCF'.
        var estadoNormalizado = NormalizarFiltroEstado(estado);

        // NumeroComprobante shows the sale's NCF, or the document's NCF when the sale's is blank.
        // EstadoFiscal takes the first rule that matches: no document and no NCF gives 'Sin NCF';
        // no document gives 'Con NCF - falta preparar'; a FechaEnvio gives 'Entregado
        // físicamente'; a state containing 'Firmado' or 'sellado' gives 'Firmado/sellado físico';
        // a RutaXML gives 'Archivo fiscal generado'; otherwise the stored state, or 'Preparada -
        // pendiente imprimir'. The first OUTER APPLY takes only the highest FacturaElectronicaId,
        // so each sale appears once.
        var query = @"
            SELECT TOP 250
                v.VentaId,
                v.Fecha,
                ISNULL(NULLIF(LTRIM(RTRIM(c.Nombre)), ''), 'Consumidor final') AS Cliente,
                ISNULL(NULLIF(LTRIM(RTRIM(c.RNC)), ''), ISNULL(NULLIF(LTRIM(RTRIM(c.Cedula)), ''), '')) AS RncCliente,
                ISNULL(NULLIF(LTRIM(RTRIM(v.TipoVenta)), ''), 'Contado') AS TipoVenta,
                COALESCE(NULLIF(LTRIM(RTRIM(v.NumeroComprobante)), ''), NULLIF(LTRIM(RTRIM(fe.NCF)), ''), '') AS NumeroComprobante,
                ISNULL(v.Total, 0) AS Total,
                ISNULL(NULLIF(LTRIM(RTRIM(v.Estado)), ''), 'Registrada') AS Estado,
                fe.FacturaElectronicaId,
                CASE
                    WHEN fe.FacturaElectronicaId IS NULL
                         AND NULLIF(LTRIM(RTRIM(ISNULL(v.NumeroComprobante, ''))), '') IS NULL
                        THEN 'Sin NCF'
                    WHEN fe.FacturaElectronicaId IS NULL
                        THEN 'Con NCF - falta preparar'
                    WHEN fe.FechaEnvio IS NOT NULL
                        THEN 'Entregado físicamente'
                    WHEN ISNULL(fe.EstadoDGII, '') LIKE '%Firmado%'
                         OR ISNULL(fe.EstadoDGII, '') LIKE '%sellado%'
                        THEN 'Firmado/sellado físico'
                    WHEN NULLIF(LTRIM(RTRIM(ISNULL(fe.RutaXML, ''))), '') IS NOT NULL
                        THEN 'Archivo fiscal generado'
                    ELSE ISNULL(NULLIF(LTRIM(RTRIM(fe.EstadoDGII)), ''), 'Preparada - pendiente imprimir')
                END AS EstadoFiscal,
                ISNULL(det.Items, 0) AS Items
            FROM Ventas v
            LEFT JOIN Clientes c ON c.ClienteId = v.ClienteId
            OUTER APPLY
            (
                SELECT TOP 1
                    FacturaElectronicaId,
                    NCF,
                    EstadoDGII,
                    RutaXML,
                    RutaXMLFirmado,
                    FechaEnvio,
                    TrackIdDGII
                FROM FacturasElectronicas fe1
                WHERE fe1.VentaId = v.VentaId
                ORDER BY fe1.FacturaElectronicaId DESC
            ) fe
            OUTER APPLY
            (
                SELECT COUNT(1) AS Items
                FROM VentaDetalles vd
                WHERE vd.VentaId = v.VentaId
            ) det
            WHERE ISNULL(NULLIF(LTRIM(RTRIM(v.Estado)), ''), 'Registrada') <> 'Anulada'
              AND
              (
                    @EstadoFiltro = 'Todas'
                 OR (@EstadoFiltro = 'Pendientes' AND fe.FacturaElectronicaId IS NULL AND NULLIF(LTRIM(RTRIM(ISNULL(v.NumeroComprobante, ''))), '') IS NOT NULL)
                 OR (@EstadoFiltro = 'Preparadas' AND fe.FacturaElectronicaId IS NOT NULL)
                 OR (@EstadoFiltro = 'ConNCF' AND NULLIF(LTRIM(RTRIM(ISNULL(v.NumeroComprobante, ''))), '') IS NOT NULL)
                 OR (@EstadoFiltro = 'SinNCF' AND NULLIF(LTRIM(RTRIM(ISNULL(v.NumeroComprobante, ''))), '') IS NULL)
              )
              AND
              (
                    @Filtro = ''
                 OR CONVERT(nvarchar(30), v.VentaId) LIKE @LikeFiltro
                 OR ISNULL(c.Nombre, '') LIKE @LikeFiltro
                 OR ISNULL(c.RNC, '') LIKE @LikeFiltro
                 OR ISNULL(c.Cedula, '') LIKE @LikeFiltro
                 OR ISNULL(v.NumeroComprobante, '') LIKE @LikeFiltro
                 OR ISNULL(fe.EstadoDGII, '') LIKE @LikeFiltro
                 OR ISNULL(v.TipoVenta, '') LIKE @LikeFiltro
                 OR ISNULL(v.Estado, '') LIKE @LikeFiltro
              )
            ORDER BY v.VentaId DESC;
        ";

        using var command = new SqlCommand(query, connection);
        // 'Pendientes' means the sale has an NCF but no document, and 'Preparadas' means it has
        // any document. 'ConNCF' and 'SinNCF' test only the sale's own NumeroComprobante. The text
        // filter also searches sale type, sale state and the latest document's EstadoDGII.
        command.Parameters.AddWithValue("@EstadoFiltro", estadoNormalizado);
        command.Parameters.AddWithValue("@Filtro", filtro.Trim());
        command.Parameters.AddWithValue("@LikeFiltro", "%" + filtro.Trim() + "%");

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            // Values are read by position in select order. Index 8 is the document id, which stays
            // null for sales not yet prepared; 9 is the computed fiscal state; and 10 is the
            // detail line count.
            ventas.Add(new FacturaVentaSelectorModel
            {
                VentaId = Convert.ToInt64(reader[0]),
                Fecha = Convert.ToDateTime(reader[1]),
                Cliente = Convert.ToString(reader[2]) ?? string.Empty,
                RncCliente = Convert.ToString(reader[3]) ?? string.Empty,
                TipoVenta = Convert.ToString(reader[4]) ?? "Contado",
                NumeroComprobante = Convert.ToString(reader[5]) ?? string.Empty,
                Total = reader.IsDBNull(6) ? 0 : Convert.ToDecimal(reader[6]),
                EstadoVenta = Convert.ToString(reader[7]) ?? "Registrada",
                FacturaElectronicaId = reader.IsDBNull(8) ? null : Convert.ToInt64(reader[8]),
                EstadoFiscal = Convert.ToString(reader[9]) ?? string.Empty,
                Items = reader.IsDBNull(10) ? 0 : Convert.ToInt32(reader[10])
            });
        }

        return ventas;
    }

    /// <summary>
    /// Removes spaces and hyphens and upper-cases the label before matching. So 'Con NCF',
    /// 'con-ncf' and 'CONNCF' all give 'ConNCF', and 'Pendientes de preparar' gives 'Pendientes'.
    /// Blank or unknown labels fall back to 'Todas', which applies no state filter.
    /// </summary>
    private static string NormalizarFiltroEstado(string? estado)
    {
        if (string.IsNullOrWhiteSpace(estado))
        {
            return "Todas";
        }

        var normalizado = estado.Trim()
            .Replace(" ", "", StringComparison.OrdinalIgnoreCase)
            .Replace("-", "", StringComparison.OrdinalIgnoreCase)
            .ToUpperInvariant();

        return normalizado switch
        {
            "TODAS" => "Todas",
            "PENDIENTES" => "Pendientes",
            "PENDIENTESDEPREPARAR" => "Pendientes",
            "PREPARADAS" => "Preparadas",
            "CONNCF" => "ConNCF",
            "CONCOMPROBANTE" => "ConNCF",
            "SINNCF" => "SinNCF",
            "SINCOMPROBANTE" => "SinNCF",
            _ => "Todas"
        };
    }

    /// <summary>
    /// Lists a sale's detail lines in VentaDetalleId order. The INNER JOIN drops any line whose
    /// product row is absent. The typed getters need Nombre and all five numeric columns to be
    /// non-NULL decimals. An unknown ventaId returns an empty list.
    /// </summary>
    public List<FacturaVentaDetalleModel> ObtenerDetalleVentaParaFacturacion(long ventaId)
    {
        var detalle = new List<FacturaVentaDetalleModel>();

        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        var query = @"
            SELECT
                ISNULL(p.Codigo, '') AS Codigo,
                p.Nombre,
                vd.Cantidad,
                vd.Precio,
                vd.Descuento,
                vd.Impuesto,
                vd.TotalLinea
            FROM VentaDetalles vd
            INNER JOIN Productos p ON p.ProductoId = vd.ProductoId
            WHERE vd.VentaId = @VentaId
            ORDER BY vd.VentaDetalleId;
        ";

        using var command = new SqlCommand(query, connection);
        command.Parameters.AddWithValue("@VentaId", ventaId);

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            detalle.Add(new FacturaVentaDetalleModel
            {
                Codigo = reader.GetString(0),
                Producto = reader.GetString(1),
                Cantidad = reader.GetDecimal(2),
                Precio = reader.GetDecimal(3),
                Descuento = reader.GetDecimal(4),
                Impuesto = reader.GetDecimal(5),
                TotalLinea = reader.GetDecimal(6)
            });
        }

        return detalle;
    }

    /// <summary>
    /// Alternative preparation that returns the document id instead of a flag. An existing document
    /// for the sale is returned as is, whatever NCF it holds. Otherwise the sale's NCF must be
    /// non-blank and unused in FacturasElectronicas before a 'Pendiente' row is inserted.
    /// </summary>
    public long PrepararFacturaDesdeVenta(long ventaId)
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        using (var existsCommand = new SqlCommand(@"
            SELECT TOP 1 FacturaElectronicaId
            FROM FacturasElectronicas
            WHERE VentaId = @VentaId
            ORDER BY FacturaElectronicaId DESC;
        ", connection))
        {
            existsCommand.Parameters.AddWithValue("@VentaId", ventaId);

            var existsResult = existsCommand.ExecuteScalar();

            // The latest existing document id is returned, so calling this twice for the same sale
            // gives the same id rather than a second insert.
            if (existsResult != null && existsResult != DBNull.Value)
            {
                return Convert.ToInt64(existsResult);
            }
        }

        string ncf;

        using (var ncfCommand = new SqlCommand(@"
                   SELECT ISNULL(NumeroComprobante, '')
                   FROM Ventas
                   WHERE VentaId = @VentaId
                     AND Estado <> 'Anulada';", connection))
        {
            ncfCommand.Parameters.AddWithValue("@VentaId", ventaId);

            var ncfResult = ncfCommand.ExecuteScalar();

            // No row means the sale is missing or annulled. A NULL Estado also makes '<> Anulada'
            // unknown, so such a sale is reported the same way. A sale with a NULL
            // NumeroComprobante returns '' and is rejected by the blank check below instead.
            if (ncfResult == null || ncfResult == DBNull.Value)
            {
                throw new InvalidOperationException("La venta no existe o está anulada.");
            }

            ncf = ncfResult.ToString()!;
        }

        if (string.IsNullOrWhiteSpace(ncf))
        {
            throw new InvalidOperationException("Esta venta no tiene NCF/e-NCF. Para facturación electrónica primero debe venderse con comprobante fiscal o asignarse un e-NCF autorizado.");
        }

        // Any document that already holds this NCF blocks the insert. The earlier lookup found no
        // document for this sale, so a match here belongs to a different sale.
        using (var ncfExistsCommand = new SqlCommand(@"
            SELECT COUNT(*)
            FROM FacturasElectronicas
            WHERE NCF = @NCF;
        ", connection))
        {
            ncfExistsCommand.Parameters.AddWithValue("@NCF", ncf.Trim());

            var ncfExists = Convert.ToInt32(ncfExistsCommand.ExecuteScalar());

            if (ncfExists > 0)
            {
                throw new InvalidOperationException("El NCF/e-NCF de esta venta ya está vinculado a otro documento fiscal.");
            }
        }

        var insertQuery = @"
            INSERT INTO FacturasElectronicas
            (
                VentaId,
                NCF,
                EstadoDGII,
                ModoFiscal,
                TipoECF,
                IntentosEnvioDGII,
                FechaGeneracion
            )
            OUTPUT INSERTED.FacturaElectronicaId
            VALUES
            (
                @VentaId,
                @NCF,
                'Pendiente',
                'PreparacionLocal',
                @TipoECF,
                0,
                SYSDATETIME()
            );
        ";

        using var insertCommand = new SqlCommand(insertQuery, connection);
        insertCommand.Parameters.AddWithValue("@VentaId", ventaId);
        insertCommand.Parameters.AddWithValue("@NCF", ncf.Trim());
        // Both the stored NCF and its type code come from the trimmed value. For example, ' E31x '
        // is stored as 'E31x' with TipoECF '31'.
        insertCommand.Parameters.AddWithValue("@TipoECF", ObtenerTipoECFCodigo(ncf.Trim()));

        // OUTPUT INSERTED.FacturaElectronicaId makes ExecuteScalar return the new identity.
        return Convert.ToInt64(insertCommand.ExecuteScalar());
    }

    /// <summary>
    /// Bulk preparation: one INSERT…SELECT creates a 'Pendiente' row for each qualifying sale. A
    /// sale qualifies when it is not annulled, has a non-blank NCF and has no document yet, and no
    /// document already holds its trimmed NCF. Returns the number of rows inserted.
    /// </summary>
    public int PrepararFacturasPendientesDesdeVentasConNCF()
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        AsegurarFacturacionElectronicaSchema(connection);

        AsegurarColumnasSelectorVentas(connection);

        // The OBJECT_ID guard returns before the insert when either table is absent. The prefix
        // CASE follows the same table as ObtenerTipoECFCodigo, so 'B02…' is stored as '02' and an
        // unknown prefix as '00'.
        var query = @"
            IF OBJECT_ID('dbo.Ventas', 'U') IS NULL OR OBJECT_ID('dbo.FacturasElectronicas', 'U') IS NULL
                RETURN;

            INSERT INTO dbo.FacturasElectronicas
            (
                VentaId,
                NCF,
                EstadoDGII,
                ModoFiscal,
                TipoECF,
                IntentosEnvioDGII,
                FechaGeneracion
            )
            SELECT
                v.VentaId,
                LTRIM(RTRIM(v.NumeroComprobante)) AS NCF,
                'Pendiente' AS EstadoDGII,
                'PreparacionLocal' AS ModoFiscal,
                CASE
                    WHEN LTRIM(RTRIM(v.NumeroComprobante)) LIKE 'E31%' THEN '31'
                    WHEN LTRIM(RTRIM(v.NumeroComprobante)) LIKE 'E32%' THEN '32'
                    WHEN LTRIM(RTRIM(v.NumeroComprobante)) LIKE 'E33%' THEN '33'
                    WHEN LTRIM(RTRIM(v.NumeroComprobante)) LIKE 'E34%' THEN '34'
                    WHEN LTRIM(RTRIM(v.NumeroComprobante)) LIKE 'B01%' THEN '01'
                    WHEN LTRIM(RTRIM(v.NumeroComprobante)) LIKE 'B02%' THEN '02'
                    WHEN LTRIM(RTRIM(v.NumeroComprobante)) LIKE 'B03%' THEN '03'
                    WHEN LTRIM(RTRIM(v.NumeroComprobante)) LIKE 'B04%' THEN '04'
                    ELSE '00'
                END AS TipoECF,
                0 AS IntentosEnvioDGII,
                SYSDATETIME() AS FechaGeneracion
            FROM dbo.Ventas v
            WHERE ISNULL(NULLIF(LTRIM(RTRIM(v.Estado)), ''), 'Registrada') <> 'Anulada'
              AND NULLIF(LTRIM(RTRIM(ISNULL(v.NumeroComprobante, ''))), '') IS NOT NULL
              AND NOT EXISTS
              (
                  SELECT 1
                  FROM dbo.FacturasElectronicas fe
                  WHERE fe.VentaId = v.VentaId
              )
              AND NOT EXISTS
              (
                  SELECT 1
                  FROM dbo.FacturasElectronicas fe
                  WHERE LTRIM(RTRIM(ISNULL(fe.NCF, ''))) = LTRIM(RTRIM(v.NumeroComprobante))
              );
        ";

        using var command = new SqlCommand(query, connection);
        // Allows 90 seconds for this single statement, which reads across all sales.
        command.CommandTimeout = 90;
        // When the guard returns before any insert, ExecuteNonQuery reports -1, and Math.Max turns
        // that into 0.
        return Math.Max(0, command.ExecuteNonQuery());
    }

    /// <summary>
    /// Builds the XML through FiscalXmlPreparationService. If validation reports errors, the
    /// summary becomes the exception message and no file is written. Otherwise GuardarXmlGenerado
    /// writes the file and stores the summary, using a second connection of its own.
    /// </summary>
    public bool GenerarXml(long facturaElectronicaId)
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        var preparacionXml = _fiscalXmlPreparationService.GenerarXmlPreparacion(facturaElectronicaId, connection, null);

        if (preparacionXml.TieneErrores)
        {
            throw new InvalidOperationException(preparacionXml.ResumenValidacion);
        }

        return GuardarXmlGenerado(
            facturaElectronicaId,
            preparacionXml.Xml,
            preparacionXml.ResumenValidacion);
    }

    /// <summary>
    /// Nothing is written by this method itself; it opens a connection and returns the service's
    /// list of validation results.
    /// </summary>
    public List<FiscalXmlValidationResultModel> ValidarXmlPreparacion(long facturaElectronicaId)
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        return _fiscalXmlPreparationService.ValidarDocumento(facturaElectronicaId, connection);
    }

    /// <summary>
    /// The file is written to disk before the update. It therefore stays on disk even when no row
    /// has this id and the method returns false. After a successful update the state becomes
    /// 'Archivo fiscal generado', and ActualizarMetadatosXmlGenerado fills the optional metadata on
    /// the same connection.
    /// </summary>
    public bool GuardarXmlGenerado(long facturaElectronicaId, string xmlGenerado, string resumenValidacion = "")
    {
        var rutaGuardada = GuardarXmlEnDisco(facturaElectronicaId, xmlGenerado, "generado");

        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        var query = @"
            UPDATE FacturasElectronicas
            SET
                RutaXML = @RutaXML,
                EstadoDGII = 'Archivo fiscal generado',
                RespuestaDGII = @ResumenValidacion
            WHERE FacturaElectronicaId = @FacturaElectronicaId;
        ";

        using var command = new SqlCommand(query, connection);
        command.Parameters.AddWithValue("@FacturaElectronicaId", facturaElectronicaId);
        command.Parameters.AddWithValue("@RutaXML", rutaGuardada);
        command.Parameters.AddWithValue("@ResumenValidacion", resumenValidacion);

        var actualizado = command.ExecuteNonQuery() > 0;

        if (actualizado)
        {
            ActualizarMetadatosXmlGenerado(connection, facturaElectronicaId, resumenValidacion);
        }

        return actualizado;
    }

    public bool GuardarXmlFirmado(long facturaElectronicaId, string xmlFirmado)
    {
        // Writes the signed file with the suffix 'firmado' and stores its path in RutaXML. After
        // this call, RutaXML names the signed file, and the row no longer references the generated
        // file. RespuestaDGII is not changed.
        var rutaGuardada = GuardarXmlEnDisco(facturaElectronicaId, xmlFirmado, "firmado");

        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        var query = @"
            UPDATE FacturasElectronicas
            SET
                RutaXML = @RutaXML,
                EstadoDGII = 'Archivo fiscal firmado'
            WHERE FacturaElectronicaId = @FacturaElectronicaId;
        ";

        using var command = new SqlCommand(query, connection);
        command.Parameters.AddWithValue("@FacturaElectronicaId", facturaElectronicaId);
        command.Parameters.AddWithValue("@RutaXML", rutaGuardada);

        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Overwrites the state and response text unconditionally and stamps FechaEnvio. The selector
    /// shows 'Entregado físicamente' whenever FechaEnvio is set, so after this call the sale
    /// appears delivered there, whatever estado says.
    /// </summary>
    public bool ActualizarEstadoDGII(long facturaElectronicaId, string estado, string mensaje = "")
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        var query = @"
            UPDATE FacturasElectronicas
            SET
                EstadoDGII = @Estado,
                RespuestaDGII = @RespuestaDGII,
                FechaEnvio = SYSDATETIME()
            WHERE FacturaElectronicaId = @FacturaElectronicaId;
        ";

        using var command = new SqlCommand(query, connection);
        command.Parameters.AddWithValue("@FacturaElectronicaId", facturaElectronicaId);
        command.Parameters.AddWithValue("@Estado", estado);
        command.Parameters.AddWithValue("@RespuestaDGII", mensaje);

        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// The requested estado is applied only when the current state contains none of 'Entregado',
    /// 'Firmado' or 'sellado'; those states are kept here. RespuestaDGII and
    /// FechaUltimaConsultaDGII are updated either way. The history row and audit entry record the
    /// requested estado even when the stored state was kept.
    /// </summary>
    public bool MarcarDocumentoFiscalFisico(long facturaElectronicaId, string estado, string mensaje)
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        AsegurarFacturacionElectronicaSchema(connection);

        var query = @"
            UPDATE dbo.FacturasElectronicas
            SET EstadoDGII =
                    CASE
                        WHEN ISNULL(EstadoDGII, '') LIKE '%Entregado%'
                          OR ISNULL(EstadoDGII, '') LIKE '%Firmado%'
                          OR ISNULL(EstadoDGII, '') LIKE '%sellado%'
                        THEN EstadoDGII
                        ELSE @Estado
                    END,
                RespuestaDGII = @Respuesta,
                FechaUltimaConsultaDGII = SYSDATETIME()
            WHERE FacturaElectronicaId = @FacturaElectronicaId;";

        using var command = new SqlCommand(query, connection);
        command.Parameters.AddWithValue("@FacturaElectronicaId", facturaElectronicaId);
        command.Parameters.AddWithValue("@Estado", estado);
        command.Parameters.AddWithValue("@Respuesta", mensaje);

        var actualizado = command.ExecuteNonQuery() > 0;

        if (actualizado)
        {
            RegistrarHistorialDocumental(connection, facturaElectronicaId, estado, mensaje);
            new AuditoriaService().Registrar("Centro fiscal documental", estado, mensaje, facturaElectronicaId.ToString());
        }

        return actualizado;
    }

    /// <summary>
    /// A blank path throws before any connection opens. The trimmed path is always stored. The
    /// state becomes 'PDF generado para entrega física' unless it already contains 'Entregado',
    /// 'Firmado' or 'sellado'; in that case only the path, message and timestamp change.
    /// </summary>
    public bool RegistrarPdfDocumentoFiscal(long facturaElectronicaId, string rutaPdf, string mensaje)
    {
        if (string.IsNullOrWhiteSpace(rutaPdf))
        {
            throw new ArgumentException("La ruta del PDF fiscal es requerida.", nameof(rutaPdf));
        }

        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        AsegurarFacturacionElectronicaSchema(connection);

        var query = @"
            UPDATE dbo.FacturasElectronicas
            SET RutaPDF = @RutaPDF,
                EstadoDGII =
                    CASE
                        WHEN ISNULL(EstadoDGII, '') LIKE '%Entregado%'
                          OR ISNULL(EstadoDGII, '') LIKE '%Firmado%'
                          OR ISNULL(EstadoDGII, '') LIKE '%sellado%'
                        THEN EstadoDGII
                        ELSE 'PDF generado para entrega física'
                    END,
                RespuestaDGII = @Respuesta,
                FechaUltimaConsultaDGII = SYSDATETIME()
            WHERE FacturaElectronicaId = @FacturaElectronicaId;";

        using var command = new SqlCommand(query, connection);
        command.Parameters.AddWithValue("@FacturaElectronicaId", facturaElectronicaId);
        command.Parameters.AddWithValue("@RutaPDF", rutaPdf.Trim());
        command.Parameters.AddWithValue("@Respuesta", mensaje);

        var actualizado = command.ExecuteNonQuery() > 0;

        if (actualizado)
        {
            RegistrarHistorialDocumental(connection, facturaElectronicaId, "PDF generado", mensaje);
            new AuditoriaService().Registrar("Centro fiscal documental", "PDF generado", mensaje, facturaElectronicaId.ToString());
        }

        return actualizado;
    }

    /// <summary>
    /// Sets 'Firmado y sellado físico' unconditionally and stamps FechaFirmaXML. RutaXMLFirmado
    /// keeps any existing value, else takes RutaPDF, else RutaXML, else 'FIRMA_FISICA:' plus an ISO
    /// timestamp (style 126). HashXMLFirmado likewise keeps an existing value, else stores the hex
    /// SHA2_256 of 'id|NCF|FIRMA_FISICA'. For example, id 7 with NCF 'AB12' hashes
    /// '7|AB12|FIRMA_FISICA', which yields the same value on every call.
    /// </summary>
    public bool RegistrarFirmaSelloFisico(long facturaElectronicaId, string mensaje)
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        AsegurarFacturacionElectronicaSchema(connection);

        var query = @"
            UPDATE dbo.FacturasElectronicas
            SET EstadoDGII = 'Firmado y sellado físico',
                RespuestaDGII = @Respuesta,
                FechaFirmaXML = SYSDATETIME(),
                RutaXMLFirmado = COALESCE(
                    NULLIF(LTRIM(RTRIM(RutaXMLFirmado)), ''),
                    NULLIF(LTRIM(RTRIM(RutaPDF)), ''),
                    NULLIF(LTRIM(RTRIM(RutaXML)), ''),
                    CONCAT('FIRMA_FISICA:', CONVERT(nvarchar(30), SYSDATETIME(), 126))),
                HashXMLFirmado = COALESCE(
                    NULLIF(LTRIM(RTRIM(HashXMLFirmado)), ''),
                    CONVERT(nvarchar(100), HASHBYTES('SHA2_256', CONCAT(@FacturaElectronicaId, '|', ISNULL(NCF, ''), '|FIRMA_FISICA')), 2)),
                FechaUltimaConsultaDGII = SYSDATETIME()
            WHERE FacturaElectronicaId = @FacturaElectronicaId;";

        using var command = new SqlCommand(query, connection);
        command.Parameters.AddWithValue("@FacturaElectronicaId", facturaElectronicaId);
        command.Parameters.AddWithValue("@Respuesta", mensaje);

        var actualizado = command.ExecuteNonQuery() > 0;

        if (actualizado)
        {
            RegistrarHistorialDocumental(connection, facturaElectronicaId, "Firmado y sellado físico", mensaje);
            new AuditoriaService().Registrar("Centro fiscal documental", "Firmado y sellado físico", mensaje, facturaElectronicaId.ToString());
        }

        return actualizado;
    }

    /// <summary>
    /// Sets 'Entregado físicamente' regardless of the current state and stamps FechaEnvio, which
    /// the selector uses to show the delivered label. The history event is named 'Entrega física'.
    /// </summary>
    public bool MarcarDocumentoFiscalEntregado(long facturaElectronicaId, string mensaje)
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        AsegurarFacturacionElectronicaSchema(connection);

        var query = @"
            UPDATE dbo.FacturasElectronicas
            SET EstadoDGII = 'Entregado físicamente',
                RespuestaDGII = @Respuesta,
                FechaEnvio = SYSDATETIME()
            WHERE FacturaElectronicaId = @FacturaElectronicaId;";

        using var command = new SqlCommand(query, connection);
        command.Parameters.AddWithValue("@FacturaElectronicaId", facturaElectronicaId);
        command.Parameters.AddWithValue("@Respuesta", mensaje);

        var actualizado = command.ExecuteNonQuery() > 0;

        if (actualizado)
        {
            RegistrarHistorialDocumental(connection, facturaElectronicaId, "Entrega física", mensaje);
            new AuditoriaService().Registrar("Centro fiscal documental", "Entrega física", mensaje, facturaElectronicaId.ToString());
        }

        return actualizado;
    }

    /// <summary>
    /// Appends one DgiiEnviosHistorial row per physical step. Endpoint is fixed to 'Entrega
    /// física', Metodo to 'FISICO' and Estado to 'Registrado', Equipo holds the machine name, and
    /// evento carries the actual step. It runs after the caller's update has already been committed
    /// on its own, so a failure here leaves that update in place.
    /// </summary>
    private static void RegistrarHistorialDocumental(
        SqlConnection connection,
        long facturaElectronicaId,
        string evento,
        string mensaje)
    {
        try
        {
            // The column check for the history table sits inside the try, so a failure there also
            // skips the insert without raising.
            new DgiiTransmissionService().AsegurarColumnas(connection);

            var query = @"
                INSERT INTO dbo.DgiiEnviosHistorial
                (
                    FacturaElectronicaId,
                    Evento,
                    Endpoint,
                    Metodo,
                    Estado,
                    CodigoRespuesta,
                    TrackId,
                    Mensaje,
                    RespuestaCruda,
                    Equipo,
                    Fecha
                )
                VALUES
                (
                    @FacturaElectronicaId,
                    @Evento,
                    'Entrega física',
                    'FISICO',
                    'Registrado',
                    '',
                    '',
                    @Mensaje,
                    '',
                    @Equipo,
                    SYSDATETIME()
                );";

            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@FacturaElectronicaId", facturaElectronicaId);
            command.Parameters.AddWithValue("@Evento", evento);
            command.Parameters.AddWithValue("@Mensaje", mensaje);
            command.Parameters.AddWithValue("@Equipo", Environment.MachineName);
            command.ExecuteNonQuery();
        }
        catch
        {
            // El control documental no debe bloquear la impresión o entrega física
            // si la bitácora aún no está disponible temporalmente.
        }
    }

    /// <summary>
    /// Calls ColumnaExiste once per column and returns quietly unless all four exist. It then sets
    /// the generation time and validation summary and forces ModoFiscal to 'PreparacionLocal'.
    /// TipoECF is recomputed only for the prefixes 'E31' to 'E34'; other NCFs keep their stored
    /// code, or get '00' if it is NULL.
    /// </summary>
    private static void ActualizarMetadatosXmlGenerado(SqlConnection connection, long facturaElectronicaId, string resumenValidacion)
    {
        try
        {
            var tieneFechaGeneracionXml = ColumnaExiste(connection, "FacturasElectronicas", "FechaGeneracionXML");
            var tieneValidacionFiscal = ColumnaExiste(connection, "FacturasElectronicas", "ValidacionFiscal");
            var tieneTipoEcf = ColumnaExiste(connection, "FacturasElectronicas", "TipoECF");
            var tieneModoFiscal = ColumnaExiste(connection, "FacturasElectronicas", "ModoFiscal");

            if (!tieneFechaGeneracionXml || !tieneValidacionFiscal || !tieneTipoEcf || !tieneModoFiscal)
            {
                return;
            }

            var query = @"
                UPDATE dbo.FacturasElectronicas
                SET FechaGeneracionXML = SYSDATETIME(),
                    ValidacionFiscal = @ValidacionFiscal,
                    ModoFiscal = 'PreparacionLocal',
                    TipoECF = CASE
                        WHEN NCF LIKE 'E31%' THEN '31'
                        WHEN NCF LIKE 'E32%' THEN '32'
                        WHEN NCF LIKE 'E33%' THEN '33'
                        WHEN NCF LIKE 'E34%' THEN '34'
                        ELSE ISNULL(TipoECF, '00')
                    END
                WHERE FacturaElectronicaId = @FacturaElectronicaId;";

            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@FacturaElectronicaId", facturaElectronicaId);
            command.Parameters.AddWithValue("@ValidacionFiscal", resumenValidacion);
            command.ExecuteNonQuery();
        }
        catch
        {
            // Los metadatos del XML son útiles, pero no deben bloquear la preparación XML.
        }
    }

    /// <summary>
    /// Looks the column up in sys.columns for the dbo-qualified table. OBJECT_ID returns NULL for
    /// an unknown table, so the count is 0 and the result is false rather than an error.
    /// </summary>
    private static bool ColumnaExiste(SqlConnection connection, string tabla, string columna)
    {
        var query = @"
            SELECT COUNT(1)
            FROM sys.columns
            WHERE object_id = OBJECT_ID(@TablaCompleta)
              AND name = @Columna;";

        using var command = new SqlCommand(query, connection);
        command.Parameters.AddWithValue("@TablaCompleta", "dbo." + tabla);
        command.Parameters.AddWithValue("@Columna", columna);

        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Writes under Documents\SELNOLIA\FacturasElectronicas, creating the folder when needed. The
    /// file name is FE_, the id, the estado and a local timestamp to the second; for example, id 42
    /// with 'firmado' gives FE_42_firmado_ followed by fourteen digits. Two saves with the same id
    /// and estado in the same second share one name, and File.WriteAllText replaces the earlier
    /// file.
    /// </summary>
    private string GuardarXmlEnDisco(long facturaElectronicaId, string xml, string estado)
    {
        var carpetaBase = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "SELNOLIA",
            "FacturasElectronicas");

        Directory.CreateDirectory(carpetaBase);

        var nombreArchivo = $"FE_{facturaElectronicaId}_{estado}_{DateTime.Now:yyyyMMddHHmmss}.xml";
        var rutaArchivo = Path.Combine(carpetaBase, nombreArchivo);

        File.WriteAllText(rutaArchivo, xml);

        return rutaArchivo;
    }

    /// <summary>
    /// Requires the listed columns on dbo.Ventas before the selector and bulk queries read sale
    /// data.
    /// </summary>
    private static void AsegurarColumnasSelectorVentas(SqlConnection connection)
        => DatabaseOperationalSchema.RequireColumns(
            connection,
            "dbo.Ventas",
            "TipoVenta", "NumeroComprobante", "MetodoPago");

    /// <summary>
    /// Compares the first three characters case-insensitively and maps them to the stored code:
    /// 'E31' to 'E34' give '31' to '34', 'B01' to 'B04' give '01' to '04', and anything else gives
    /// '00'. The bulk SQL CASE and the metadata update use the same prefixes, so a change here
    /// needs matching changes there.
    /// </summary>
    private static string ObtenerTipoECFCodigo(string ncf)
    {
        if (ncf.StartsWith("E31", StringComparison.OrdinalIgnoreCase))
        {
            return "31";
        }

        if (ncf.StartsWith("E32", StringComparison.OrdinalIgnoreCase))
        {
            return "32";
        }

        if (ncf.StartsWith("E33", StringComparison.OrdinalIgnoreCase))
        {
            return "33";
        }

        if (ncf.StartsWith("E34", StringComparison.OrdinalIgnoreCase))
        {
            return "34";
        }

        if (ncf.StartsWith("B01", StringComparison.OrdinalIgnoreCase))
        {
            return "01";
        }

        if (ncf.StartsWith("B02", StringComparison.OrdinalIgnoreCase))
        {
            return "02";
        }

        if (ncf.StartsWith("B03", StringComparison.OrdinalIgnoreCase))
        {
            return "03";
        }

        if (ncf.StartsWith("B04", StringComparison.OrdinalIgnoreCase))
        {
            return "04";
        }

        return "00";
    }

    /// <summary>
    /// Uses the same prefix checks as ObtenerTipoECFCodigo but returns the display label for the
    /// document list. Unknown prefixes and the empty string both get 'Documento fiscal'.
    /// </summary>
    private static string ObtenerTipoECF(string ncf)
    {
        if (ncf.StartsWith("E31", StringComparison.OrdinalIgnoreCase))
        {
            return "Factura de crédito fiscal electrónica";
        }

        if (ncf.StartsWith("E32", StringComparison.OrdinalIgnoreCase))
        {
            return "Factura de consumo electrónica";
        }

        if (ncf.StartsWith("E33", StringComparison.OrdinalIgnoreCase))
        {
            return "Nota de débito electrónica";
        }

        if (ncf.StartsWith("E34", StringComparison.OrdinalIgnoreCase))
        {
            return "Nota de crédito electrónica";
        }

        if (ncf.StartsWith("B01", StringComparison.OrdinalIgnoreCase))
        {
            return "Crédito fiscal";
        }

        if (ncf.StartsWith("B02", StringComparison.OrdinalIgnoreCase))
        {
            return "Factura consumo";
        }

        if (ncf.StartsWith("B03", StringComparison.OrdinalIgnoreCase))
        {
            return "Nota de débito";
        }

        if (ncf.StartsWith("B04", StringComparison.OrdinalIgnoreCase))
        {
            return "Nota de crédito";
        }

        return "Documento fiscal";
    }
}
