/*
 * Runs a fixed set of SQL Server count queries against the application database, turns each count
 * into a graded validation item, and then summarises those items into an overall readiness
 * verdict. Evaluar opens one connection and walks the rules from CrearReglas in order. It hands
 * each rule to EvaluarRegla, which runs the query through EjecutarConteoSeguro and maps a count of
 * zero to Correcto and any other count to Crítico or Advertencia according to the rule's priority.
 * Callers pass the resulting list to ObtenerResumen to get totals, a percentage and the next
 * recommended step.
 */
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public class FormValidationAuditService
{
    /// <summary>
    /// Each Evaluar call reads the connection string from this instance and opens a new connection;
    /// no other state is kept between calls.
    /// </summary>
    private readonly DatabaseService _databaseService = new();

    /// <summary>
    /// Describes one check. Sql must return a single number of offending rows. OkDetalle is shown
    /// when that number is zero, and BadDetalle is a composite format string whose {0} receives the
    /// count. Prioridad decides severity: only "Alta", compared case-insensitively, makes a failure
    /// critical.
    /// </summary>
    private sealed record Rule(
        string Modulo,
        string Formulario,
        string Nombre,
        string Sql,
        string OkDetalle,
        string BadDetalle,
        string Accion,
        string Prioridad);

    /// <summary>
    /// Returns one item per rule, in catalog order, when everything succeeds. Any exception stops
    /// the loop, whether it comes from opening the connection or from a single query. Items already
    /// added stay in the list, and one critical "SQL Server / Conexión" item carrying the exception
    /// message is appended, so the remaining rules are simply absent from the result.
    /// </summary>
    public List<FormValidationItemModel> Evaluar()
    {
        var resultados = new List<FormValidationItemModel>();

        try
        {
            // All rules share this one connection and are queried one after another; the using
            // declaration closes it when the try block ends, before the catch runs.
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            foreach (var regla in CrearReglas())
            {
                resultados.Add(EvaluarRegla(connection, regla));
            }
        }
        catch (Exception ex)
        {
            // The fallback item has the same field shape as a rule result, with Hallazgos set to 1
            // and the raw exception message as its detail.
            resultados.Add(new FormValidationItemModel
            {
                Modulo = "SQL Server",
                Formulario = "Conexión",
                Regla = "Auditoría de formularios",
                Estado = "Crítico",
                Hallazgos = 1,
                Detalle = ex.Message,
                AccionRecomendada = "Revise la conexión configurada en Configuración → Base de datos antes de continuar.",
                Prioridad = "Alta"
            });
        }

        return resultados;
    }

    /// <summary>
    /// Works on any list, including one built by the connection-failure path. The counts rely on
    /// each item's EsCorrecto, EsAdvertencia and EsCritico flags. The verdict and the next action
    /// both check for critical items first, then warnings, and otherwise report a clean state.
    /// </summary>
    public FormValidationSummaryModel ObtenerResumen(List<FormValidationItemModel> items)
    {
        var total = items.Count;
        var correctas = items.Count(x => x.EsCorrecto);
        var advertencias = items.Count(x => x.EsAdvertencia);
        var criticas = items.Count(x => x.EsCritico);
        // An empty list gives 0 instead of dividing by zero. Example: 20 correct out of 23 gives
        // 20/23 × 100 = 86.9565…, rounded to 86.96. The decimal cast keeps the division exact
        // before rounding, and Math.Round here uses its default to-even rule at a midpoint.
        var porcentaje = total == 0 ? 0 : Math.Round((decimal)correctas / total * 100m, 2);

        var estado = criticas > 0
            ? "No listo: formularios con datos inválidos"
            : advertencias > 0
                ? "Listo con observaciones"
                : "Validaciones limpias";

        var accion = criticas > 0
            ? "Corrija los registros críticos antes de cerrar módulos o preparar instalación final."
            : advertencias > 0
                ? "Revise advertencias y exporte evidencia antes de RC final."
                : "Puede continuar con pruebas finales, PC limpia e instalador.";

        return new FormValidationSummaryModel
        {
            TotalReglas = total,
            Correctas = correctas,
            Advertencias = advertencias,
            Criticas = criticas,
            Porcentaje = porcentaje,
            EstadoGeneral = estado,
            SiguienteAccion = accion
        };
    }

    /// <summary>
    /// Turns one count into an item. Example: a rule with Prioridad "Alta" returning 3 becomes
    /// Estado "Crítico", Hallazgos 3 and Detalle "Hay 3 empresa(s) sin nombre o RNC."; the same
    /// count on a "Media" rule becomes "Advertencia". A count of 0 uses OkDetalle and the fixed
    /// no-action text.
    /// </summary>
    private FormValidationItemModel EvaluarRegla(SqlConnection connection, Rule regla)
    {
        var hallazgos = EjecutarConteoSeguro(connection, regla.Sql);
        // Zero findings is the only passing result; any positive count fails the rule.
        var esCorrecto = hallazgos == 0;

        // string.Format throws if BadDetalle holds braces that are not a valid placeholder, and
        // that exception reaches the catch in Evaluar.
        return new FormValidationItemModel
        {
            Modulo = regla.Modulo,
            Formulario = regla.Formulario,
            Regla = regla.Nombre,
            Estado = esCorrecto
                ? "Correcto"
                : regla.Prioridad.Equals("Alta", StringComparison.OrdinalIgnoreCase)
                    ? "Crítico"
                    : "Advertencia",
            Hallazgos = hallazgos,
            Detalle = esCorrecto
                ? regla.OkDetalle
                : string.Format(regla.BadDetalle, hallazgos),
            AccionRecomendada = esCorrecto ? "No requiere acción." : regla.Accion,
            Prioridad = regla.Prioridad
        };
    }

    /// <summary>
    /// Executes the rule's SQL as a scalar query on the shared connection and converts the first
    /// column of the first row to int. A query that returns no rows yields null, which becomes 0;
    /// any SQL error or timeout propagates up to Evaluar.
    /// </summary>
    private int EjecutarConteoSeguro(SqlConnection connection, string sql)
    {
        using var command = new SqlCommand(sql, connection);
        // Each query may run for up to 60 seconds, longer than the SqlCommand default of 30,
        // before a timeout exception is raised.
        command.CommandTimeout = 60;

        var value = command.ExecuteScalar();
        return Convert.ToInt32(value ?? 0);
    }

    /// <summary>
    /// Builds the rule catalog fresh on each call, and the order here is the order of the result
    /// list. Many blank-field checks use NULLIF(LTRIM(RTRIM(ISNULL(col, ''))), '') IS NULL, which
    /// matches NULL, empty and space-only values alike. ISNULL(Activo, 1) = 1 counts rows with a
    /// NULL Activo as active.
    /// </summary>
    private static List<Rule> CrearReglas()
    {
        // Not every query counts rows. The duplicate-series rule counts series values held by more
        // than one active row, so series A in three rows and B in two give 2. Sales and purchases
        // whose Estado is NULL are compared as '' and are therefore treated as not annulled.
        // Several fiscal rules leave out rows whose series, NCF or comprobante number starts with
        // Z, whose type starts with E2E, or whose EstadoDGII starts with Archivado.
        return
        [
            new Rule(
                "Configuración",
                "Empresa",
                "Empresa sin nombre/RNC",
                """
                SELECT COUNT(*) FROM Empresas
                WHERE NULLIF(LTRIM(RTRIM(ISNULL(Nombre, ''))), '') IS NULL
                   OR NULLIF(LTRIM(RTRIM(ISNULL(RNC, ''))), '') IS NULL;
                """,
                "Empresas tienen nombre y RNC.",
                "Hay {0} empresa(s) sin nombre o RNC.",
                "Complete Configuración → Empresa antes de entregar a cliente.",
                "Alta"),
            new Rule(
                "Configuración",
                "Sucursales",
                "Sucursal sin nombre/dirección",
                """
                SELECT COUNT(*) FROM Sucursales
                WHERE NULLIF(LTRIM(RTRIM(ISNULL(Nombre, ''))), '') IS NULL
                   OR NULLIF(LTRIM(RTRIM(ISNULL(Direccion, ''))), '') IS NULL;
                """,
                "Sucursales tienen nombre y dirección.",
                "Hay {0} sucursal(es) incompletas.",
                "Complete o desactive sucursales incompletas.",
                "Media"),
            new Rule(
                "Ventas/Caja",
                "Clientes",
                "Cliente activo sin nombre",
                """
                SELECT COUNT(*) FROM Clientes
                WHERE ISNULL(Activo, 1) = 1
                  AND NULLIF(LTRIM(RTRIM(ISNULL(Nombre, ''))), '') IS NULL;
                """,
                "Clientes activos tienen nombre.",
                "Hay {0} cliente(s) activo(s) sin nombre.",
                "Corrija clientes antes de facturar o generar reportes.",
                "Alta"),
            new Rule(
                "Inventario",
                "Productos",
                "Producto activo sin código o nombre",
                """
                SELECT COUNT(*) FROM Productos
                WHERE ISNULL(Activo, 1) = 1
                  AND (
                        NULLIF(LTRIM(RTRIM(ISNULL(Codigo, ''))), '') IS NULL
                     OR NULLIF(LTRIM(RTRIM(ISNULL(Nombre, ''))), '') IS NULL
                  );
                """,
                "Productos activos tienen código y nombre.",
                "Hay {0} producto(s) activo(s) sin código o nombre.",
                "Corrija productos antes de ventas, compras e inventario.",
                "Alta"),
            new Rule(
                "Inventario",
                "Productos",
                "Precio/costo inválido",
                """
                SELECT COUNT(*) FROM Productos
                WHERE ISNULL(Activo, 1) = 1
                  AND (Precio < 0 OR Costo < 0 OR ITBIS < 0);
                """,
                "Productos activos no tienen valores negativos.",
                "Hay {0} producto(s) con precio/costo/ITBIS inválido.",
                "Corrija los valores negativos en catálogo de productos.",
                "Alta"),
            new Rule(
                "Compras",
                "Proveedores",
                "Proveedor activo sin nombre",
                """
                SELECT COUNT(*) FROM Proveedores
                WHERE ISNULL(Activo, 1) = 1
                  AND NULLIF(LTRIM(RTRIM(ISNULL(Nombre, ''))), '') IS NULL;
                """,
                "Proveedores activos tienen nombre.",
                "Hay {0} proveedor(es) activo(s) sin nombre.",
                "Corrija proveedores antes de registrar compras.",
                "Alta"),
            new Rule(
                "Catálogos",
                "Categorías",
                "Categoría activa sin nombre",
                """
                SELECT COUNT(*) FROM Categorias
                WHERE ISNULL(Activo, 1) = 1
                  AND NULLIF(LTRIM(RTRIM(ISNULL(Nombre, ''))), '') IS NULL;
                """,
                "Categorías activas tienen nombre.",
                "Hay {0} categoría(s) sin nombre.",
                "Corrija o desactive categorías incompletas.",
                "Media"),
            new Rule(
                "Catálogos",
                "Marcas",
                "Marca activa sin nombre",
                """
                SELECT COUNT(*) FROM Marcas
                WHERE ISNULL(Activo, 1) = 1
                  AND NULLIF(LTRIM(RTRIM(ISNULL(Nombre, ''))), '') IS NULL;
                """,
                "Marcas activas tienen nombre.",
                "Hay {0} marca(s) sin nombre.",
                "Corrija o desactive marcas incompletas.",
                "Media"),
            new Rule(
                "Caja",
                "Métodos de pago",
                "Método de pago activo sin nombre",
                """
                SELECT COUNT(*) FROM MetodosPago
                WHERE ISNULL(Activo, 1) = 1
                  AND NULLIF(LTRIM(RTRIM(ISNULL(Nombre, ''))), '') IS NULL;
                """,
                "Métodos de pago activos tienen nombre.",
                "Hay {0} método(s) de pago sin nombre.",
                "Corrija métodos de pago para evitar errores de caja.",
                "Alta"),
            new Rule(
                "Seguridad",
                "Usuarios",
                "Usuario activo incompleto",
                """
                SELECT COUNT(*) FROM Usuarios
                WHERE ISNULL(Activo, 1) = 1
                  AND (
                        NULLIF(LTRIM(RTRIM(ISNULL(UsuarioLogin, ''))), '') IS NULL
                     OR NULLIF(LTRIM(RTRIM(ISNULL(Nombre, ''))), '') IS NULL
                     OR NULLIF(LTRIM(RTRIM(ISNULL(PasswordHash, ''))), '') IS NULL
                  );
                """,
                "Usuarios activos tienen credenciales mínimas.",
                "Hay {0} usuario(s) activo(s) incompleto(s).",
                "Corrija usuarios antes de entregar el sistema.",
                "Alta"),
            new Rule(
                "Seguridad",
                "Roles",
                "Rol activo sin nombre",
                """
                SELECT COUNT(*) FROM Roles
                WHERE ISNULL(Activo, 1) = 1
                  AND NULLIF(LTRIM(RTRIM(ISNULL(Nombre, ''))), '') IS NULL;
                """,
                "Roles activos tienen nombre.",
                "Hay {0} rol(es) activo(s) sin nombre.",
                "Corrija roles de seguridad.",
                "Alta"),
            new Rule(
                "RRHH",
                "Empleados",
                "Empleado activo sin nombre",
                """
                SELECT COUNT(*) FROM Empleados
                WHERE ISNULL(Activo, 1) = 1
                  AND NULLIF(LTRIM(RTRIM(ISNULL(Nombre, ''))), '') IS NULL;
                """,
                "Empleados activos tienen nombre.",
                "Hay {0} empleado(s) activo(s) sin nombre.",
                "Corrija empleados antes de nómina.",
                "Media"),
            new Rule(
                "Finanzas",
                "Bancos",
                "Banco activo sin nombre",
                """
                SELECT COUNT(*) FROM Bancos
                WHERE ISNULL(Activo, 1) = 1
                  AND NULLIF(LTRIM(RTRIM(ISNULL(Nombre, ''))), '') IS NULL;
                """,
                "Bancos activos tienen nombre.",
                "Hay {0} banco(s) activo(s) sin nombre.",
                "Corrija bancos antes de conciliación.",
                "Media"),
            new Rule(
                "Ventas",
                "Ventas",
                "Venta registrada sin detalle",
                """
                SELECT COUNT(*) FROM Ventas v
                WHERE ISNULL(v.Estado, '') <> 'Anulada'
                  AND NOT EXISTS (SELECT 1 FROM VentaDetalles d WHERE d.VentaId = v.VentaId);
                """,
                "Ventas registradas tienen detalle.",
                "Hay {0} venta(s) sin detalle.",
                "Revise ventas antes de reportes, caja y finanzas.",
                "Alta"),
            new Rule(
                "Compras",
                "Compras",
                "Compra registrada sin detalle",
                """
                SELECT COUNT(*) FROM Compras c
                WHERE ISNULL(c.Estado, '') <> 'Anulada'
                  AND NOT EXISTS (SELECT 1 FROM CompraDetalles d WHERE d.CompraId = c.CompraId);
                """,
                "Compras registradas tienen detalle.",
                "Hay {0} compra(s) sin detalle.",
                "Revise compras antes de inventario y CxP.",
                "Alta"),
            new Rule(
                "Inventario",
                "Inventario",
                "Existencia negativa",
                """
                SELECT COUNT(*) FROM Inventario
                WHERE Existencia < 0;
                """,
                "Inventario no tiene existencias negativas.",
                "Hay {0} registro(s) de inventario negativo.",
                "Corrija inventario/Kardex antes de cerrar el módulo.",
                "Alta"),

            new Rule(
                "Fiscal documental",
                "Comprobantes",
                "Secuencia fiscal vacía o inválida",
                """
                SELECT COUNT(*) FROM Comprobantes
                WHERE NULLIF(LTRIM(RTRIM(ISNULL(TipoComprobante, ''))), '') IS NULL
                   OR NULLIF(LTRIM(RTRIM(ISNULL(Serie, ''))), '') IS NULL
                   OR SecuenciaInicial <= 0
                   OR SecuenciaActual <= 0
                   OR SecuenciaFinal < SecuenciaInicial;
                """,
                "Secuencias fiscales registradas tienen datos mínimos válidos.",
                "Hay {0} secuencia(s) fiscal(es) vacías o inválidas.",
                "Corrija Comprobantes fiscales/NCF antes de preparar documentos fiscales.",
                "Media"),
            new Rule(
                "Fiscal documental",
                "Comprobantes",
                "Serie fiscal duplicada activa",
                """
                SELECT COUNT(*)
                FROM (
                    SELECT Serie
                    FROM Comprobantes
                    WHERE ISNULL(Activo, 1) = 1
                      AND ISNULL(TipoComprobante, '') NOT LIKE 'E2E%'
                      AND ISNULL(Serie, '') NOT LIKE 'Z%'
                    GROUP BY Serie
                    HAVING COUNT(*) > 1
                ) d;
                """,
                "No hay series fiscales activas duplicadas.",
                "Hay {0} serie(s) fiscal(es) activa(s) duplicada(s).",
                "Deje activa solo una secuencia por serie fiscal real.",
                "Alta"),
            new Rule(
                "Fiscal documental",
                "Configuración fiscal",
                "RNC emisor vacío",
                """
                SELECT COUNT(*) FROM DgiiFiscalConfiguracion
                WHERE NULLIF(LTRIM(RTRIM(ISNULL(RncEmisor, ''))), '') IS NULL;
                """,
                "Configuración fiscal documental tiene RNC/Cédula emisor.",
                "Hay {0} configuración(es) fiscal(es) sin RNC/Cédula emisor.",
                "Complete RNC/Cédula emisor antes de preparar documentos fiscales reales.",
                "Alta"),
            new Rule(
                "Fiscal documental",
                "Configuración fiscal",
                "Conexión directa encendida",
                """
                SELECT COUNT(*) FROM DgiiFiscalConfiguracion
                WHERE ISNULL(EnvioHabilitado, 0) = 1;
                """,
                "La conexión directa con DGII permanece deshabilitada.",
                "Hay {0} configuración(es) con conexión directa encendida.",
                "Guarde Datos fiscales documentales para operar solo con preparación, impresión, firma/sello y entrega física.",
                "Alta"),
            new Rule(
                "Fiscal documental",
                "Facturación fiscal",
                "Documento fiscal incompleto",
                """
                SELECT COUNT(*) FROM FacturasElectronicas
                WHERE ISNULL(EstadoDGII, '') NOT LIKE 'Archivado%'
                  AND ISNULL(NCF, '') NOT LIKE 'Z%'
                  AND
                  (
                         VentaId <= 0
                      OR NULLIF(LTRIM(RTRIM(ISNULL(NCF, ''))), '') IS NULL
                      OR NULLIF(LTRIM(RTRIM(ISNULL(EstadoDGII, ''))), '') IS NULL
                  );
                """,
                "Documentos fiscales tienen VentaId, NCF y estado.",
                "Hay {0} documento(s) fiscal(es) incompleto(s).",
                "Corrija documentos fiscales antes de imprimir o entregar físicamente.",
                "Alta"),
            new Rule(
                "Fiscal documental",
                "Facturación fiscal",
                "Venta con NCF sin preparar",
                """
                SELECT COUNT(*)
                FROM Ventas v
                WHERE ISNULL(v.Estado, '') <> 'Anulada'
                  AND NULLIF(LTRIM(RTRIM(ISNULL(v.NumeroComprobante, ''))), '') IS NOT NULL
                  AND ISNULL(v.NumeroComprobante, '') NOT LIKE 'Z%'
                  AND NOT EXISTS (SELECT 1 FROM FacturasElectronicas fe WHERE fe.VentaId = v.VentaId);
                """,
                "Ventas con NCF tienen documento fiscal preparado.",
                "Hay {0} venta(s) con NCF sin preparar.",
                "Prepare las ventas con NCF desde el Centro fiscal documental.",
                "Alta"),
            new Rule(
                "Fiscal documental",
                "Seguridad fiscal",
                "Conexión directa fiscal encendida",
                """
                SELECT COUNT(*) FROM DgiiFiscalConfiguracion
                WHERE EnvioHabilitado = 1;
                """,
                "La conexión directa fiscal está apagada.",
                "Hay {0} configuración(es) con conexión directa encendida.",
                "Desactive envío directo; SELNOLIA solo debe preparar, imprimir y registrar entrega física.",
                "Alta")
        ];
    }
}
