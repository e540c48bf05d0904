/*
 * Checks a SQL Server database and the app's runtime folders, and returns a list of check rows,
 * each marked "OK", "Advertencia" or "Error". EjecutarDiagnostico truncates the date range to
 * whole days and opens one connection. It passes that connection and range through a fixed
 * sequence of checkers, and each one appends to the same list. Most checkers hand a counting query
 * to AgregarResultadoConsulta, which turns the returned count and amount into a row. Structure,
 * column and minimum-count checks go through TablaExiste, ColumnaExiste and Contar. ObtenerResumen
 * then reduces the finished list to totals, an OK percentage and a readiness verdict.
 */
using System.Data;
using System.IO;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public class OperationalFlowDiagnosticService
{
    /// <summary>
    /// Supplies the connection string for the one connection each run opens; one instance is
    /// created per instance of this service.
    /// </summary>
    private readonly DatabaseService _databaseService = new();
    /// <summary>
    /// Used only by VerificarReportes, which goes through this service instead of the shared
    /// connection.
    /// </summary>
    private readonly ReporteService _reporteService = new();

    /// <summary>
    /// Returns rows in the order the checks ran. Database and folder failures come back as "Error"
    /// rows instead of being thrown.
    /// </summary>
    public List<OperationalFlowCheckModel> EjecutarDiagnostico(DateTime desde, DateTime hasta)
    {
        var resultados = new List<OperationalFlowCheckModel>();

        // Truncating both ends to midnight lets every range query cover whole days. @Desde is the
        // start of the first day and DATEADD(day, 1, @Hasta) is the exclusive end after the last
        // day, so when both dates are the same day, that full day is covered.
        desde = desde.Date;
        hasta = hasta.Date;

        // An inverted range returns a single "Error" row and skips every other check, including
        // the folder checks below.
        if (desde > hasta)
        {
            resultados.Add(Critico(
                "General",
                "Rango de fechas",
                "La fecha Desde no puede ser mayor que la fecha Hasta.",
                "Seleccione un rango válido para ejecutar el cierre operativo."));
            return resultados;
        }

        try
        {
            // This one connection is shared by all SQL checks and disposed when the try block
            // ends, before the folder checks run.
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            // Reaching here means Open succeeded. A failed open jumps to the catch, which leaves
            // only its "Error" row plus the folder rows.
            resultados.Add(Ok(
                "SQL Server",
                "Conexión",
                "Conexión disponible para pruebas de cierre operativo.",
                "Sin acción requerida."));

            // The call order fixes the row order. Checks run through AgregarResultadoConsulta
            // catch their own errors and continue. An exception from TablaExiste, ColumnaExiste or
            // Contar called outside it (structure, columns, master data, employee count)
            // propagates to the catch below and skips every later checker.
            VerificarEstructuraModulos(connection, resultados);
            VerificarColumnasClave(connection, resultados);
            VerificarDatosMaestros(connection, resultados);
            VerificarFlujoVentas(connection, desde, hasta, resultados);
            VerificarFlujoCompras(connection, desde, hasta, resultados);
            VerificarInventario(connection, desde, hasta, resultados);
            VerificarFinanzas(connection, resultados);
            VerificarSeguridad(connection, resultados);
            VerificarRrhhNomina(connection, desde, hasta, resultados);
            // Takes no connection; it exercises the report service with the same day-truncated
            // range.
            VerificarReportes(desde, hasta, resultados);
            VerificarFiscalDocumental(connection, desde, hasta, resultados);
        }
        catch (Exception ex)
        {
            // Any exception escaping a checker becomes one "Diagnóstico general" row; rows added
            // before the failure stay in the list.
            resultados.Add(Critico(
                "SQL Server",
                "Diagnóstico general",
                ex.Message,
                "Revise la conexión SQL Server configurada en SELNOLIA y vuelva a ejecutar."));
        }

        // Sits outside the try so the runtime folders are checked even when SQL Server is
        // unreachable or a checker threw.
        VerificarRutasOperativas(resultados);

        return resultados;
    }

    /// <summary>
    /// Derives the counts, an OK percentage and a verdict from a finished result list without
    /// changing it.
    /// </summary>
    public (int total, int ok, int advertencias, int criticos, decimal porcentajeListo, string resultado) ObtenerResumen(
        List<OperationalFlowCheckModel> resultados)
    {
        var total = resultados.Count;
        // The three counts come from the model's own flags, while total is simply the list length.
        var ok = resultados.Count(x => x.EsCorrecto);
        var advertencias = resultados.Count(x => x.EsAdvertencia);
        var criticos = resultados.Count(x => x.EsCritico);
        // The percentage is the OK share with two decimals, and an empty list gives 0 instead of
        // dividing by zero. For example, 15 OK of 20 gives 75.00, and 2 of 3 gives 66.666…,
        // rounded to 66.67.
        var porcentaje = total == 0 ? 0 : Math.Round(ok * 100m / total, 2);

        // Any "Error" row outranks warnings. Only a list with neither gets the fully-ready text,
        // and that includes an empty list.
        var resultado =
            criticos > 0 ? "No listo: hay bloqueantes" :
            advertencias > 0 ? "Listo con observaciones" :
            "Listo operativo 100%";

        return (total, ok, advertencias, criticos, porcentaje, resultado);
    }

    /// <summary>
    /// Checks the fiscal tables first, then runs four counting queries; the first three are limited
    /// to sales inside the range.
    /// </summary>
    private void VerificarFiscalDocumental(SqlConnection connection, DateTime desde, DateTime hasta, List<OperationalFlowCheckModel> resultados)
    {
        foreach (var tabla in new[]
        {
            "Comprobantes",
            "FacturasElectronicas",
            "DgiiFiscalConfiguracion",
            "DgiiEnviosHistorial",
            "DgiiFiscalLogs"
        })
        {
            // A missing fiscal table is an "Error", but the queries below still run. If they
            // reference that table, their own catch adds another "Error" row carrying the SQL
            // message.
            resultados.Add(TablaExiste(connection, tabla)
                ? Ok("Fiscal documental", $"Tabla {tabla}", "Tabla fiscal disponible para cierre operativo.", "Sin acción requerida.")
                : Critico("Fiscal documental", $"Tabla {tabla}", "Tabla fiscal no existe.", "Aplique migraciones fiscales documentales."));
        }

        // Counts sales in range that are not voided, have a non-blank receipt number not starting
        // with 'Z', and have no FacturasElectronicas row; the amount is their summed Total. ISNULL
        // on Estado means a sale with NULL Estado is included here, unlike the flow checks below.
        AgregarResultadoConsulta(
            connection,
            resultados,
            "Fiscal documental",
            "Ventas con NCF sin documento",
            desde,
            hasta,
            @"SELECT COUNT(*), ISNULL(SUM(v.Total), 0)
FROM Ventas v
WHERE ISNULL(v.Estado, '') <> 'Anulada'
  AND v.Fecha >= @Desde
  AND v.Fecha < DATEADD(day, 1, @Hasta)
  AND NULLIF(LTRIM(RTRIM(ISNULL(v.NumeroComprobante, ''))), '') IS NOT NULL
  AND ISNULL(v.NumeroComprobante, '') NOT LIKE 'Z%'
  AND NOT EXISTS (SELECT 1 FROM FacturasElectronicas fe WHERE fe.VentaId = v.VentaId);",
            "Todas las ventas reales con NCF del rango tienen documento fiscal interno.",
            "Hay ventas reales con NCF sin documento fiscal interno.",
            "Prepare las ventas pendientes en el Centro fiscal documental.",
            critico: true);

        // Counts documents of in-range sales that are not archived or delivered, whose NCF does
        // not start with 'Z', and whose RutaXML and RutaPDF are both blank after trimming. Either
        // path alone is enough to pass. The constant 0 leaves Monto at 0, and the result is only a
        // warning.
        AgregarResultadoConsulta(
            connection,
            resultados,
            "Fiscal documental",
            "Documentos sin archivo/PDF",
            desde,
            hasta,
            @"SELECT COUNT(*), 0
FROM FacturasElectronicas fe
INNER JOIN Ventas v ON v.VentaId = fe.VentaId
WHERE v.Fecha >= @Desde
  AND v.Fecha < DATEADD(day, 1, @Hasta)
  AND ISNULL(fe.EstadoDGII, '') NOT LIKE 'Archivado%'
  AND ISNULL(fe.NCF, '') NOT LIKE 'Z%'
  AND NULLIF(LTRIM(RTRIM(ISNULL(fe.RutaXML, ''))), '') IS NULL
  AND NULLIF(LTRIM(RTRIM(ISNULL(fe.RutaPDF, ''))), '') IS NULL
  AND ISNULL(fe.EstadoDGII, '') NOT LIKE '%Entregado%';",
            "Los documentos fiscales reales del rango tienen archivo local/PDF o están correctamente cerrados.",
            "Hay documentos fiscales reales sin archivo local ni PDF.",
            "Use Generar archivo o Guardar PDF antes de firma/sello y entrega física.",
            critico: false);

        // Flags a document only when none of the signature evidence exists: no "Firmado" or
        // "Entregado" text in EstadoDGII, no signed-XML path, and no FechaFirmaXML. Archived
        // documents and NCFs starting with 'Z' are skipped.
        AgregarResultadoConsulta(
            connection,
            resultados,
            "Fiscal documental",
            "Documentos sin firma/sello",
            desde,
            hasta,
            @"SELECT COUNT(*), 0
FROM FacturasElectronicas fe
INNER JOIN Ventas v ON v.VentaId = fe.VentaId
WHERE v.Fecha >= @Desde
  AND v.Fecha < DATEADD(day, 1, @Hasta)
  AND ISNULL(fe.EstadoDGII, '') NOT LIKE 'Archivado%'
  AND ISNULL(fe.NCF, '') NOT LIKE 'Z%'
  AND ISNULL(fe.EstadoDGII, '') NOT LIKE '%Firmado%'
  AND ISNULL(fe.EstadoDGII, '') NOT LIKE '%Entregado%'
  AND NULLIF(LTRIM(RTRIM(ISNULL(fe.RutaXMLFirmado, ''))), '') IS NULL
  AND fe.FechaFirmaXML IS NULL;",
            "Los documentos fiscales reales firmados/entregados tienen evidencia de firma o sello.",
            "Hay documentos fiscales reales pendientes de firma/sello físico.",
            "Registre Firmado/sellado cuando el documento esté firmado y sellado físicamente.",
            critico: false);

        // Ignores the date range. A single configuration row with EnvioHabilitado = 1 is enough
        // for an "Error".
        AgregarResultadoConsulta(
            connection,
            resultados,
            "Fiscal documental",
            "Conexión directa encendida",
            desde,
            hasta,
            @"SELECT COUNT(*), 0
FROM DgiiFiscalConfiguracion
WHERE EnvioHabilitado = 1;",
            "La conexión directa con DGII permanece deshabilitada.",
            "Hay configuración con conexión directa encendida.",
            "Guarde Datos fiscales documentales para mantener solo preparación, impresión, firma/sello y entrega física.",
            critico: true);
    }

    /// <summary>
    /// Adds one row per listed table, 34 in all when the loop completes, and looks only in the dbo
    /// schema through TablaExiste.
    /// </summary>
    private void VerificarEstructuraModulos(SqlConnection connection, List<OperationalFlowCheckModel> resultados)
    {
        foreach (var tabla in new[]
        {
            "Empresas", "Sucursales", "Usuarios", "Roles", "UsuarioRoles", "Permisos", "RolPermisos",
            "Productos", "Inventario", "Kardex", "Clientes", "Proveedores", "Caja", "MovimientosCaja",
            "Ventas", "VentaDetalles", "Compras", "CompraDetalles", "Pagos", "MetodosPago",
            "CuentasPorCobrar", "AbonosCuentasPorCobrar", "CuentasPorPagar", "PagosCuentasPorPagar",
            "Empleados", "Departamentos", "Cargos", "Asistencias", "Nominas", "NominaDetalles", "PagosNomina",
            "AuditoriaEventos", "BackupHistorial", "Licencias"
        })
        {
            var existe = TablaExiste(connection, tabla);
            resultados.Add(existe
                ? Ok("Estructura SQL", $"Tabla {tabla}", "Tabla disponible en la base de datos real.", "Sin acción requerida.")
                : Critico("Estructura SQL", $"Tabla {tabla}", "La tabla no existe en la base configurada.", "Ejecute actualizaciones SQL antes de declarar el módulo completo."));
        }
    }

    /// <summary>
    /// Every table named here is also in the structure list. A missing table is therefore reported
    /// there, and VerificarColumna adds nothing for it.
    /// </summary>
    private void VerificarColumnasClave(SqlConnection connection, List<OperationalFlowCheckModel> resultados)
    {
        VerificarColumna(connection, resultados, "Ventas", "NumeroComprobante", "Ventas/Fiscal", "Necesaria para relacionar caja con comprobantes fiscales documentales.");
        VerificarColumna(connection, resultados, "Ventas", "CajaId", "Ventas/Caja", "Necesaria para conciliar ventas con movimientos de caja.");
        VerificarColumna(connection, resultados, "Ventas", "TipoVenta", "Ventas/Finanzas", "Necesaria para separar contado/crédito.");
        VerificarColumna(connection, resultados, "Compras", "TipoCompra", "Compras/Finanzas", "Necesaria para separar contado/crédito.");
        VerificarColumna(connection, resultados, "CuentasPorCobrar", "MontoPendiente", "Finanzas CxC", "Necesaria para validar saldos pendientes.");
        VerificarColumna(connection, resultados, "CuentasPorPagar", "MontoPendiente", "Finanzas CxP", "Necesaria para validar saldos pendientes.");
        VerificarColumna(connection, resultados, "Inventario", "Existencia", "Inventario", "Necesaria para validar disponibilidad.");
        VerificarColumna(connection, resultados, "Kardex", "Referencia", "Inventario/Kardex", "Necesaria para rastrear entradas y salidas por operación.");
        VerificarColumna(connection, resultados, "NominaDetalles", "Neto", "Nómina", "Necesaria para cuadrar nómina contra detalle.");
    }

    /// <summary>
    /// Each table must hold at least one row: an empty table gives a warning, and a missing table
    /// gives an "Error".
    /// </summary>
    private void VerificarDatosMaestros(SqlConnection connection, List<OperationalFlowCheckModel> resultados)
    {
        RevisarConteoMinimo(connection, resultados, "Empresas", "Configuración", "Empresa registrada", 1, "Complete Configuración → Empresa.");
        RevisarConteoMinimo(connection, resultados, "Sucursales", "Configuración", "Sucursal registrada", 1, "Registre al menos una sucursal activa.");
        RevisarConteoMinimo(connection, resultados, "Usuarios", "Seguridad", "Usuario registrado", 1, "Cree al menos un usuario administrador.");
        RevisarConteoMinimo(connection, resultados, "Roles", "Seguridad", "Rol registrado", 1, "Cree roles mínimos de operación.");
        RevisarConteoMinimo(connection, resultados, "Productos", "Inventario", "Productos registrados", 1, "Registre productos reales o de prueba.");
        RevisarConteoMinimo(connection, resultados, "Clientes", "Ventas", "Clientes registrados", 1, "Registre clientes o consumidor final.");
        RevisarConteoMinimo(connection, resultados, "Proveedores", "Compras", "Proveedores registrados", 1, "Registre proveedores reales o de prueba.");
        RevisarConteoMinimo(connection, resultados, "MetodosPago", "Caja", "Métodos de pago", 1, "Configure métodos de pago para Caja/Ventas.");
    }

    private void VerificarFlujoVentas(SqlConnection connection, DateTime desde, DateTime hasta, List<OperationalFlowCheckModel> resultados)
    {
        // Counts sales with no detail lines. Estado <> 'Anulada' excludes voided sales and also
        // rows whose Estado is NULL, because a comparison with NULL is never true.
        AgregarResultadoConsulta(
            connection,
            resultados,
            "Ventas",
            "Ventas sin detalle",
            desde,
            hasta,
            @"SELECT COUNT(*), ISNULL(SUM(v.Total), 0)
FROM Ventas v
WHERE v.Estado <> 'Anulada'
  AND v.Fecha >= @Desde
  AND v.Fecha < DATEADD(day, 1, @Hasta)
  AND NOT EXISTS (SELECT 1 FROM VentaDetalles d WHERE d.VentaId = v.VentaId);",
            "Todas las ventas del rango tienen detalle.",
            "Hay ventas registradas sin detalle.",
            "Revise el flujo Caja/Ventas y no permita ventas sin productos.",
            critico: true);

        // A NULL TipoVenta is treated as cash, and only the exact value 'Credito' counts as
        // credit. A payment row must have Monto > 0 to satisfy the sale.
        AgregarResultadoConsulta(
            connection,
            resultados,
            "Ventas contado",
            "Pago registrado",
            desde,
            hasta,
            @"SELECT COUNT(*), ISNULL(SUM(v.Total), 0)
FROM Ventas v
WHERE v.Estado <> 'Anulada'
  AND ISNULL(v.TipoVenta, 'Contado') <> 'Credito'
  AND v.Fecha >= @Desde
  AND v.Fecha < DATEADD(day, 1, @Hasta)
  AND NOT EXISTS (SELECT 1 FROM Pagos p WHERE p.VentaId = v.VentaId AND p.Monto > 0);",
            "Todas las ventas contado tienen pago registrado.",
            "Hay ventas contado sin pago registrado.",
            "Revise Caja/Pagos antes de cerrar ventas.",
            critico: false);

        // Only cash sales tied to a till (CajaId not NULL) are checked. A movement matches when it
        // is in the same till and either its Referencia equals the sale id as text or its Concepto
        // contains that text; for example, VentaId 57 matches Referencia '57'.
        AgregarResultadoConsulta(
            connection,
            resultados,
            "Ventas contado",
            "Movimiento de caja",
            desde,
            hasta,
            @"SELECT COUNT(*), ISNULL(SUM(v.Total), 0)
FROM Ventas v
WHERE v.Estado <> 'Anulada'
  AND ISNULL(v.TipoVenta, 'Contado') <> 'Credito'
  AND v.CajaId IS NOT NULL
  AND v.Fecha >= @Desde
  AND v.Fecha < DATEADD(day, 1, @Hasta)
  AND NOT EXISTS
  (
      SELECT 1 FROM MovimientosCaja mc
      WHERE mc.CajaId = v.CajaId
        AND (mc.Referencia = CONVERT(nvarchar(50), v.VentaId) OR mc.Concepto LIKE '%' + CONVERT(nvarchar(50), v.VentaId) + '%')
  );",
            "Las ventas contado asociadas a caja tienen movimiento de caja.",
            "Hay ventas con CajaId sin movimiento de caja asociado.",
            "Revise conciliación de caja y movimientos automáticos al cobrar.",
            critico: false);

        // A receivable that is itself voided does not satisfy the sale, so the sale is still
        // counted as missing one.
        AgregarResultadoConsulta(
            connection,
            resultados,
            "Ventas crédito",
            "CxC generada",
            desde,
            hasta,
            @"SELECT COUNT(*), ISNULL(SUM(v.Total), 0)
FROM Ventas v
WHERE v.Estado <> 'Anulada'
  AND ISNULL(v.TipoVenta, '') = 'Credito'
  AND v.Fecha >= @Desde
  AND v.Fecha < DATEADD(day, 1, @Hasta)
  AND NOT EXISTS (SELECT 1 FROM CuentasPorCobrar cxc WHERE cxc.VentaId = v.VentaId AND cxc.Estado <> 'Anulada');",
            "Todas las ventas crédito tienen CxC generada.",
            "Hay ventas crédito sin cuenta por cobrar.",
            "Genere o repare CxC antes de entregar el módulo financiero.",
            critico: true);
    }

    private void VerificarFlujoCompras(SqlConnection connection, DateTime desde, DateTime hasta, List<OperationalFlowCheckModel> resultados)
    {
        // Mirrors the sales checks for purchases, but with no till-movement check.
        AgregarResultadoConsulta(
            connection,
            resultados,
            "Compras",
            "Compras sin detalle",
            desde,
            hasta,
            @"SELECT COUNT(*), ISNULL(SUM(c.Total), 0)
FROM Compras c
WHERE c.Estado <> 'Anulada'
  AND c.Fecha >= @Desde
  AND c.Fecha < DATEADD(day, 1, @Hasta)
  AND NOT EXISTS (SELECT 1 FROM CompraDetalles d WHERE d.CompraId = c.CompraId);",
            "Todas las compras del rango tienen detalle.",
            "Hay compras registradas sin detalle.",
            "Revise el flujo Compras/Entrada para no permitir compras vacías.",
            critico: true);

        // As with sales, a NULL TipoCompra counts as cash, and only a payment with Monto > 0
        // clears the purchase.
        AgregarResultadoConsulta(
            connection,
            resultados,
            "Compras contado",
            "Pago registrado",
            desde,
            hasta,
            @"SELECT COUNT(*), ISNULL(SUM(c.Total), 0)
FROM Compras c
WHERE c.Estado <> 'Anulada'
  AND ISNULL(c.TipoCompra, 'Contado') <> 'Credito'
  AND c.Fecha >= @Desde
  AND c.Fecha < DATEADD(day, 1, @Hasta)
  AND NOT EXISTS (SELECT 1 FROM Pagos p WHERE p.CompraId = c.CompraId AND p.Monto > 0);",
            "Todas las compras contado tienen pago registrado.",
            "Hay compras contado sin pago registrado.",
            "Revise pagos de compras y conciliación financiera.",
            critico: false);

        // Only TipoCompra exactly 'Credito' is checked, and voided payables do not count.
        AgregarResultadoConsulta(
            connection,
            resultados,
            "Compras crédito",
            "CxP generada",
            desde,
            hasta,
            @"SELECT COUNT(*), ISNULL(SUM(c.Total), 0)
FROM Compras c
WHERE c.Estado <> 'Anulada'
  AND ISNULL(c.TipoCompra, '') = 'Credito'
  AND c.Fecha >= @Desde
  AND c.Fecha < DATEADD(day, 1, @Hasta)
  AND NOT EXISTS (SELECT 1 FROM CuentasPorPagar cxp WHERE cxp.CompraId = c.CompraId AND cxp.Estado <> 'Anulada');",
            "Todas las compras crédito tienen CxP generada.",
            "Hay compras crédito sin cuenta por pagar.",
            "Genere o repare CxP antes de entregar Finanzas.",
            critico: true);
    }

    private void VerificarInventario(SqlConnection connection, DateTime desde, DateTime hasta, List<OperationalFlowCheckModel> resultados)
    {
        // Counts detail lines, not sales. Each line of a non-voided sale needs a Kardex 'Salida'
        // row for the same product whose Referencia is exactly 'Venta #' plus the id, for example
        // 'Venta #57'. Two lines for the same product in one sale are both satisfied by one Kardex
        // row.
        AgregarResultadoConsulta(
            connection,
            resultados,
            "Inventario",
            "Kardex por ventas",
            desde,
            hasta,
            @"SELECT COUNT(*), CAST(0 AS decimal(18,2))
FROM VentaDetalles vd
INNER JOIN Ventas v ON v.VentaId = vd.VentaId
WHERE v.Estado <> 'Anulada'
  AND v.Fecha >= @Desde
  AND v.Fecha < DATEADD(day, 1, @Hasta)
  AND NOT EXISTS
  (
      SELECT 1 FROM Kardex k
      WHERE k.ProductoId = vd.ProductoId
        AND k.TipoMovimiento = 'Salida'
        AND k.Referencia = CONCAT('Venta #', v.VentaId)
  );",
            "Las ventas del rango tienen salida en Kardex.",
            "Hay detalles de venta sin salida en Kardex.",
            "Revise Inventario/Kardex y el descuento de stock al vender.",
            critico: true);

        // Same rule for purchases: an 'Entrada' row for the product referenced as 'Compra #' plus
        // the purchase id.
        AgregarResultadoConsulta(
            connection,
            resultados,
            "Inventario",
            "Kardex por compras",
            desde,
            hasta,
            @"SELECT COUNT(*), CAST(0 AS decimal(18,2))
FROM CompraDetalles cd
INNER JOIN Compras c ON c.CompraId = cd.CompraId
WHERE c.Estado <> 'Anulada'
  AND c.Fecha >= @Desde
  AND c.Fecha < DATEADD(day, 1, @Hasta)
  AND NOT EXISTS
  (
      SELECT 1 FROM Kardex k
      WHERE k.ProductoId = cd.ProductoId
        AND k.TipoMovimiento = 'Entrada'
        AND k.Referencia = CONCAT('Compra #', c.CompraId)
  );",
            "Las compras del rango tienen entrada en Kardex.",
            "Hay detalles de compra sin entrada en Kardex.",
            "Revise Compras/Inventario y entradas automáticas.",
            critico: true);

        // Ignores the range and scans all of Inventario. Monto is the sum of the negative
        // quantities, so it is itself negative.
        AgregarResultadoConsulta(
            connection,
            resultados,
            "Inventario",
            "Existencia negativa",
            desde,
            hasta,
            @"SELECT COUNT(*), ISNULL(SUM(Existencia), 0)
FROM Inventario
WHERE Existencia < 0;",
            "No hay productos con existencia negativa.",
            "Hay productos con existencia negativa.",
            "Corrija inventario antes de declarar el módulo listo.",
            critico: true);

        // A product passes if it has an Inventario row in any branch; only products with none at
        // all are counted, and the result is a warning.
        AgregarResultadoConsulta(
            connection,
            resultados,
            "Inventario",
            "Productos activos sin inventario",
            desde,
            hasta,
            @"SELECT COUNT(*), CAST(0 AS decimal(18,2))
FROM Productos p
WHERE p.Activo = 1
  AND NOT EXISTS (SELECT 1 FROM Inventario i WHERE i.ProductoId = p.ProductoId);",
            "Todos los productos activos tienen registro de inventario.",
            "Hay productos activos sin registro en Inventario.",
            "Cree registros de inventario por sucursal para todos los productos activos.",
            critico: false);

        // The comparison includes equality, so a product with Existencia 5 and Minimo 5 is
        // counted. Monto sums the Existencia of the counted rows.
        AgregarResultadoConsulta(
            connection,
            resultados,
            "Inventario",
            "Productos bajo mínimo",
            desde,
            hasta,
            @"SELECT COUNT(*), ISNULL(SUM(Existencia), 0)
FROM Inventario
WHERE Existencia <= Minimo;",
            "No hay productos bajo mínimo.",
            "Hay productos en mínimo o por debajo del mínimo.",
            "Revise alertas de inventario y reposición.",
            critico: false);
    }

    private void VerificarFinanzas(SqlConnection connection, List<OperationalFlowCheckModel> resultados)
    {
        // A receivable fails if its pending amount is negative, is above the original amount, or
        // has an Estado outside the six listed values. A NULL Estado makes NOT IN unknown, so such
        // a row is not counted.
        AgregarResultadoConsulta(
            connection,
            resultados,
            "Finanzas CxC",
            "Saldos válidos",
            DateTime.Today,
            DateTime.Today,
            @"SELECT COUNT(*), ISNULL(SUM(MontoPendiente), 0)
FROM CuentasPorCobrar
WHERE MontoPendiente < 0
   OR MontoPendiente > MontoOriginal
   OR Estado NOT IN ('Pendiente', 'Parcial', 'Pagado', 'Pagada', 'Anulada', 'Vencido');",
            "Cuentas por cobrar sin saldos fuera de rango.",
            "Hay CxC con saldo inválido o estado no reconocido.",
            "Corrija CxC antes de cerrar Finanzas.",
            critico: true);

        AgregarResultadoConsulta(
            connection,
            resultados,
            "Finanzas CxP",
            "Saldos válidos",
            DateTime.Today,
            DateTime.Today,
            @"SELECT COUNT(*), ISNULL(SUM(MontoPendiente), 0)
FROM CuentasPorPagar
WHERE MontoPendiente < 0
   OR MontoPendiente > MontoOriginal
   OR Estado NOT IN ('Pendiente', 'Parcial', 'Pagado', 'Pagada', 'Anulada', 'Vencido');",
            "Cuentas por pagar sin saldos fuera de rango.",
            "Hay CxP con saldo inválido o estado no reconocido.",
            "Corrija CxP antes de cerrar Finanzas.",
            critico: true);

        // Counts payments linked to neither a sale nor a purchase; Monto is their summed amount.
        AgregarResultadoConsulta(
            connection,
            resultados,
            "Finanzas",
            "Pagos huérfanos",
            DateTime.Today,
            DateTime.Today,
            @"SELECT COUNT(*), ISNULL(SUM(Monto), 0)
FROM Pagos
WHERE VentaId IS NULL AND CompraId IS NULL;",
            "No hay pagos sin venta/compra asociada.",
            "Hay pagos sin documento asociado.",
            "Revise pagos huérfanos antes de cerrar caja/finanzas.",
            critico: false);
    }

    private void VerificarSeguridad(SqlConnection connection, List<OperationalFlowCheckModel> resultados)
    {
        // Only user activity is checked; whether the assigned role is active is not examined.
        AgregarResultadoConsulta(
            connection,
            resultados,
            "Seguridad",
            "Usuarios activos sin rol",
            DateTime.Today,
            DateTime.Today,
            @"SELECT COUNT(*), CAST(0 AS decimal(18,2))
FROM Usuarios u
WHERE u.Activo = 1
  AND NOT EXISTS (SELECT 1 FROM UsuarioRoles ur WHERE ur.UsuarioId = u.UsuarioId);",
            "Todos los usuarios activos tienen rol.",
            "Hay usuarios activos sin rol.",
            "Asigne roles antes de entregar el sistema.",
            critico: true);

        // Only active roles with no RolPermisos row are counted, and the result is a warning.
        AgregarResultadoConsulta(
            connection,
            resultados,
            "Seguridad",
            "Roles activos sin permisos",
            DateTime.Today,
            DateTime.Today,
            @"SELECT COUNT(*), CAST(0 AS decimal(18,2))
FROM Roles r
WHERE r.Activo = 1
  AND NOT EXISTS (SELECT 1 FROM RolPermisos rp WHERE rp.RolId = r.RolId);",
            "Todos los roles activos tienen permisos.",
            "Hay roles activos sin permisos.",
            "Configure permisos por rol antes de entregar.",
            critico: false);
    }

    private void VerificarRrhhNomina(SqlConnection connection, DateTime desde, DateTime hasta, List<OperationalFlowCheckModel> resultados)
    {
        // Runs before the payroll queries and adds its own row even when those queries fail.
        RevisarConteoMinimo(connection, resultados, "Empleados", "RRHH", "Empleados registrados", 1, "Registre empleados para probar RRHH/Nómina.");

        // A payroll is in range when its period overlaps the range at all; for example, one
        // starting before Desde and ending inside the range is included. These conditions compare
        // against @Hasta itself, not the next day.
        AgregarResultadoConsulta(
            connection,
            resultados,
            "Nómina",
            "Nóminas sin detalle",
            desde,
            hasta,
            @"SELECT COUNT(*), ISNULL(SUM(n.TotalNeto), 0)
FROM Nominas n
WHERE n.Estado <> 'Anulada'
  AND n.FechaInicio <= @Hasta
  AND n.FechaFin >= @Desde
  AND NOT EXISTS (SELECT 1 FROM NominaDetalles d WHERE d.NominaId = n.NominaId);",
            "Las nóminas del rango tienen detalle.",
            "Hay nóminas sin detalle.",
            "Regenerar detalle de nómina antes de cierre.",
            critico: true);

        // Uses an absolute tolerance of 0.05. A TotalNeto of 1000.00 against details of 999.97
        // differs by 0.03 and passes, while 999.90 differs by 0.10 and is counted. A payroll with
        // no details is compared against 0, so it is also counted whenever its TotalNeto is above
        // 0.05 in magnitude.
        AgregarResultadoConsulta(
            connection,
            resultados,
            "Nómina",
            "Totales cuadrados",
            desde,
            hasta,
            @"SELECT COUNT(*), ISNULL(SUM(n.TotalNeto), 0)
FROM Nominas n
WHERE n.Estado <> 'Anulada'
  AND n.FechaInicio <= @Hasta
  AND n.FechaFin >= @Desde
  AND ABS(n.TotalNeto - ISNULL((SELECT SUM(d.Neto) FROM NominaDetalles d WHERE d.NominaId = n.NominaId), 0)) > 0.05;",
            "Los totales de nómina cuadran con sus detalles.",
            "Hay nóminas cuyo total neto no cuadra con el detalle.",
            "Recalcule o revise nómina antes de pagar.",
            critico: true);
    }

    private void VerificarReportes(DateTime desde, DateTime hasta, List<OperationalFlowCheckModel> resultados)
    {
        try
        {
            // Success adds an "OK" row whatever the size. Zero indicators still give "OK", with
            // Cantidad 0 and Monto 0.
            var resumen = _reporteService.ObtenerResumenGeneral(desde, hasta);
            resultados.Add(new OperationalFlowCheckModel
            {
                Area = "Reportes",
                Prueba = "Resumen general",
                Estado = "OK",
                Cantidad = resumen.Count,
                Monto = resumen.Sum(x => x.Total),
                Detalle = $"Reporte generado correctamente con {resumen.Count} indicador(es).",
                Recomendacion = "Sin acción requerida."
            });
        }
        catch (Exception ex)
        {
            // Any exception from the report service becomes an "Error" row carrying the exception
            // message.
            resultados.Add(Critico("Reportes", "Resumen general", ex.Message, "Revise el servicio de reportes y las consultas SQL."));
        }
    }

    private void VerificarRutasOperativas(List<OperationalFlowCheckModel> resultados)
    {
        try
        {
            // If this call or reading a path throws, one "Entorno operativo" error replaces all
            // four folder rows.
            RuntimePathService.EnsureEnvironment();

            var rutas = new[]
            {
                RuntimePathService.LogsDirectory,
                RuntimePathService.BackupsDirectory,
                RuntimePathService.ReportsDirectory,
                RuntimePathService.TempDirectory
            };

            foreach (var ruta in rutas)
            {
                // Directory.Exists short-circuits, so no write is attempted on a missing folder.
                // Missing and unwritable folders get the same "Error" message.
                var existe = Directory.Exists(ruta) && PuedeEscribir(ruta);
                // The test name is the last path segment returned by Path.GetFileName, while the
                // detail text shows the full path.
                resultados.Add(existe
                    ? Ok("Rutas", Path.GetFileName(ruta), $"Ruta disponible: {ruta}", "Sin acción requerida.")
                    : Critico("Rutas", Path.GetFileName(ruta), $"No se puede escribir en: {ruta}", "Revise permisos de ProgramData/instalación."));
            }
        }
        catch (Exception ex)
        {
            resultados.Add(Critico("Rutas", "Entorno operativo", ex.Message, "Revise permisos de ProgramData."));
        }
    }

    private void VerificarColumna(SqlConnection connection, List<OperationalFlowCheckModel> resultados, string tabla, string columna, string area, string recomendacion)
    {
        // Adds no row when the table is absent, because the structure check already reported it as
        // an "Error".
        if (!TablaExiste(connection, tabla))
        {
            return;
        }

        var existe = ColumnaExiste(connection, tabla, columna);
        resultados.Add(existe
            ? Ok(area, $"Columna {tabla}.{columna}", "Columna disponible.", "Sin acción requerida.")
            : Critico(area, $"Columna {tabla}.{columna}", "La columna requerida no existe.", recomendacion));
    }

    private void RevisarConteoMinimo(SqlConnection connection, List<OperationalFlowCheckModel> resultados, string tabla, string area, string prueba, int minimo, string recomendacion)
    {
        // Unlike VerificarColumna, a missing table here adds its own "Error" row.
        if (!TablaExiste(connection, tabla))
        {
            resultados.Add(Critico(area, prueba, $"No existe la tabla {tabla}.", "Ejecute actualizaciones SQL."));
            return;
        }

        var total = Contar(connection, tabla);
        // With a minimum of 1, as every caller passes, zero rows gives a warning, not an "Error".
        resultados.Add(total >= minimo
            ? Ok(area, prueba, $"Registros encontrados: {total:N0}.", "Sin acción requerida.")
            : Advertencia(area, prueba, $"No hay datos suficientes. Registros encontrados: {total:N0}.", recomendacion));
    }

    /// <summary>
    /// The SQL must return one row whose first column is a count and whose second is an amount; the
    /// count decides the outcome.
    /// </summary>
    private void AgregarResultadoConsulta(
        SqlConnection connection,
        List<OperationalFlowCheckModel> resultados,
        string area,
        string prueba,
        DateTime desde,
        DateTime hasta,
        string sql,
        string detalleSinProblemas,
        string detalleConProblemas,
        string recomendacionConProblemas,
        bool critico)
    {
        try
        {
            using var cmd = new SqlCommand(sql, connection);
            // The timeout is 90 seconds. A timeout raises an exception, which the catch below
            // turns into an "Error" row.
            cmd.CommandTimeout = 90;
            // Both parameters are always added, even when the query text does not use them.
            cmd.Parameters.AddWithValue("@Desde", desde.Date);
            cmd.Parameters.AddWithValue("@Hasta", hasta.Date);

            using var reader = cmd.ExecuteReader();
            // Each query is an aggregate without GROUP BY, so it returns exactly one row even over
            // empty tables.
            reader.Read();

            // NULL becomes 0, and Convert accepts whichever numeric type the provider returns for
            // either column.
            var cantidad = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
            var monto = reader.IsDBNull(1) ? 0m : Convert.ToDecimal(reader.GetValue(1));

            // A zero count gives "OK" and leaves Cantidad and Monto at their defaults. A non-zero
            // count gives "Error" or "Advertencia" according to critico, with the count shown as
            // N0. The amount is formatted by a new RegionalProfileService for each such row.
            resultados.Add(cantidad == 0
                ? Ok(area, prueba, detalleSinProblemas, "Sin acción requerida.")
                : new OperationalFlowCheckModel
                {
                    Area = area,
                    Prueba = prueba,
                    Estado = critico ? "Error" : "Advertencia",
                    Cantidad = cantidad,
                    Monto = monto,
                    Detalle = $"{detalleConProblemas} Cantidad: {cantidad:N0}. Monto: {new RegionalProfileService().FormatearMoneda(monto)}.",
                    Recomendacion = recomendacionConProblemas
                });
        }
        catch (Exception ex)
        {
            // A missing table or column, or a timeout, becomes an "Error" here even for checks
            // marked non-critical.
            resultados.Add(Critico(area, prueba, ex.Message, "Verifique que la estructura SQL esté actualizada."));
        }
    }

    /// <summary>
    /// Looks only in the dbo schema, so a table in another schema is reported as missing. The name
    /// is compared under the database's collation.
    /// </summary>
    private bool TablaExiste(SqlConnection connection, string tabla)
    {
        using var cmd = new SqlCommand(
            @"SELECT COUNT(1)
              FROM INFORMATION_SCHEMA.TABLES
              WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = @Tabla;",
            connection);
        cmd.Parameters.AddWithValue("@Tabla", tabla);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Same dbo-only lookup, matching both the table name and the column name.
    /// </summary>
    private bool ColumnaExiste(SqlConnection connection, string tabla, string columna)
    {
        using var cmd = new SqlCommand(
            @"SELECT COUNT(1)
              FROM INFORMATION_SCHEMA.COLUMNS
              WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = @Tabla AND COLUMN_NAME = @Columna;",
            connection);
        cmd.Parameters.AddWithValue("@Tabla", tabla);
        cmd.Parameters.AddWithValue("@Columna", columna);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    private int Contar(SqlConnection connection, string tabla)
    {
        // The name goes inside brackets with any ']' doubled, so it stays one quoted identifier;
        // the table is always read from dbo.
        using var cmd = new SqlCommand($"SELECT COUNT(1) FROM dbo.[{tabla.Replace("]", "]]" )}];", connection);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Probes writability by creating and then deleting a file. The "N" GUID format gives 32 hex
    /// digits without hyphens, so concurrent probes use different names.
    /// </summary>
    private bool PuedeEscribir(string directory)
    {
        try
        {
            var archivo = Path.Combine(directory, $"selnolia_write_test_{Guid.NewGuid():N}.tmp");
            File.WriteAllText(archivo, "SELNOLIA WRITE TEST");
            File.Delete(archivo);
            return true;
        }
        catch
        {
            // Any exception, whether from the write or the delete, reports the folder as not
            // writable.
            return false;
        }
    }

    /// <summary>
    /// Ok, Advertencia and Critico build the same shape and leave Cantidad and Monto at their
    /// defaults.
    /// </summary>
    private static OperationalFlowCheckModel Ok(string area, string prueba, string detalle, string recomendacion)
    {
        return new OperationalFlowCheckModel
        {
            Area = area,
            Prueba = prueba,
            Estado = "OK",
            Detalle = detalle,
            Recomendacion = recomendacion
        };
    }

    private static OperationalFlowCheckModel Advertencia(string area, string prueba, string detalle, string recomendacion)
    {
        return new OperationalFlowCheckModel
        {
            Area = area,
            Prueba = prueba,
            Estado = "Advertencia",
            Detalle = detalle,
            Recomendacion = recomendacion
        };
    }

    /// <summary>
    /// Uses the same "Error" state that AgregarResultadoConsulta gives to critical problem rows.
    /// </summary>
    private static OperationalFlowCheckModel Critico(string area, string prueba, string detalle, string recomendacion)
    {
        return new OperationalFlowCheckModel
        {
            Area = area,
            Prueba = prueba,
            Estado = "Error",
            Detalle = detalle,
            Recomendacion = recomendacion
        };
    }
}
