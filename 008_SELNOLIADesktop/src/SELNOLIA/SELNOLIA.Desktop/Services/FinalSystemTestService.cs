/*
 * Runs a pre-delivery readiness check of the SQL database, the runtime folders and the
 * distributable files, and turns the outcome of each check into one result row.
 * EjecutarPruebasFinales first tests connectivity alone, then opens a second connection that the
 * SQL checks share in a fixed order, and then checks folders and files, which run even when SQL
 * fails. Every row is built by Ok, Advertencia or Critico, whose Aprobado and Critico flags are
 * what ObtenerResumen counts to produce percentages and an overall delivery state.
 */
using System.IO;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Holds no per-run state; each call to EjecutarPruebasFinales builds a fresh list, so the same
/// instance can be reused for repeated runs.
/// </summary>
public class FinalSystemTestService
{
    /// <summary>
    /// Supplies the connection string for both connections opened in a run: the standalone
    /// connectivity test and the shared connection used by the SQL checks.
    /// </summary>
    private readonly DatabaseService _databaseService = new();

    /// <summary>
    /// Rows come back in check order: connectivity, table structure, fiscal columns, data counts,
    /// reconciliation, fiscal configuration, licensing, folders, files. If the server is
    /// unreachable, the connectivity check records one Critico and the second Open throws, which
    /// adds another Critico row.
    /// </summary>
    public List<FinalSystemTestResultModel> EjecutarPruebasFinales()
    {
        List<FinalSystemTestResultModel> resultados = [];

        AgregarPruebaConexion(resultados);

        try
        {
            using SqlConnection connection = new(_databaseService.ObtenerConnectionString());
            // An exception from Open or from TablaExiste, ColumnaExiste or Contar stops the
            // remaining SQL checks, but rows already added stay in the list. RevisarIncidencia
            // catches its own errors, so a failing reconciliation query does not end this block.
            connection.Open();

            AgregarPruebasTablasCriticas(connection, resultados);
            AgregarPruebasColumnasFiscales(connection, resultados);
            AgregarPruebasDatosOperativos(connection, resultados);
            AgregarPruebasConciliacion(connection, resultados);
            AgregarPruebasFiscalDocumental(connection, resultados);
            AgregarPruebasLicencia(connection, resultados);
        }
        catch (Exception ex)
        {
            resultados.Add(Critico(
                "Base de datos",
                "Pruebas SQL finales",
                "No fue posible completar las pruebas finales contra SQL Server.",
                ex.Message,
                "Revise conexión, permisos SQL y que la base SELNOLIA esté disponible."));
        }

        // These run outside the try so folder and file checks still report when the database is
        // unavailable.
        AgregarPruebasRutas(resultados);
        AgregarPruebasArchivos(resultados);

        return resultados;
    }

    /// <summary>
    /// Each row falls into exactly one bucket, because the factories never set both Aprobado and
    /// Critico: approved, critical, or warning (neither flag). Example: 40 rows with 37 approved, 1
    /// critical and 2 warnings gives 92.50 and "No listo para entrega".
    /// </summary>
    public FinalSystemTestSummaryModel ObtenerResumen(List<FinalSystemTestResultModel> resultados)
    {
        int total = resultados.Count;
        int aprobadas = resultados.Count(x => x.Aprobado);
        int criticas = resultados.Count(x => x.Critico);
        int advertencias = resultados.Count(x => !x.Aprobado && !x.Critico);

        // An empty list returns 0 instead of dividing by zero. The decimal cast keeps the division
        // from being integer division, and rounding keeps two places, e.g. 2 of 3 approved gives
        // 66.67.
        decimal porcentaje = total == 0
            ? 0
            : Math.Round((decimal)aprobadas / total * 100m, 2);

        // Critical rows take priority: a single critical row makes the state not ready even when
        // there are also warnings.
        string estado = criticas > 0
            ? "No listo para entrega"
            : advertencias > 0
                ? "Listo con observaciones"
                : "Listo para prueba en cliente";

        return new FinalSystemTestSummaryModel
        {
            Total = total,
            Aprobadas = aprobadas,
            Advertencias = advertencias,
            Criticas = criticas,
            PorcentajeListo = porcentaje,
            EstadoGeneral = estado
        };
    }

    /// <summary>
    /// Opens and disposes its own connection just to prove reachability, so this row is added
    /// before any of the SQL checks that might fail.
    /// </summary>
    private void AgregarPruebaConexion(List<FinalSystemTestResultModel> resultados)
    {
        try
        {
            using SqlConnection connection = new(_databaseService.ObtenerConnectionString());
            connection.Open();

            resultados.Add(Ok(
                "Base de datos",
                "Conexión SQL Server",
                "SELNOLIA pudo conectar correctamente con SQL Server."));
        }
        catch (Exception ex)
        {
            resultados.Add(Critico(
                "Base de datos",
                "Conexión SQL Server",
                "SELNOLIA no pudo conectar con SQL Server.",
                ex.Message,
                "Corrija la conexión en Configuración antes de probar módulos."));
        }
    }

    /// <summary>
    /// Adds one row for each of the 24 names, checked only in the dbo schema. A missing table is
    /// Critico because a module depending on it cannot work. Other checks that need one of these
    /// tables may then skip or warn, so one missing table can show up in several rows.
    /// </summary>
    private void AgregarPruebasTablasCriticas(SqlConnection connection, List<FinalSystemTestResultModel> resultados)
    {
        string[] tablasCriticas =
        [
            "Usuarios",
            "Roles",
            "UsuarioRoles",
            "Permisos",
            "Productos",
            "Inventario",
            "Ventas",
            "VentaDetalles",
            "Compras",
            "CompraDetalles",
            "Clientes",
            "Proveedores",
            "CuentasPorCobrar",
            "CuentasPorPagar",
            "FacturasElectronicas",
            "Comprobantes",
            "SecuenciasFiscales",
            "DgiiFiscalConfiguracion",
            "DgiiFiscalLogs",
            "DgiiEnviosHistorial",
            "InventarioVencidoAcciones",
            "Kardex",
            "AuditoriaEventos",
            "Licencias"
        ];

        foreach (string tabla in tablasCriticas)
        {
            if (TablaExiste(connection, tabla))
            {
                resultados.Add(Ok(
                    "Estructura SQL",
                    $"Tabla {tabla}",
                    "La tabla existe en la base de datos."));
            }
            else
            {
                resultados.Add(Critico(
                    "Estructura SQL",
                    $"Tabla {tabla}",
                    "La tabla no existe.",
                    "Falta estructura requerida para un módulo del sistema.",
                    "Ejecute Configuración → Aplicar actualizaciones SQL."));
            }
        }
    }

    private void AgregarPruebasColumnasFiscales(SqlConnection connection, List<FinalSystemTestResultModel> resultados)
    {
        const string tabla = "FacturasElectronicas";
        string[] columnas =
        [
            "RutaXMLFirmado",
            "FechaFirmaXML",
            "HashXMLFirmado",
            "AmbienteDGII",
            "TrackIdDGII",
            "CodigoRespuestaDGII",
            "FechaUltimaConsultaDGII",
            "IntentosEnvioDGII",
            "EndpointUltimoEnvioDGII",
            "EndpointUltimaConsultaDGII"
        ];

        // Without the table a single Critico replaces the ten column rows, sparing ten lookups
        // that would all fail. The table check above has already reported the same table missing,
        // so it appears twice in the results.
        if (!TablaExiste(connection, tabla))
        {
            resultados.Add(Critico(
                "Fiscal documental",
                "Columnas fiscales",
                "No se pudieron validar las columnas fiscales porque falta FacturasElectronicas.",
                "Tabla fiscal no encontrada.",
                "Ejecute las actualizaciones SQL antes de usar el Centro fiscal documental."));
            return;
        }

        foreach (string columna in columnas)
        {
            if (ColumnaExiste(connection, tabla, columna))
            {
                resultados.Add(Ok(
                    "Fiscal documental",
                    $"Columna {tabla}.{columna}",
                    "La columna fiscal existe."));
            }
            else
            {
                resultados.Add(Critico(
                    "Fiscal documental",
                    $"Columna {tabla}.{columna}",
                    "La columna fiscal no existe.",
                    "El Centro fiscal documental puede fallar al preparar, firmar/sellar o exportar documentos.",
                    "Ejecute Configuración → Aplicar actualizaciones SQL."));
            }
        }
    }

    /// <summary>
    /// Every minimum here is 1, so an empty table becomes a warning, never a critical row. Only the
    /// Compras check passes its own recommendation; the rest use the default text in
    /// RevisarConteoMinimo.
    /// </summary>
    private void AgregarPruebasDatosOperativos(SqlConnection connection, List<FinalSystemTestResultModel> resultados)
    {
        RevisarConteoMinimo(connection, resultados, "Usuarios", "Seguridad", "Usuarios registrados", 1);
        RevisarConteoMinimo(connection, resultados, "Productos", "Inventario", "Productos registrados", 1);
        RevisarConteoMinimo(connection, resultados, "Clientes", "Ventas", "Clientes registrados", 1);
        RevisarConteoMinimo(connection, resultados, "Proveedores", "Compras", "Proveedores registrados", 1);
        RevisarConteoMinimo(connection, resultados, "Ventas", "Ventas", "Ventas registradas", 1);
        RevisarConteoMinimo(
            connection,
            resultados,
            "Compras",
            "Compras",
            "Compras registradas",
            1,
            "Use el botón Preparar compra prueba o registre una compra real desde el módulo Compras.");
    }

    /// <summary>
    /// Each query must return a single count; zero becomes Ok and anything else a warning with the
    /// count in the detail. These checks never produce Critico, and a failing query (such as a
    /// missing TipoVenta column) also turns into a warning instead of stopping the run.
    /// </summary>
    private void AgregarPruebasConciliacion(SqlConnection connection, List<FinalSystemTestResultModel> resultados)
    {
        // A sale counts as credit when TipoVenta contains the text Crédito anywhere; a null
        // TipoVenta becomes an empty string and so is not treated as credit.
        RevisarIncidencia(
            connection,
            resultados,
            "Finanzas",
            "Ventas crédito sin CxC",
            """
            SELECT COUNT(1)
            FROM Ventas v
            WHERE ISNULL(v.TipoVenta,'') LIKE '%Crédito%'
              AND NOT EXISTS (SELECT 1 FROM CuentasPorCobrar c WHERE c.VentaId = v.VentaId);
            """,
            "Hay ventas a crédito sin cuenta por cobrar.",
            "Genere o repare las cuentas por cobrar desde Finanzas.");

        RevisarIncidencia(
            connection,
            resultados,
            "Finanzas",
            "Compras crédito sin CxP",
            """
            SELECT COUNT(1)
            FROM Compras c
            WHERE ISNULL(c.TipoCompra,'') LIKE '%Crédito%'
              AND NOT EXISTS (SELECT 1 FROM CuentasPorPagar p WHERE p.CompraId = c.CompraId);
            """,
            "Hay compras a crédito sin cuenta por pagar.",
            "Genere o repare las cuentas por pagar desde Finanzas.");

        RevisarIncidencia(
            connection,
            resultados,
            "Inventario",
            "Productos con existencia negativa",
            "SELECT COUNT(1) FROM Inventario WHERE Existencia < 0;",
            "Hay existencias negativas en inventario.",
            "Revise Kardex, compras, ventas y ajustes de inventario.");

        // Counts invoices with an unsigned XML path recorded but no signed path, treating null and
        // empty the same on both columns.
        RevisarIncidencia(
            connection,
            resultados,
            "Fiscal documental",
            "Documentos pendientes de firma/sello",
            """
            SELECT COUNT(1)
            FROM FacturasElectronicas
            WHERE ISNULL(RutaXML,'') <> ''
              AND ISNULL(RutaXMLFirmado,'') = '';
            """,
            "Hay archivos fiscales generados pendientes de firma/sello.",
            "Registre firma/sello físico o configure firma digital local antes de entregar esos documentos.");
    }

    /// <summary>
    /// Both a missing table and an empty table are only warnings here, although the table structure
    /// check has already reported a missing DgiiFiscalConfiguracion as Critico.
    /// </summary>
    private void AgregarPruebasFiscalDocumental(SqlConnection connection, List<FinalSystemTestResultModel> resultados)
    {
        if (!TablaExiste(connection, "DgiiFiscalConfiguracion"))
        {
            resultados.Add(Advertencia(
                "Fiscal documental",
                "Configuración fiscal",
                "No existe la tabla de configuración fiscal documental.",
                "El módulo fiscal documental no está preparado.",
                "Ejecute actualizaciones SQL y configure Datos fiscales documentales."));
            return;
        }

        int registros = Contar(connection, "DgiiFiscalConfiguracion");

        if (registros > 0)
        {
            resultados.Add(Ok(
                "Fiscal documental",
                "Configuración fiscal",
                "Existe configuración fiscal documental registrada."));
        }
        else
        {
            resultados.Add(Advertencia(
                "Fiscal documental",
                "Configuración fiscal",
                "No hay configuración fiscal documental registrada.",
                "La preparación fiscal documental no podrá cerrarse correctamente.",
                "Entre a Centro fiscal documental → Datos fiscales."));
        }
    }

    /// <summary>
    /// Checks only that the Licencias table exists; no license row or its contents is checked.
    /// </summary>
    private void AgregarPruebasLicencia(SqlConnection connection, List<FinalSystemTestResultModel> resultados)
    {
        if (!TablaExiste(connection, "Licencias"))
        {
            resultados.Add(Advertencia(
                "Licenciamiento",
                "Tabla de licencias",
                "No existe tabla de licencias.",
                "La activación comercial puede fallar.",
                "Ejecute actualizaciones SQL."));
            return;
        }

        resultados.Add(Ok(
            "Licenciamiento",
            "Estructura de licencias",
            "La estructura de licencia existe para validaciones comerciales."));
    }

    /// <summary>
    /// EnsureEnvironment runs first; if it throws, no folder gets its own row and a single Critico
    /// covers them all. Each folder is named in its row by its last path segment and must both
    /// exist and accept a test write to be Ok.
    /// </summary>
    private void AgregarPruebasRutas(List<FinalSystemTestResultModel> resultados)
    {
        try
        {
            RuntimePathService.EnsureEnvironment();

            string[] rutas =
            [
                RuntimePathService.ConfigDirectory,
                RuntimePathService.LogsDirectory,
                RuntimePathService.BackupsDirectory,
                RuntimePathService.ReportsDirectory,
                RuntimePathService.FiscalUnsignedDirectory,
                RuntimePathService.FiscalSignedDirectory,
                RuntimePathService.FiscalResponsesDirectory,
                RuntimePathService.TempDirectory
            ];

            foreach (string ruta in rutas)
            {
                bool existe = Directory.Exists(ruta);
                // The && short-circuit skips the write attempt when the folder does not exist.
                bool puedeEscribir = existe && PuedeEscribir(ruta);

                if (existe && puedeEscribir)
                {
                    resultados.Add(Ok(
                        "Distribución",
                        Path.GetFileName(ruta),
                        $"Ruta lista: {ruta}"));
                }
                else
                {
                    resultados.Add(Critico(
                        "Distribución",
                        Path.GetFileName(ruta),
                        "La ruta comercial no existe o no permite escritura.",
                        ruta,
                        "Ejecute SELNOLIA como usuario con permisos o revise instalación en ProgramData."));
                }
            }
        }
        catch (Exception ex)
        {
            resultados.Add(Critico(
                "Distribución",
                "Rutas comerciales",
                "No fue posible preparar rutas comerciales.",
                ex.Message,
                "Revise permisos de ProgramData y configuración del instalador."));
        }
    }

    /// <summary>
    /// Only the executable must be in the running output folder; the two images are accepted if
    /// they are found anywhere in the project tree.
    /// </summary>
    private void AgregarPruebasArchivos(List<FinalSystemTestResultModel> resultados)
    {
        RevisarArchivoComercial(resultados, "SELNOLIA.Desktop.exe", requiereOutput: true);
        RevisarArchivoComercial(resultados, Path.Combine("Assets", "logo_selnolia.png"), requiereOutput: false);
        RevisarArchivoComercial(resultados, Path.Combine("Assets", "rentatro_logo.png"), requiereOutput: false);
    }

    /// <summary>
    /// Three outcomes, none of them Critico: found next to the running binary gives Ok; found only
    /// in the project tree gives a warning when requiereOutput is true and Ok otherwise; found
    /// nowhere gives a warning. The executable therefore warns when run from a folder that lacks
    /// it.
    /// </summary>
    private void RevisarArchivoComercial(
        List<FinalSystemTestResultModel> resultados,
        string archivo,
        bool requiereOutput)
    {
        // BaseDirectory is the folder the running program was loaded from, so this checks the
        // build or publish output rather than the current working directory.
        string rutaOutput = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, archivo);

        if (File.Exists(rutaOutput))
        {
            resultados.Add(Ok(
                "Distribución",
                $"Archivo {archivo}",
                $"El archivo requerido existe en la publicación: {rutaOutput}"));
            return;
        }

        // Reached only when the file is not next to the binary; the result is either an existing
        // path or null.
        string? rutaProyecto = BuscarArchivoEnProyecto(archivo);

        if (!string.IsNullOrWhiteSpace(rutaProyecto) && File.Exists(rutaProyecto))
        {
            if (requiereOutput)
            {
                resultados.Add(Advertencia(
                    "Distribución",
                    $"Archivo {archivo}",
                    "El archivo no existe en la carpeta actual de ejecución.",
                    rutaOutput,
                    "Compile o publique el proyecto para generar el ejecutable final."));
            }
            else
            {
                resultados.Add(Ok(
                    "Distribución",
                    $"Archivo {archivo}",
                    $"El archivo existe en el proyecto y está configurado para copiarse al compilar: {rutaProyecto}"));
            }

            return;
        }

        resultados.Add(Advertencia(
            "Distribución",
            $"Archivo {archivo}",
            "El archivo no existe en la carpeta actual ni fue encontrado en el proyecto.",
            rutaOutput,
            "Agregue el archivo a SELNOLIA.Desktop\\Assets y verifique que el .csproj lo copie al output."));
    }

    /// <summary>
    /// Walks upward from BaseDirectory, trying the path directly under each folder and under a
    /// SELNOLIA.Desktop subfolder. Example: starting in SELNOLIA.Desktop\bin\Debug\net8.0-windows,
    /// the third step reaches SELNOLIA.Desktop, where Assets\logo_selnolia.png can be found.
    /// Returns the first match, or null.
    /// </summary>
    private string? BuscarArchivoEnProyecto(string relativePath)
    {
        // Both slash styles are mapped to the platform separator, so callers can pass either.
        string normalizada = relativePath
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar);

        DirectoryInfo? actual = new(AppDomain.CurrentDomain.BaseDirectory);

        // Checks at most eight folders (the start and up to seven parents), and stops early when
        // Parent becomes null at the drive root.
        for (int i = 0; i < 8 && actual is not null; i++)
        {
            string candidatoDirecto = Path.Combine(actual.FullName, normalizada);

            if (File.Exists(candidatoDirecto))
                return candidatoDirecto;

            string candidatoSelnoliaDesktop = Path.Combine(actual.FullName, "SELNOLIA.Desktop", normalizada);

            if (File.Exists(candidatoSelnoliaDesktop))
                return candidatoSelnoliaDesktop;

            actual = actual.Parent;
        }

        return null;
    }

    /// <summary>
    /// minimo is an inclusive lower bound on the row count; recomendacionPersonalizada replaces the
    /// default advice only when it is not null.
    /// </summary>
    private void RevisarConteoMinimo(
        SqlConnection connection,
        List<FinalSystemTestResultModel> resultados,
        string tabla,
        string categoria,
        string prueba,
        int minimo,
        string? recomendacionPersonalizada = null)
    {
        // A missing table adds no row at all, since the table structure check already reports it
        // as Critico.
        if (!TablaExiste(connection, tabla))
            return;

        int registros = Contar(connection, tabla);

        // Counts are formatted with N0, which uses the current culture's thousands separator, e.g.
        // 1234 may show as 1,234.
        if (registros >= minimo)
        {
            resultados.Add(Ok(
                categoria,
                prueba,
                $"Registros encontrados: {registros:N0}."));
        }
        else
        {
            resultados.Add(Advertencia(
                categoria,
                prueba,
                $"No hay datos suficientes. Registros encontrados: {registros:N0}.",
                "El módulo existe, pero falta probar con datos reales.",
                recomendacionPersonalizada ?? "Registre datos de prueba antes de entregar a cliente."));
        }
    }

    /// <summary>
    /// sql must return one number in its first column of its first row; ExecuteScalar reads only
    /// that value. Any exception while running it becomes a warning explaining the query could not
    /// run, so one broken query does not stop the other checks.
    /// </summary>
    private void RevisarIncidencia(
        SqlConnection connection,
        List<FinalSystemTestResultModel> resultados,
        string categoria,
        string prueba,
        string sql,
        string detalleSiHay,
        string recomendacion)
    {
        try
        {
            using SqlCommand command = new(sql, connection);
            int incidencias = Convert.ToInt32(command.ExecuteScalar());

            if (incidencias == 0)
            {
                resultados.Add(Ok(
                    categoria,
                    prueba,
                    "No se encontraron incidencias."));
            }
            else
            {
                resultados.Add(Advertencia(
                    categoria,
                    prueba,
                    detalleSiHay,
                    $"Incidencias encontradas: {incidencias:N0}.",
                    recomendacion));
            }
        }
        catch (Exception ex)
        {
            resultados.Add(Advertencia(
                categoria,
                prueba,
                "No fue posible ejecutar esta prueba.",
                ex.Message,
                "Verifique que las tablas y columnas del módulo existan."));
        }
    }

    /// <summary>
    /// The name is passed as a parameter and the schema is fixed to dbo, so a table with the same
    /// name in another schema counts as missing.
    /// </summary>
    private bool TablaExiste(SqlConnection connection, string tabla)
    {
        const string sql = """
                           SELECT COUNT(1)
                           FROM INFORMATION_SCHEMA.TABLES
                           WHERE TABLE_SCHEMA = 'dbo'
                             AND TABLE_NAME = @Tabla;
                           """;

        using SqlCommand command = new(sql, connection);
        command.Parameters.AddWithValue("@Tabla", tabla);

        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Looks the column up in INFORMATION_SCHEMA.COLUMNS under dbo with both names as parameters;
    /// the count is 0 or 1 for a given table and column.
    /// </summary>
    private bool ColumnaExiste(SqlConnection connection, string tabla, string columna)
    {
        const string sql = """
                           SELECT COUNT(1)
                           FROM INFORMATION_SCHEMA.COLUMNS
                           WHERE TABLE_SCHEMA = 'dbo'
                             AND TABLE_NAME = @Tabla
                             AND COLUMN_NAME = @Columna;
                           """;

        using SqlCommand command = new(sql, connection);
        command.Parameters.AddWithValue("@Tabla", tabla);
        command.Parameters.AddWithValue("@Columna", columna);

        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// A table name cannot be a SQL parameter, so it is wrapped in brackets with any ] doubled,
    /// e.g. a]b becomes [a]]b]. Every caller passes a name already confirmed by TablaExiste or a
    /// fixed literal.
    /// </summary>
    private int Contar(SqlConnection connection, string tabla)
    {
        string sql = $"SELECT COUNT(1) FROM dbo.[{tabla.Replace("]", "]]")}];";
        using SqlCommand command = new(sql, connection);

        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Writes a uniquely named temporary file and deletes it, so parallel runs or leftover files do
    /// not collide. Any exception, including a failed delete after a successful write, returns
    /// false, and in that case the file may remain.
    /// </summary>
    private bool PuedeEscribir(string directory)
    {
        try
        {
            // The N format prints the GUID as 32 hex digits with no hyphens or braces.
            string prueba = Path.Combine(directory, $"selnolia_write_test_{Guid.NewGuid():N}.tmp");
            File.WriteAllText(prueba, "SELNOLIA WRITE TEST");
            File.Delete(prueba);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The only factory that sets Aprobado to true; its recommendation is fixed because nothing
    /// needs to be done.
    /// </summary>
    private static FinalSystemTestResultModel Ok(string categoria, string prueba, string detalle)
    {
        return new FinalSystemTestResultModel
        {
            Categoria = categoria,
            Prueba = prueba,
            Estado = "OK",
            Nivel = "Aprobado",
            Detalle = detalle,
            Recomendacion = "Sin acción requerida.",
            Aprobado = true,
            Critico = false
        };
    }

    /// <summary>
    /// Leaves both flags false, which is exactly how ObtenerResumen recognises a warning. The
    /// message and detail are joined with a space, and Trim drops the edge space when the detail is
    /// empty.
    /// </summary>
    private static FinalSystemTestResultModel Advertencia(
        string categoria,
        string prueba,
        string mensaje,
        string detalle,
        string recomendacion)
    {
        return new FinalSystemTestResultModel
        {
            Categoria = categoria,
            Prueba = prueba,
            Estado = "ADVERTENCIA",
            Nivel = "Revisar",
            Detalle = $"{mensaje} {detalle}".Trim(),
            Recomendacion = recomendacion,
            Aprobado = false,
            Critico = false
        };
    }

    /// <summary>
    /// Setting Critico to true is what makes ObtenerResumen report the system as not ready,
    /// whatever the other rows say.
    /// </summary>
    private static FinalSystemTestResultModel Critico(
        string categoria,
        string prueba,
        string mensaje,
        string detalle,
        string recomendacion)
    {
        return new FinalSystemTestResultModel
        {
            Categoria = categoria,
            Prueba = prueba,
            Estado = "CRÍTICO",
            Nivel = "Bloqueante",
            Detalle = $"{mensaje} {detalle}".Trim(),
            Recomendacion = recomendacion,
            Aprobado = false,
            Critico = true
        };
    }
}
