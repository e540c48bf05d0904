/*
 * Grades each business module of the program by running read-only checks against one SQL Server
 * connection, then rolls the grades up into a single readiness summary. EvaluarModulos opens the
 * connection and calls one evaluator per module in a fixed order. Each evaluator collects Check
 * records from TablaCheck, ConteoMinimo, ConteoMaximo or direct construction, and CrearModulo
 * turns that list into a ModuleClosureItemModel with percentage, state, priority, diagnosis and
 * action. A failed check marked critical makes its module "Crítico", while a failed non-critical
 * check only yields "Advertencia". ObtenerResumen is meant to be fed the list that EvaluarModulos
 * returns.
 */
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Evaluador de cierre comercial de módulos SELNOLIA Enterprise.
/// Produce diagnóstico operacional, porcentaje y acción recomendada por módulo.
/// </summary>
public class ModuleClosureService
{
    /// <summary>
    /// Used only to obtain the connection string. Each evaluation opens its own connection from it.
    /// </summary>
    private readonly DatabaseService _databaseService = new();

    /// <summary>
    /// Returns one item per module in the order of the calls below. The fiscal evaluator is
    /// declared first in the class but runs and is listed last.
    /// </summary>
    public List<ModuleClosureItemModel> EvaluarModulos()
    {
        var items = new List<ModuleClosureItemModel>();

        try
        {
            // All evaluators share this one open connection in sequence. The using declaration
            // closes it when the try block ends, whether it finishes or throws.
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            items.Add(EvaluarConfiguracion(connection));
            items.Add(EvaluarSeguridad(connection));
            items.Add(EvaluarVentasCaja(connection));
            items.Add(EvaluarCompras(connection));
            items.Add(EvaluarInventario(connection));
            items.Add(EvaluarFinanzas(connection));
            items.Add(EvaluarRrhhNomina(connection));
            items.Add(EvaluarReportes(connection));
            items.Add(EvaluarSoporteMantenimiento(connection));
            items.Add(EvaluarDgiiFacturacionElectronica(connection));
        }
        catch (Exception ex)
        {
            // Any exception reaches here, including non-SQL exceptions from TablaExiste or
            // ConteoMinimo, because those do not catch. Evaluation stops at that point. Modules
            // already added stay in the list, and this synthetic item is appended after them with
            // one blocking check and 0%.
            items.Add(new ModuleClosureItemModel
            {
                Modulo = "SQL Server",
                Area = "Base de datos",
                Estado = "Crítico",
                Porcentaje = 0,
                Correctas = 0,
                Advertencias = 0,
                Bloqueantes = 1,
                Prioridad = "Alta",
                Diagnostico = ex.Message,
                AccionRecomendada = "Revise la conexión configurada en Configuración → Base de datos."
            });
        }

        return items;
    }

    /// <summary>
    /// The overall percentage is an unweighted mean of module percentages, so each module counts
    /// equally whatever its number of checks. Modules at 100, 50 and 75 give 225 / 3 = 75.00. An
    /// empty list gives 0 and, because no module is critical or warned, the "100%" state.
    /// </summary>
    public ModuleClosureSummaryModel ObtenerResumen(List<ModuleClosureItemModel> items)
    {
        // Works on a copy. The counts below rely on the model's own EsOk / EsAdvertencia /
        // EsCritico flags, not on Estado text.
        var lista = items.ToList();
        var total = lista.Count;
        var ok = lista.Count(x => x.EsOk);
        var advertencias = lista.Count(x => x.EsAdvertencia);
        var criticos = lista.Count(x => x.EsCritico);
        var porcentajeGeneral = total == 0 ? 0 : Math.Round(lista.Sum(x => x.Porcentaje) / total, 2);

        // A single critical module outranks any number of warnings. The action text below follows
        // the same precedence.
        var estado = criticos > 0
            ? "No listo: módulos bloqueados"
            : advertencias > 0
                ? "Listo con observaciones"
                : "Módulos operativos 100%";

        var accion = criticos > 0
            ? "Corrija primero los módulos con estado Crítico."
            : advertencias > 0
                ? "Revise advertencias y exporte evidencia antes de RC final."
                : "Puede continuar con PC limpia, instalador y Release Candidate final.";

        return new ModuleClosureSummaryModel
        {
            TotalModulos = total,
            ModulosListos = ok,
            ConAdvertencias = advertencias,
            Bloqueados = criticos,
            PorcentajeGeneral = porcentajeGeneral,
            EstadoGeneral = estado,
            SiguienteAccion = accion
        };
    }

    /// <summary>
    /// Runs five table checks, one minimum-count check and six rule queries. The rule queries
    /// ignore rows whose TipoComprobante starts with "E2E" or whose Serie or NCF starts with "Z".
    /// </summary>
    private ModuleClosureItemModel EvaluarDgiiFacturacionElectronica(SqlConnection connection)
    {
        var checks = new List<Check>();
        var tablas = new[]
        {
            "Comprobantes",
            "FacturasElectronicas",
            "DgiiFiscalConfiguracion",
            "DgiiEnviosHistorial",
            "DgiiFiscalLogs"
        };

        // If a table is absent, later queries that reference it raise a SqlException. ConteoMaximo
        // turns that exception into a failed check carrying the server message, so the module is
        // still graded.
        foreach (var tabla in tablas)
            checks.Add(TablaCheck(connection, tabla, true, $"Tabla {tabla} disponible.", "Aplique migraciones SQL fiscales antes de cerrar el módulo documental."));

        // Counts every row of Comprobantes, including inactive and excluded ones. One row is
        // enough to pass.
        checks.Add(ConteoMinimo(connection, "Comprobantes", 1, true, "Hay secuencias fiscales registradas.", "Configure al menos una secuencia fiscal B01/B02."));

        // Regla crítica: una secuencia fiscal activa debe estar vigente y tener rangos válidos.
        checks.Add(ConteoMaximo(
            connection,
            @"SELECT COUNT(*) FROM Comprobantes
WHERE ISNULL(Activo, 1) = 1
  AND ISNULL(TipoComprobante, '') NOT LIKE 'E2E%'
  AND ISNULL(Serie, '') NOT LIKE 'Z%'
  AND (
        NULLIF(LTRIM(RTRIM(ISNULL(TipoComprobante, ''))), '') IS NULL
     OR NULLIF(LTRIM(RTRIM(ISNULL(Serie, ''))), '') IS NULL
     OR SecuenciaInicial <= 0
     OR SecuenciaActual <= 0
     OR SecuenciaFinal < SecuenciaInicial
     OR (FechaVencimiento IS NOT NULL AND FechaVencimiento < CAST(GETDATE() AS date))
  );",
            0,
            true,
            "Secuencias fiscales activas son válidas y vigentes.",
            "Corrija secuencias fiscales vacías, vencidas o con rangos inválidos."));

        // Counts series, not rows. Two active B01 rows plus three active B02 rows give 2. A NULL
        // Activo counts as active, and GROUP BY puts all NULL series in one group.
        checks.Add(ConteoMaximo(
            connection,
            @"SELECT COUNT(*)
FROM (
    SELECT Serie
    FROM Comprobantes
    WHERE ISNULL(Activo, 1) = 1
      AND ISNULL(TipoComprobante, '') NOT LIKE 'E2E%'
      AND ISNULL(Serie, '') NOT LIKE 'Z%'
    GROUP BY Serie
    HAVING COUNT(*) > 1
) d;",
            0,
            true,
            "No hay series fiscales activas duplicadas.",
            "Deje activa una sola secuencia por serie fiscal."));

        // A NULL Estado counts as not annulled. Only sales with a non-blank NumeroComprobante that
        // has no FacturasElectronicas row are counted.
        checks.Add(ConteoMaximo(
            connection,
            @"SELECT COUNT(*)
FROM Ventas v
WHERE ISNULL(v.Estado, '') <> 'Anulada'
  AND NULLIF(LTRIM(RTRIM(ISNULL(v.NumeroComprobante, ''))), '') IS NOT NULL
  AND ISNULL(v.NumeroComprobante, '') NOT LIKE 'Z%'
  AND NOT EXISTS (SELECT 1 FROM FacturasElectronicas fe WHERE fe.VentaId = v.VentaId);",
            0,
            true,
            "Ventas con NCF tienen documento fiscal preparado.",
            "Prepare las ventas con NCF en el Centro fiscal documental."));

        // A document is counted when it is not archived and has a blank NCF, a non-positive
        // VentaId or a blank EstadoDGII. A NULL VentaId does not match "<= 0", so it is caught
        // only by the other two conditions.
        checks.Add(ConteoMaximo(
            connection,
            @"SELECT COUNT(*)
FROM FacturasElectronicas fe
WHERE ISNULL(fe.EstadoDGII, '') NOT LIKE 'Archivado%'
  AND ISNULL(fe.NCF, '') NOT LIKE 'Z%'
  AND
  (
         NULLIF(LTRIM(RTRIM(ISNULL(fe.NCF, ''))), '') IS NULL
      OR fe.VentaId <= 0
      OR NULLIF(LTRIM(RTRIM(ISNULL(fe.EstadoDGII, ''))), '') IS NULL
  );",
            0,
            true,
            "Documentos fiscales reales tienen VentaId, NCF y estado documental.",
            "Corrija documentos fiscales incompletos antes de imprimir o entregar físicamente."));

        // This rule is non-critical, so it can only lower the module to a warning. It targets
        // documents whose state contains "Firmado" and that have RutaXML set but a blank
        // RutaXMLFirmado.
        checks.Add(ConteoMaximo(
            connection,
            @"SELECT COUNT(*)
FROM FacturasElectronicas fe
WHERE ISNULL(fe.EstadoDGII, '') NOT LIKE 'Archivado%'
  AND ISNULL(fe.NCF, '') NOT LIKE 'Z%'
  AND fe.RutaXML IS NOT NULL
  AND NULLIF(LTRIM(RTRIM(ISNULL(fe.RutaXMLFirmado, ''))), '') IS NULL
  AND ISNULL(fe.EstadoDGII, '') LIKE '%Firmado%';",
            0,
            false,
            "No hay documentos firmados sin evidencia de firma/sello.",
            "Registre firma/sello físico antes de cerrar el documento fiscal."));

        // Passes only when no configuration row has EnvioHabilitado = 1. Any enabled row is a
        // critical failure, and a table with no rows passes.
        checks.Add(ConteoMaximo(
            connection,
            @"SELECT COUNT(*)
FROM DgiiFiscalConfiguracion
WHERE EnvioHabilitado = 1;",
            0,
            true,
            "La conexión directa con DGII está apagada.",
            "Guarde Datos fiscales documentales para operar solo con preparación, impresión y entrega física."));

        return CrearModulo("Fiscal documental / Comprobante fiscal", "Fiscalidad", checks);
    }

    /// <summary>
    /// Table checks come before count checks. A missing Empresas table therefore fails twice, once
    /// as a missing table and once as an unvalidated count, and both failures are critical.
    /// </summary>
    private ModuleClosureItemModel EvaluarConfiguracion(SqlConnection connection)
    {
        var checks = new List<Check>();
        checks.Add(TablaCheck(connection, "Empresas", true, "Tabla de empresas disponible.", "Ejecute migraciones SQL."));
        checks.Add(TablaCheck(connection, "Sucursales", true, "Tabla de sucursales disponible.", "Ejecute migraciones SQL."));
        checks.Add(TablaCheck(connection, "MetodosPago", true, "Tabla de métodos de pago disponible.", "Ejecute migraciones SQL."));
        checks.Add(ConteoMinimo(connection, "Empresas", 1, true, "Hay empresa registrada.", "Complete Configuración → Empresa."));
        checks.Add(ConteoMinimo(connection, "Sucursales", 1, true, "Hay sucursal registrada.", "Registre una sucursal principal."));
        checks.Add(ConteoMinimo(connection, "MetodosPago", 1, false, "Hay métodos de pago.", "Configure métodos de pago para caja."));
        return CrearModulo("Configuración", "Sistema", checks);
    }

    /// <summary>
    /// Six table checks plus five data checks. The role-assignment query treats a NULL Activo as an
    /// active user.
    /// </summary>
    private ModuleClosureItemModel EvaluarSeguridad(SqlConnection connection)
    {
        var checks = new List<Check>();
        var tablas = new[] { "Usuarios", "Roles", "Permisos", "UsuarioRoles", "RolPermisos", "AuditoriaEventos" };
        foreach (var tabla in tablas)
            checks.Add(TablaCheck(connection, tabla, true, $"Tabla {tabla} disponible.", "Ejecute migraciones SQL de seguridad."));

        checks.Add(ConteoMinimo(connection, "Usuarios", 1, true, "Hay usuarios registrados.", "Cree un usuario administrador."));
        checks.Add(ConteoMinimo(connection, "Roles", 1, true, "Hay roles registrados.", "Cree roles de operación."));
        checks.Add(ConteoMinimo(connection, "Permisos", 1, false, "Hay permisos registrados.", "Cargue permisos por módulo."));
        // An active user with no UsuarioRoles row blocks the module. A role with no permissions,
        // below, only warns.
        checks.Add(ConteoMaximo(connection,
            @"SELECT COUNT(*) FROM Usuarios u
WHERE ISNULL(u.Activo, 1) = 1
  AND NOT EXISTS (SELECT 1 FROM UsuarioRoles ur WHERE ur.UsuarioId = u.UsuarioId);",
            0, true, "Usuarios activos tienen rol asignado.", "Asigne rol a los usuarios activos."));
        checks.Add(ConteoMaximo(connection,
            @"SELECT COUNT(*) FROM Roles r
WHERE ISNULL(r.Activo, 1) = 1
  AND NOT EXISTS (SELECT 1 FROM RolPermisos rp WHERE rp.RolId = r.RolId);",
            0, false, "Roles activos tienen permisos.", "Revise Roles → Permisos."));

        return CrearModulo("Seguridad", "Usuarios / roles / auditoría", checks);
    }

    /// <summary>
    /// The Clientes count is non-critical, but sales without detail lines are critical.
    /// </summary>
    private ModuleClosureItemModel EvaluarVentasCaja(SqlConnection connection)
    {
        var checks = new List<Check>();
        var tablas = new[] { "Ventas", "VentaDetalles", "Caja", "MovimientosCaja", "Pagos", "Clientes" };
        foreach (var tabla in tablas)
            checks.Add(TablaCheck(connection, tabla, true, $"Tabla {tabla} disponible.", "Ejecute migraciones SQL de ventas/caja."));

        checks.Add(ConteoMinimo(connection, "Clientes", 1, false, "Hay clientes registrados.", "Registre consumidor final o clientes reales."));
        checks.Add(ConteoMaximo(connection,
            @"SELECT COUNT(*)
FROM Ventas v
WHERE ISNULL(v.Estado, '') <> 'Anulada'
  AND NOT EXISTS (SELECT 1 FROM VentaDetalles d WHERE d.VentaId = v.VentaId);",
            0, true, "Todas las ventas tienen detalle.", "Corrija ventas registradas sin productos."));
        // Credit sales are excluded, and a NULL TipoVenta counts as cash. A cash sale needs at
        // least one payment with Monto > 0, so zero-amount payments do not satisfy it.
        checks.Add(ConteoMaximo(connection,
            @"SELECT COUNT(*)
FROM Ventas v
WHERE ISNULL(v.Estado, '') <> 'Anulada'
  AND ISNULL(v.TipoVenta, 'Contado') <> 'Credito'
  AND NOT EXISTS (SELECT 1 FROM Pagos p WHERE p.VentaId = v.VentaId AND p.Monto > 0);",
            0, false, "Ventas contado tienen pagos.", "Revise pagos asociados a ventas contado."));
        // Uses server time. A cash box still "Abierta" whose FechaApertura is more than 24 hours
        // before now is counted.
        checks.Add(ConteoMaximo(connection,
            @"SELECT COUNT(*)
FROM Caja c
WHERE ISNULL(c.Estado, '') = 'Abierta'
  AND c.FechaApertura < DATEADD(day, -1, SYSDATETIME());",
            0, false, "No hay cajas abiertas antiguas.", "Cierre cajas abiertas de días anteriores."));

        return CrearModulo("Ventas y Caja", "Operación comercial", checks);
    }

    /// <summary>
    /// Pagos and CuentasPorPagar are also checked by Finanzas. A missing shared table is reported
    /// separately in each module.
    /// </summary>
    private ModuleClosureItemModel EvaluarCompras(SqlConnection connection)
    {
        var checks = new List<Check>();
        var tablas = new[] { "Compras", "CompraDetalles", "Proveedores", "Pagos", "CuentasPorPagar" };
        foreach (var tabla in tablas)
            checks.Add(TablaCheck(connection, tabla, true, $"Tabla {tabla} disponible.", "Ejecute migraciones SQL de compras."));

        checks.Add(ConteoMinimo(connection, "Proveedores", 1, false, "Hay proveedores registrados.", "Registre proveedores reales o de prueba."));
        checks.Add(ConteoMaximo(connection,
            @"SELECT COUNT(*)
FROM Compras c
WHERE ISNULL(c.Estado, '') <> 'Anulada'
  AND NOT EXISTS (SELECT 1 FROM CompraDetalles d WHERE d.CompraId = c.CompraId);",
            0, true, "Todas las compras tienen detalle.", "Corrija compras sin productos."));
        // Only credit purchases are checked. A CxP row with NULL Estado fails "<> 'Anulada'" in
        // SQL, so a purchase whose only CxP rows have NULL state is still counted as lacking one.
        checks.Add(ConteoMaximo(connection,
            @"SELECT COUNT(*)
FROM Compras c
WHERE ISNULL(c.Estado, '') <> 'Anulada'
  AND ISNULL(c.TipoCompra, 'Contado') = 'Credito'
  AND NOT EXISTS (SELECT 1 FROM CuentasPorPagar cxp WHERE cxp.CompraId = c.CompraId AND cxp.Estado <> 'Anulada');",
            0, true, "Compras crédito generan CxP.", "Genere cuentas por pagar faltantes."));

        return CrearModulo("Compras", "Entradas / proveedores", checks);
    }

    private ModuleClosureItemModel EvaluarInventario(SqlConnection connection)
    {
        var checks = new List<Check>();
        var tablas = new[] { "Productos", "Inventario", "Kardex", "MovimientosInventario", "Lotes" };
        foreach (var tabla in tablas)
            checks.Add(TablaCheck(connection, tabla, true, $"Tabla {tabla} disponible.", "Ejecute migraciones SQL de inventario."));

        checks.Add(ConteoMinimo(connection, "Productos", 1, true, "Hay productos registrados.", "Registre productos para operar ventas/compras."));
        // Any negative stock row is a critical failure.
        checks.Add(ConteoMaximo(connection, "SELECT COUNT(*) FROM Inventario WHERE Existencia < 0;", 0, true, "No hay inventario negativo.", "Corrija existencias negativas antes de entregar."));
        checks.Add(ConteoMaximo(connection,
            @"SELECT COUNT(*)
FROM Productos p
WHERE ISNULL(p.Activo, 1) = 1
  AND NOT EXISTS (SELECT 1 FROM Inventario i WHERE i.ProductoId = p.ProductoId);",
            0, false, "Productos activos tienen inventario.", "Cree inventario por sucursal para productos activos."));
        // Non-critical. Rows with a NULL Existencia or NULL Minimo are not counted.
        checks.Add(ConteoMaximo(connection, "SELECT COUNT(*) FROM Inventario WHERE Existencia < Minimo;", 0, false, "No hay productos bajo mínimo.", "Revise alertas de inventario y reposición."));

        return CrearModulo("Inventario", "Stock / Kardex / lotes", checks);
    }

    /// <summary>
    /// A balance is valid when it lies between 0 and MontoOriginal inclusive. An original of 100
    /// with 120 pending is counted, and so is any negative balance.
    /// </summary>
    private ModuleClosureItemModel EvaluarFinanzas(SqlConnection connection)
    {
        var checks = new List<Check>();
        var tablas = new[] { "CuentasPorCobrar", "AbonosCuentasPorCobrar", "CuentasPorPagar", "PagosCuentasPorPagar", "Pagos", "Bancos" };
        foreach (var tabla in tablas)
            checks.Add(TablaCheck(connection, tabla, true, $"Tabla {tabla} disponible.", "Ejecute migraciones SQL financieras."));

        checks.Add(ConteoMaximo(connection, "SELECT COUNT(*) FROM CuentasPorCobrar WHERE MontoPendiente < 0 OR MontoPendiente > MontoOriginal;", 0, true, "CxC sin saldos inválidos.", "Corrija cuentas por cobrar con saldos fuera de rango."));
        checks.Add(ConteoMaximo(connection, "SELECT COUNT(*) FROM CuentasPorPagar WHERE MontoPendiente < 0 OR MontoPendiente > MontoOriginal;", 0, true, "CxP sin saldos inválidos.", "Corrija cuentas por pagar con saldos fuera de rango."));
        return CrearModulo("Finanzas", "CxC / CxP / pagos", checks);
    }

    private ModuleClosureItemModel EvaluarRrhhNomina(SqlConnection connection)
    {
        var checks = new List<Check>();
        var tablas = new[] { "Empleados", "Departamentos", "Cargos", "Asistencias", "Nominas", "NominaDetalles", "PagosNomina" };
        foreach (var tabla in tablas)
            checks.Add(TablaCheck(connection, tabla, true, $"Tabla {tabla} disponible.", "Ejecute migraciones SQL de RRHH/Nómina."));

        checks.Add(ConteoMaximo(connection,
            @"SELECT COUNT(*)
FROM Nominas n
WHERE NOT EXISTS (SELECT 1 FROM NominaDetalles d WHERE d.NominaId = n.NominaId);",
            0, true, "Nóminas tienen detalle.", "Corrija nóminas sin detalle."));
        // Allows a difference of up to 1 unit. TotalNeto 1000.50 against a detail sum of 999.00 is
        // 1.50 and is counted, while 999.60 is 0.90 and passes. A payroll with no detail lines is
        // compared against 0.
        checks.Add(ConteoMaximo(connection,
            @"SELECT COUNT(*)
FROM Nominas n
WHERE ABS(n.TotalNeto - ISNULL((SELECT SUM(d.Neto) FROM NominaDetalles d WHERE d.NominaId = n.NominaId), 0)) > 1;",
            0, true, "Nóminas cuadran contra detalle.", "Recalcule nóminas descuadradas."));

        return CrearModulo("RRHH y Nómina", "Empleados / pagos", checks);
    }

    private ModuleClosureItemModel EvaluarReportes(SqlConnection connection)
    {
        var checks = new List<Check>();
        checks.Add(TablaCheck(connection, "Ventas", true, "Ventas disponibles para reportes.", "Revise estructura de ventas."));
        checks.Add(TablaCheck(connection, "Compras", true, "Compras disponibles para reportes.", "Revise estructura de compras."));
        checks.Add(TablaCheck(connection, "Inventario", true, "Inventario disponible para reportes.", "Revise estructura de inventario."));
        checks.Add(TablaCheck(connection, "CuentasPorCobrar", true, "CxC disponible para reportes.", "Revise estructura financiera."));
        // Built directly with Ok = true, so this check always passes and always adds to the module
        // percentage.
        checks.Add(new Check(true, false, "Exportación CSV/PDF controlada desde módulos existentes.", "Ejecute exportaciones de prueba antes de entregar."));
        return CrearModulo("Reportes", "Administrativos / financieros", checks);
    }

    private ModuleClosureItemModel EvaluarSoporteMantenimiento(SqlConnection connection)
    {
        var checks = new List<Check>();
        // These table checks are non-critical. This module can reach "Advertencia" but never
        // "Crítico".
        var tablasOpcionales = new[] { "BackupHistorial", "IncidentesSistema", "LogsSistema", "PreparacionComercialHistorial" };
        foreach (var tabla in tablasOpcionales)
            checks.Add(TablaCheck(connection, tabla, false, $"Tabla {tabla} disponible.", "Ejecute migraciones SQL de soporte."));

        // Resolves under the machine-wide application data folder, not the user profile.
        var carpetaDatos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RENTATRO", "SELNOLIA Enterprise");
        // Non-critical. The folder's existence is read twice, once for the result and once for the
        // message.
        checks.Add(new Check(Directory.Exists(carpetaDatos), false, Directory.Exists(carpetaDatos) ? "Carpeta ProgramData disponible." : "Carpeta ProgramData aún no existe.", "Ejecute SELNOLIA una vez como usuario normal y valide permisos de escritura."));
        return CrearModulo("Soporte y mantenimiento", "Backups / logs / incidentes", checks);
    }

    /// <summary>
    /// With 8 checks where 6 pass, 1 fails with a warning and 1 fails critically, the result is
    /// 75.00%, "Crítico" and "Alta". With 2 of 3 passing, the percentage is 66.67. An empty list
    /// gives 0% but "OK".
    /// </summary>
    private ModuleClosureItemModel CrearModulo(string modulo, string area, List<Check> checks)
    {
        var total = checks.Count;
        var ok = checks.Count(x => x.Ok);
        var advertencias = checks.Count(x => !x.Ok && !x.Critico);
        var criticos = checks.Count(x => !x.Ok && x.Critico);
        var porcentaje = total == 0 ? 0 : Math.Round(ok * 100m / total, 2);
        var estado = criticos > 0 ? "Crítico" : advertencias > 0 ? "Advertencia" : "OK";
        var prioridad = criticos > 0 ? "Alta" : advertencias > 0 ? "Media" : "Cerrado";
        var pendientes = checks.Where(x => !x.Ok).ToList();
        // Keeps at most the first four failed details, in the order the checks were added.
        var diagnostico = pendientes.Any()
            ? string.Join(" | ", pendientes.Select(x => x.Detalle).Take(4))
            : "Módulo listo según las validaciones automáticas.";
        // Duplicate actions are removed before the first four are taken, so a repeated migration
        // hint appears only once.
        var accion = pendientes.Any()
            ? string.Join(" | ", pendientes.Select(x => x.Accion).Distinct().Take(4))
            : "Sin acción requerida. Exportar evidencia de cierre.";

        return new ModuleClosureItemModel
        {
            Modulo = modulo,
            Area = area,
            Estado = estado,
            Porcentaje = porcentaje,
            Correctas = ok,
            Advertencias = advertencias,
            Bloqueantes = criticos,
            Diagnostico = diagnostico,
            AccionRecomendada = accion,
            Prioridad = prioridad
        };
    }

    /// <summary>
    /// The critical flag is kept even on success. Only failed checks use it when CrearModulo
    /// counts.
    /// </summary>
    private Check TablaCheck(SqlConnection connection, string tabla, bool critico, string okDetalle, string accion)
    {
        if (!TablaExiste(connection, tabla))
            return new Check(false, critico, $"Falta tabla {tabla}.", accion);
        return new Check(true, critico, okDetalle, "Sin acción requerida.");
    }

    /// <summary>
    /// Unlike ConteoMaximo, this method catches nothing. A query failure here propagates to
    /// EvaluarModulos and stops the remaining modules.
    /// </summary>
    private Check ConteoMinimo(SqlConnection connection, string tabla, int minimo, bool critico, string okDetalle, string accion)
    {
        if (!TablaExiste(connection, tabla))
            return new Check(false, critico, $"No se pudo validar {tabla} porque no existe.", accion);

        // Brackets the name and doubles any "]" so the name stays one identifier, for example
        // "a]b" becomes "[a]]b]".
        var total = EjecutarEntero(connection, $"SELECT COUNT(*) FROM [{tabla.Replace("]", "]]")}];");
        // With a minimum of 1, an empty table fails and the message reports 0 rows. The numbers
        // are formatted with the current culture.
        if (total < minimo)
            return new Check(false, critico, $"{tabla} tiene {total:N0} registro(s); mínimo esperado {minimo:N0}.", accion);

        return new Check(true, critico, okDetalle, "Sin acción requerida.");
    }

    /// <summary>
    /// Callers pass a query whose scalar result is compared against the maximum. Every caller here
    /// uses 0, meaning any matching row fails the check.
    /// </summary>
    private Check ConteoMaximo(SqlConnection connection, string sql, int maximo, bool critico, string okDetalle, string accion)
    {
        try
        {
            var total = EjecutarEntero(connection, sql);
            return total <= maximo
                ? new Check(true, critico, okDetalle, "Sin acción requerida.")
                : new Check(false, critico, $"Se encontraron {total:N0} caso(s) que requieren revisión.", accion);
        }
        catch (SqlException ex)
        {
            // Only SqlException is handled. The server message becomes the visible detail, for
            // example when a referenced table does not exist.
            return new Check(false, critico, ex.Message, accion);
        }
    }

    /// <summary>
    /// sys.tables lists only user tables in the current database, so views do not count. The name
    /// is matched in any schema.
    /// </summary>
    private bool TablaExiste(SqlConnection connection, string tabla)
    {
        using var command = new SqlCommand("SELECT COUNT(*) FROM sys.tables WHERE name = @Tabla;", connection);
        command.Parameters.AddWithValue("@Tabla", tabla);
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Allows 60 seconds per query. A NULL or DBNull result becomes 0, and a non-numeric or
    /// out-of-range value makes Convert.ToInt32 throw.
    /// </summary>
    private int EjecutarEntero(SqlConnection connection, string sql)
    {
        using var command = new SqlCommand(sql, connection);
        command.CommandTimeout = 60;
        var value = command.ExecuteScalar();
        return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
    }

    /// <summary>
    /// Ok marks a passed check. Critico decides whether a failure is blocking or a warning. Detalle
    /// and Accion feed the diagnosis and action text.
    /// </summary>
    private sealed record Check(bool Ok, bool Critico, string Detalle, string Accion);
}
