/*
 * Checks whether this machine and its SQL Server database are ready for a clean-PC install,
 * records the result, and can export it. Evaluar runs seven check groups in a fixed order. Each
 * group appends OK, warning or critical items to one shared list. Evaluar then counts the items
 * and derives a percentage, an overall state and a next step. Most database groups open their own
 * connection through the shared DatabaseService. A failure inside a group becomes an item rather
 * than an exception. ExportarCsv writes the items to a timestamped CSV under ProgramData and then
 * tries to log a summary row in the database.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Services;

public class CleanPcInstallReadinessService
{
    /// <summary>
    /// This instance supplies the connection string for every database check and for the snapshot
    /// insert.
    /// </summary>
    private readonly DatabaseService _databaseService = new();

    /// <summary>
    /// The group order fixes the row order in the summary and the CSV. Each group catches its own
    /// failures, so Evaluar still returns a summary when the database is unreachable.
    /// </summary>
    public CleanPcReadinessSummaryModel Evaluar()
    {
        var items = new List<CleanPcReadinessItemModel>();

        EvaluarAmbienteLocal(items);
        EvaluarDeployment(items);
        EvaluarBaseDatos(items);
        EvaluarDatosMinimos(items);
        EvaluarIntegridadOperativa(items);
        EvaluarLicenciamiento(items);
        EvaluarFiscalDocumentalInstalacion(items);

        var total = items.Count;
        var criticos = items.Count(x => x.EsCritico);
        var advertencias = items.Count(x => x.EsAdvertencia);
        var correctas = items.Count(x => x.EsOk);
        // The percentage counts only fully OK items. Example: 40 items with 36 OK gives 36 / 40 *
        // 100 = 90.00. An empty list gives 0 instead of dividing by zero.
        var porcentaje = total == 0 ? 0 : Math.Round((decimal)correctas / total * 100, 2);

        // Any critical item outweighs warnings. The state is "ready" only when there are neither
        // critical items nor warnings.
        var estado = criticos > 0
            ? "No listo para PC limpia"
            : advertencias > 0
                ? "Listo con observaciones"
                : "Listo para PC limpia / instalador";

        var siguiente = criticos > 0
            ? "Corrija primero las validaciones críticas antes de crear instalador o probar en PC limpia."
            : advertencias > 0
                ? "Puede preparar instalador interno, pero documente y corrija las advertencias antes del cliente final."
                : "Puede avanzar a Release Candidate final y prueba en PC limpia.";

        return new CleanPcReadinessSummaryModel
        {
            Items = items,
            Total = total,
            Correctas = correctas,
            Advertencias = advertencias,
            Criticas = criticos,
            PorcentajeListo = porcentaje,
            EstadoGeneral = estado,
            SiguienteAccion = siguiente
        };
    }

    /// <summary>
    /// Files are named down to the second, so two exports within the same second write to the same
    /// path and the later one replaces the earlier. Encoding.UTF8 makes File.WriteAllText emit a
    /// byte order mark.
    /// </summary>
    public string ExportarCsv(CleanPcReadinessSummaryModel summary)
    {
        var carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELNETIX BIOS", "SELNOLIA Enterprise", "Reports");
        Directory.CreateDirectory(carpeta);

        var archivo = Path.Combine(carpeta, $"SELNOLIA_PC_Limpia_Instalador_{DateTime.Now:yyyyMMdd_HHmmss}.csv");

        var sb = new StringBuilder();
        sb.AppendLine("Estado,Nivel,Area,Prueba,Detalle,AccionRecomendada");

        foreach (var item in summary.Items)
        {
            // Every field is quoted through Csv, so commas and line breaks inside a detail stay
            // within one column.
            sb.AppendLine(string.Join(",",
                Csv(item.Estado),
                Csv(item.Nivel),
                Csv(item.Area),
                Csv(item.Prueba),
                Csv(item.Detalle),
                Csv(item.AccionRecomendada)));
        }

        File.WriteAllText(archivo, sb.ToString(), Encoding.UTF8);
        // The snapshot is written after the file exists, so its Archivo column points to a written
        // file. Any database failure is swallowed inside, and the path is still returned.
        RegistrarSnapshot(summary, archivo);
        return archivo;
    }

    /// <summary>
    /// The table is created on first use if it is absent, then one row is inserted per export.
    /// Fecha comes from the server default rather than from this machine's clock.
    /// </summary>
    private void RegistrarSnapshot(CleanPcReadinessSummaryModel summary, string archivo)
    {
        try
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            using var ensureCommand = new SqlCommand(@"
                IF OBJECT_ID('dbo.PcLimpiaInstaladorSnapshots', 'U') IS NULL
                BEGIN
                    CREATE TABLE dbo.PcLimpiaInstaladorSnapshots
                    (
                        SnapshotId BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                        Fecha DATETIME2 NOT NULL DEFAULT SYSDATETIME(),
                        EstadoGeneral NVARCHAR(120) NOT NULL,
                        Porcentaje DECIMAL(5,2) NOT NULL,
                        Total INT NOT NULL,
                        Correctas INT NOT NULL,
                        Advertencias INT NOT NULL,
                        Criticas INT NOT NULL,
                        Archivo NVARCHAR(500) NULL
                    );
                END;", connection);
            ensureCommand.ExecuteNonQuery();

            using var command = new SqlCommand(@"
                INSERT INTO dbo.PcLimpiaInstaladorSnapshots
                    (EstadoGeneral, Porcentaje, Total, Correctas, Advertencias, Criticas, Archivo)
                VALUES
                    (@Estado, @Porcentaje, @Total, @Correctas, @Advertencias, @Criticas, @Archivo);", connection);
            command.Parameters.AddWithValue("@Estado", summary.EstadoGeneral);
            command.Parameters.AddWithValue("@Porcentaje", summary.PorcentajeListo);
            command.Parameters.AddWithValue("@Total", summary.Total);
            command.Parameters.AddWithValue("@Correctas", summary.Correctas);
            command.Parameters.AddWithValue("@Advertencias", summary.Advertencias);
            command.Parameters.AddWithValue("@Criticas", summary.Criticas);
            command.Parameters.AddWithValue("@Archivo", archivo);
            command.ExecuteNonQuery();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each of the five folders is created if needed and proven writable by writing and deleting a
    /// probe file. Each folder yields exactly one item, either OK or critical.
    /// </summary>
    private static void EvaluarAmbienteLocal(List<CleanPcReadinessItemModel> items)
    {
        var dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELNETIX BIOS", "SELNOLIA Enterprise");
        var reports = Path.Combine(dataRoot, "Reports");
        var support = Path.Combine(dataRoot, "Support");
        var fiscal = Path.Combine(dataRoot, "Fiscal");
        var logs = Path.Combine(dataRoot, "Logs");

        foreach (var path in new[] { dataRoot, reports, support, fiscal, logs })
        {
            try
            {
                Directory.CreateDirectory(path);
                var testFile = Path.Combine(path, ".selnolia_write_test");
                File.WriteAllText(testFile, DateTime.Now.ToString("O"));
                File.Delete(testFile);
                // Path.GetFileName returns the last path segment, so the root folder is reported
                // as "SELNOLIA Enterprise" and the others by their own names.
                items.Add(Ok("Rutas ProgramData", Path.GetFileName(path), "Ruta disponible y escribible: " + path, "Mantener permisos de escritura para usuarios estándar."));
            }
            catch (Exception ex)
            {
                items.Add(Error("Rutas ProgramData", Path.GetFileName(path), ex.Message, "Ejecutar instalador como administrador y conceder permisos a ProgramData\\WELNETIX BIOS\\SELNOLIA Enterprise."));
            }
        }
    }

    /// <summary>
    /// This group only ever produces OK items or warnings, so missing deployment files never make
    /// the overall state "not ready".
    /// </summary>
    private static void EvaluarDeployment(List<CleanPcReadinessItemModel> items)
    {
        var sourceRoot = BuscarSourceRoot(AppContext.BaseDirectory);

        if (sourceRoot is null)
        {
            // When no source root is found, a single warning stands in for all seven file checks.
            items.Add(Warn("Distribución", "Source root", "No se encontró la carpeta Deployment desde la salida compilada.", "En el paquete Source Only debe existir Deployment con scripts de build, firma e Inno Setup."));
            return;
        }

        var deploymentRoot = Path.Combine(sourceRoot, "Deployment");

        foreach (var rel in new[]
        {
            "BUILD_RELEASE.ps1",
            "SIGN_RELEASE.ps1",
            "SELNOLIA_Enterprise_InnoSetup.iss",
            "README_DEPLOYMENT.md",
            "MANUAL_INSTALACION_CLIENTE.md",
            "MANUAL_SOPORTE_TECNICO_SELNOLIA.md",
            "MANUAL_USUARIO_RAPIDO_SELNOLIA.md"
        })
        {
            var path = Path.Combine(deploymentRoot, rel);
            items.Add(File.Exists(path)
                ? Ok("Distribución", rel, "Archivo de distribución encontrado.", "Mantenerlo actualizado antes de compilar Release.")
                : Warn("Distribución", rel, "Archivo no encontrado en Deployment.", "Agregar o restaurar este archivo antes del instalador final."));
        }
    }

    /// <summary>
    /// A failure to connect yields one critical item. An exception after the connection has opened
    /// is also reported under "Conexión", while the table items added before it remain.
    /// </summary>
    private void EvaluarBaseDatos(List<CleanPcReadinessItemModel> items)
    {
        try
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            items.Add(Ok("SQL Server", "Conexión", "Conexión SQL Server abierta correctamente.", "Usar esta misma conexión para prueba PC limpia."));

            foreach (var table in new[]
            {
                "Empresas", "Sucursales", "Usuarios", "Roles", "Permisos",
                "Productos", "Inventario", "Lotes", "Clientes", "Proveedores",
                "Caja", "MovimientosCaja", "Ventas", "VentaDetalles", "Compras", "CompraDetalles",
                "CuentasPorCobrar", "CuentasPorPagar", "Pagos", "Comprobantes", "FacturasElectronicas",
                "Licencias", "AuditoriaEventos", "LogsSistema", "IncidentesSistema"
            })
            {
                items.Add(TablaExiste(connection, table)
                    ? Ok("SQL Server", table, "Tabla crítica disponible.", "Mantener migraciones aplicadas en PC limpia.")
                    : Error("SQL Server", table, "Tabla crítica no existe.", "Aplicar script base y patches SQL antes de instalar en cliente."));
            }
        }
        catch (Exception ex)
        {
            items.Add(Error("SQL Server", "Conexión", ex.Message, "Revise Configuración → Base de datos antes de preparar instalador."));
        }
    }

    /// <summary>
    /// MetodosPago is not in the table list of EvaluarBaseDatos. A missing table here is reported
    /// by AgregarConteoMinimo itself rather than by throwing.
    /// </summary>
    private void EvaluarDatosMinimos(List<CleanPcReadinessItemModel> items)
    {
        try
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            // Every check requires at least one row. Only the critico flag decides whether an
            // empty or missing table becomes a critical item or a warning.
            AgregarConteoMinimo(items, connection, "Empresas", 1, critico: true, area: "Configuración", prueba: "Empresa principal");
            AgregarConteoMinimo(items, connection, "Sucursales", 1, critico: true, area: "Configuración", prueba: "Sucursal principal");
            AgregarConteoMinimo(items, connection, "Usuarios", 1, critico: true, area: "Seguridad", prueba: "Usuario administrador");
            AgregarConteoMinimo(items, connection, "Roles", 1, critico: true, area: "Seguridad", prueba: "Rol principal");
            AgregarConteoMinimo(items, connection, "Productos", 1, critico: false, area: "Inventario", prueba: "Producto de prueba");
            AgregarConteoMinimo(items, connection, "Clientes", 1, critico: false, area: "Ventas", prueba: "Cliente de prueba");
            AgregarConteoMinimo(items, connection, "Proveedores", 1, critico: false, area: "Compras", prueba: "Proveedor de prueba");
            AgregarConteoMinimo(items, connection, "MetodosPago", 1, critico: true, area: "Caja", prueba: "Método de pago");
        }
        catch (Exception ex)
        {
            items.Add(Error("Datos mínimos", "Lectura", ex.Message, "Revise conexión SQL Server."));
        }
    }

    /// <summary>
    /// All five checks allow zero findings and are critical. If one query throws, for example
    /// because its table is missing, the remaining checks are skipped and a single critical item is
    /// added.
    /// </summary>
    private void EvaluarIntegridadOperativa(List<CleanPcReadinessItemModel> items)
    {
        try
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            // ISNULL makes a sale with a NULL Estado count as not voided, so it must have detail
            // lines.
            AgregarConteoMaximo(items, connection,
                "SELECT COUNT(*) FROM Ventas v WHERE ISNULL(v.Estado,'') <> 'Anulada' AND NOT EXISTS (SELECT 1 FROM VentaDetalles d WHERE d.VentaId = v.VentaId);",
                0, true, "Ventas", "Ventas sin detalle", "Todas las ventas tienen detalle.", "Corregir ventas sin detalle antes de PC limpia.");

            AgregarConteoMaximo(items, connection,
                "SELECT COUNT(*) FROM Compras c WHERE ISNULL(c.Estado,'') <> 'Anulada' AND NOT EXISTS (SELECT 1 FROM CompraDetalles d WHERE d.CompraId = c.CompraId);",
                0, true, "Compras", "Compras sin detalle", "Todas las compras tienen detalle.", "Corregir compras sin detalle antes de PC limpia.");

            AgregarConteoMaximo(items, connection,
                "SELECT COUNT(*) FROM Inventario WHERE Existencia < 0;",
                0, true, "Inventario", "Inventario negativo", "No hay inventario negativo.", "Corregir existencias negativas.");

            AgregarConteoMaximo(items, connection,
                "SELECT COUNT(*) FROM CuentasPorCobrar WHERE MontoPendiente < 0;",
                0, true, "Finanzas", "CxC negativas", "No hay CxC con saldo negativo.", "Corregir cuentas por cobrar con saldo inválido.");

            AgregarConteoMaximo(items, connection,
                "SELECT COUNT(*) FROM CuentasPorPagar WHERE MontoPendiente < 0;",
                0, true, "Finanzas", "CxP negativas", "No hay CxP con saldo negativo.", "Corregir cuentas por pagar con saldo inválido.");
        }
        catch (Exception ex)
        {
            items.Add(Error("Integridad operativa", "Validaciones", ex.Message, "Revise estructura de tablas operativas."));
        }
    }

    private void EvaluarLicenciamiento(List<CleanPcReadinessItemModel> items)
    {
        try
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            // Checking for the table first turns a missing table into its own item instead of a
            // generic exception from Contar.
            if (!TablaExiste(connection, "Licencias"))
            {
                items.Add(Error("Licenciamiento", "Tabla Licencias", "No existe la tabla Licencias.", "Aplicar patch de licenciamiento antes del instalador."));
                return;
            }

            var count = Contar(connection, "Licencias");
            // An empty Licencias table is only a warning, not a critical item.
            items.Add(count > 0
                ? Ok("Licenciamiento", "Registros", $"Licencias registradas: {count}.", "Probar activación/expiración en PC limpia.")
                : Warn("Licenciamiento", "Registros", "No hay licencias registradas todavía.", "Probar activación con SELNOLIA Serial Generator antes de cliente final."));
        }
        catch (Exception ex)
        {
            items.Add(Error("Licenciamiento", "Validación", ex.Message, "Revise tabla Licencias y conexión SQL Server."));
        }
    }

    /// <summary>
    /// This group has two independent parts. Folder checks run even if the database is unreachable,
    /// and the SQL part has its own try block.
    /// </summary>
    private void EvaluarFiscalDocumentalInstalacion(List<CleanPcReadinessItemModel> items)
    {
        var fiscalRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELNETIX BIOS", "SELNOLIA Enterprise", "Fiscal");

        foreach (var path in new[] { fiscalRoot, Path.Combine(fiscalRoot, "Xml"), Path.Combine(fiscalRoot, "Firmados"), Path.Combine(fiscalRoot, "Evidencias") })
        {
            try
            {
                Directory.CreateDirectory(path);
                var testFile = Path.Combine(path, ".selnolia_dgii_write_test");
                File.WriteAllText(testFile, DateTime.Now.ToString("O"));
                File.Delete(testFile);
                items.Add(Ok("Fiscal documental", Path.GetFileName(path), "Ruta fiscal disponible y escribible: " + path, "Mantener permisos de escritura para archivos locales, PDF, firma/sello y evidencia."));
            }
            catch (Exception ex)
            {
                items.Add(Error("Fiscal documental", Path.GetFileName(path), ex.Message, "Revise permisos de carpetas fiscales en ProgramData."));
            }
        }

        try
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            foreach (var table in new[] { "Comprobantes", "FacturasElectronicas", "DgiiFiscalConfiguracion", "DgiiEnviosHistorial", "DgiiFiscalLogs" })
            {
                items.Add(TablaExiste(connection, table)
                    ? Ok("Fiscal documental", table, "Tabla fiscal disponible para instalación limpia.", "Sin acción.")
                    : Error("Fiscal documental", table, "Tabla fiscal no existe.", "Aplique migraciones fiscales antes de instalador final."));
            }

            // Any row with sending enabled counts as a critical finding. If
            // DgiiFiscalConfiguracion is missing, this query throws and the catch adds a second
            // critical item after the missing-table item above.
            AgregarConteoMaximo(items, connection,
                "SELECT COUNT(*) FROM DgiiFiscalConfiguracion WHERE EnvioHabilitado = 1;",
                0, true, "Fiscal documental", "Conexión directa apagada", "La conexión directa con DGII está apagada.", "Guarde Datos fiscales documentales para operar solo con preparación, impresión y entrega física.");
        }
        catch (Exception ex)
        {
            items.Add(Error("Fiscal documental", "Validación SQL fiscal", ex.Message, "Revise conexión SQL Server y estructura fiscal documental."));
        }
    }

    /// <summary>
    /// Example: Productos with 0 rows and critico false adds a warning. Empresas with 0 rows and
    /// critico true adds a critical item. Three or more Empresas rows adds an OK item that shows
    /// the count.
    /// </summary>
    private static void AgregarConteoMinimo(List<CleanPcReadinessItemModel> items, SqlConnection connection, string tabla, int minimo, bool critico, string area, string prueba)
    {
        if (!TablaExiste(connection, tabla))
        {
            items.Add(critico
                ? Error(area, prueba, $"La tabla {tabla} no existe.", "Aplique scripts SQL antes de PC limpia.")
                : Warn(area, prueba, $"La tabla {tabla} no existe.", "Aplique scripts SQL para completar el módulo."));
            return;
        }

        var count = Contar(connection, tabla);

        if (count >= minimo)
        {
            items.Add(Ok(area, prueba, $"Registros encontrados en {tabla}: {count}.", "Mantener datos de prueba para evidencia."));
            return;
        }

        if (critico)
            items.Add(Error(area, prueba, $"No hay registros mínimos en {tabla}.", "Complete el registro mínimo antes de PC limpia."));
        else
            items.Add(Warn(area, prueba, $"No hay registros mínimos en {tabla}.", "Registrar datos de prueba antes de entrega final."));
    }

    /// <summary>
    /// The query must return a single count. When the count is at or below maximo, the caller's
    /// okDetalle is used. Otherwise the detail reports the number of findings.
    /// </summary>
    private static void AgregarConteoMaximo(List<CleanPcReadinessItemModel> items, SqlConnection connection, string sql, int maximo, bool critico, string area, string prueba, string okDetalle, string accion)
    {
        using var command = new SqlCommand(sql, connection);
        var value = Convert.ToInt32(command.ExecuteScalar());

        if (value <= maximo)
        {
            items.Add(Ok(area, prueba, okDetalle, "Mantener validación en cero."));
            return;
        }

        if (critico)
            items.Add(Error(area, prueba, $"Hallazgos: {value}.", accion));
        else
            items.Add(Warn(area, prueba, $"Hallazgos: {value}.", accion));
    }

    /// <summary>
    /// The lookup matches the table name in any schema of the current database, not only dbo.
    /// </summary>
    private static bool TablaExiste(SqlConnection connection, string tabla)
    {
        using var command = new SqlCommand("SELECT COUNT(*) FROM sys.tables WHERE name = @Tabla;", connection);
        command.Parameters.AddWithValue("@Tabla", tabla);
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    private static int Contar(SqlConnection connection, string tabla)
    {
        // The name is wrapped in brackets with any ']' doubled, so the whole string stays one
        // identifier.
        using var command = new SqlCommand($"SELECT COUNT(*) FROM [{tabla.Replace("]", "]]")}];", connection);
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// The search looks from the build output upward for a folder that contains both Deployment and
    /// SELNOLIA.Desktop.
    /// </summary>
    private static string? BuscarSourceRoot(string start)
    {
        var dir = new DirectoryInfo(start);

        // At most eight levels are checked, starting with start itself, and the walk stops early
        // at the filesystem root, where Parent is null.
        for (var i = 0; i < 8 && dir is not null; i++, dir = dir.Parent)
        {
            var root = Path.Combine(dir.FullName, "Deployment");
            var src = Path.Combine(dir.FullName, "SELNOLIA.Desktop");
            if (Directory.Exists(root) && Directory.Exists(src))
                return dir.FullName;
        }

        // The current working directory is used as a fallback for runs where the output folder is
        // outside that tree.
        var current = Directory.GetCurrentDirectory();
        if (Directory.Exists(Path.Combine(current, "Deployment")) && Directory.Exists(Path.Combine(current, "SELNOLIA.Desktop")))
            return current;

        return null;
    }

    /// <summary>
    /// The Estado and Nivel strings set here are what the CSV exports for each item.
    /// </summary>
    private static CleanPcReadinessItemModel Ok(string area, string prueba, string detalle, string accion) => new()
    {
        Estado = "OK",
        Nivel = "Info",
        Area = area,
        Prueba = prueba,
        Detalle = detalle,
        AccionRecomendada = accion
    };

    private static CleanPcReadinessItemModel Warn(string area, string prueba, string detalle, string accion) => new()
    {
        Estado = "ADVERTENCIA",
        Nivel = "Advertencia",
        Area = area,
        Prueba = prueba,
        Detalle = detalle,
        AccionRecomendada = accion
    };

    private static CleanPcReadinessItemModel Error(string area, string prueba, string detalle, string accion) => new()
    {
        Estado = "ERROR",
        Nivel = "Crítico",
        Area = area,
        Prueba = prueba,
        Detalle = detalle,
        AccionRecomendada = accion
    };

    private static string Csv(string value)
    {
        // Quotes are doubled and the value is wrapped in quotes, so 'a"b' becomes "a""b". A null
        // value becomes an empty quoted field.
        var safe = (value ?? string.Empty).Replace("\"", "\"\"");
        return $"\"{safe}\"";
    }
}
