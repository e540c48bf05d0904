/*
 * Builds a commercial-readiness checklist from four sources: final system tests, the installation
 * diagnostic, schema checks run directly against SQL Server, and file checks in the application
 * output folder. It then scores that checklist. EjecutarEvaluacion fills one list in a fixed
 * order. ObtenerResumen turns that list into weighted percentages, an overall state and a next
 * action. ExportarCsv writes the summary and the items to a timestamped CSV and tries to store a
 * snapshot row in the database. Each item carries Peso, Aprobado and Critico, which drive every
 * score, so the caller passes the list produced by EjecutarEvaluacion to the other two methods.
 */
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Calcula el estado de preparación comercial final.
/// </summary>
public class CommercialReadinessService
{
    private readonly FinalSystemTestService _finalSystemTestService = new();
    private readonly InstallationDiagnosticService _installationDiagnosticService = new();
    private readonly DatabaseService _databaseService = new();

    /// <summary>
    /// Blocks are appended in order: tests, installation, database schema, then commercial files. A
    /// database failure adds one critical item instead of propagating.
    /// </summary>
    public List<CommercialReadinessItemModel> EjecutarEvaluacion()
    {
        var items = new List<CommercialReadinessItemModel>();
        AgregarPruebasFinales(items);
        AgregarDiagnosticoInstalacion(items);
        AgregarValidacionesBdReal(items);
        AgregarValidacionesComerciales(items);
        return items;
    }

    public CommercialReadinessSummaryModel ObtenerResumen(List<CommercialReadinessItemModel> items)
    {
        var total = items.Count;
        var aprobadas = items.Count(x => x.Aprobado);
        var criticas = items.Count(x => x.Critico);
        // Warnings are items that are neither approved nor critical; they feed a separate, smaller
        // penalty than critical items.
        var advertencias = items.Count(x => !x.Aprobado && !x.Critico);

        // Each weight is clamped to at least 1, so a zero or negative Peso still counts. pesoTotal
        // can only be 0 for an empty list, which then scores 0%.
        var pesoTotal = items.Sum(x => Math.Max(1, x.Peso));
        var pesoAprobado = items.Where(x => x.Aprobado).Sum(x => Math.Max(1, x.Peso));
        var porcentajeBase = pesoTotal == 0 ? 0m : Math.Round((decimal)pesoAprobado / pesoTotal * 100m, 2);

        // Example: eight approved items of weight 3 (24), one critical item of weight 5 and one
        // warning of weight 2 give a base of 24/31, or 77.42%. The commercial score is then 77.42
        // − 4.5 − 1.25 = 71.67, clamped to the range 0 to 100.
        var penalizacionCritica = criticas * 4.5m;
        var penalizacionAdvertencia = advertencias * 1.25m;
        var porcentajeComercial = Math.Max(0m, Math.Min(100m, porcentajeBase - penalizacionCritica - penalizacionAdvertencia));

        // The internal score uses milder penalties. With the same example, 77.42 − 2 − 0.5 =
        // 74.92.
        var porcentajeInterno = Math.Max(0m, Math.Min(100m, porcentajeBase - (criticas * 2m) - (advertencias * 0.5m)));

        var porcentajeInstalacion = CalcularInstalacion(items);

        // Any critical item decides the state and next action, even when many items pass; warnings
        // matter only when there are no critical items.
        var estado = criticas > 0
            ? "No listo para entrega comercial"
            : advertencias > 0
                ? "Candidato comercial con observaciones"
                : "Candidato comercial listo";

        var siguiente = criticas > 0
            ? "Corregir los puntos críticos antes de publicar o instalar en cliente."
            : advertencias > 0
                ? "Cerrar observaciones, ejecutar una prueba de PC limpia y generar paquete Release firmado."
                : "Preparar instalador final, firmar publicación y ejecutar prueba en PC limpia.";

        return new CommercialReadinessSummaryModel
        {
            Total = total,
            Aprobadas = aprobadas,
            Advertencias = advertencias,
            Criticas = criticas,
            PorcentajeInterno = Math.Round(porcentajeInterno, 2),
            PorcentajeComercial = Math.Round(porcentajeComercial, 2),
            PorcentajeInstalacion = Math.Round(porcentajeInstalacion, 2),
            EstadoGeneral = estado,
            SiguienteAccion = siguiente
        };
    }

    private void AgregarPruebasFinales(List<CommercialReadinessItemModel> items)
    {
        // Weight is 5 for critical, 3 for approved and 2 otherwise. Critical is checked first, so
        // an item that is both critical and approved still weighs 5.
        foreach (var prueba in _finalSystemTestService.EjecutarPruebasFinales())
        {
            items.Add(new CommercialReadinessItemModel
            {
                Bloque = "Pruebas finales reales",
                Area = prueba.Categoria,
                Estado = prueba.Estado,
                Nivel = prueba.Nivel,
                Detalle = prueba.Prueba + ": " + prueba.Detalle,
                Recomendacion = prueba.Recomendacion,
                Peso = prueba.Critico ? 5 : prueba.Aprobado ? 3 : 2,
                Aprobado = prueba.Aprobado,
                Critico = prueba.Critico
            });
        }
    }

    private void AgregarDiagnosticoInstalacion(List<CommercialReadinessItemModel> items)
    {
        foreach (var diagnostico in _installationDiagnosticService.Ejecutar())
        {
            // An item is approved only when Estado equals "OK", ignoring case. Any other text,
            // including an empty one, is treated as not approved.
            var aprobado = string.Equals(diagnostico.Estado, "OK", StringComparison.OrdinalIgnoreCase);

            items.Add(new CommercialReadinessItemModel
            {
                Bloque = "Instalación / Distribución",
                Area = diagnostico.Area,
                Estado = diagnostico.Estado,
                Nivel = diagnostico.Critico ? "CRÍTICO" : aprobado ? "OK" : "ADVERTENCIA",
                Detalle = diagnostico.Detalle,
                Recomendacion = diagnostico.Recomendacion,
                Peso = diagnostico.Critico ? 5 : aprobado ? 3 : 2,
                Aprobado = aprobado,
                Critico = diagnostico.Critico
            });
        }
    }

    private void AgregarValidacionesBdReal(List<CommercialReadinessItemModel> items)
    {
        // All schema checks share one open connection. The first exception stops the remaining
        // checks, keeps any items already added, and appends a single critical item carrying the
        // exception message.
        try
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            ValidarTablaReal(connection, items, "Auditoría real", "AuditoriaEventos", "La BD real de SELNOLIA usa AuditoriaEventos como tabla oficial de auditoría.");
            ValidarTablaReal(connection, items, "Comprobantes reales", "Comprobantes", "La BD real usa Comprobantes como tabla base de NCF/secuencias.");
            ValidarTablaReal(connection, items, "Secuencias fiscales", "SecuenciasFiscales", "SecuenciasFiscales debe existir para asignar NCF/e-NCF desde Facturación Electrónica.");
            ValidarTablaReal(connection, items, "Configuración fiscal documental", "DgiiFiscalConfiguracion", "Configuración fiscal usada para preparación, impresión, firma/sello y entrega física.");
            ValidarTablaReal(connection, items, "Historial fiscal documental", "DgiiEnviosHistorial", "Historial de preparación, impresión, firma/sello, PDF y entrega física.");

            // The columns are looked up through OBJECT_ID, so a missing FacturasElectronicas table
            // also shows up as each of these columns missing.
            ValidarColumna(connection, items, "FacturasElectronicas", "RutaXMLFirmado", "Evidencia firma/sello");
            ValidarColumna(connection, items, "FacturasElectronicas", "RutaPDF", "PDF fiscal documental");
            ValidarColumna(connection, items, "FacturasElectronicas", "FechaFirmaXML", "Fecha firma/sello");
        }
        catch (Exception ex)
        {
            items.Add(new CommercialReadinessItemModel
            {
                Bloque = "BD real SELNOLIA",
                Area = "Conexión SQL",
                Estado = "ERROR",
                Nivel = "CRÍTICO",
                Detalle = ex.Message,
                Recomendacion = "Revise conexión SQL Server antes de evaluar preparación comercial.",
                Peso = 5,
                Aprobado = false,
                Critico = true
            });
        }
    }

    private void AgregarValidacionesComerciales(List<CommercialReadinessItemModel> items)
    {
        // A missing logo or icon produces only a warning, never a critical item.
        AgregarArchivoComercial(items, "Logo SELNOLIA", Path.Combine(AppContext.BaseDirectory, "Assets", "logo_selnolia.png"));
        AgregarArchivoComercial(items, "Logo RENTATRO", Path.Combine(AppContext.BaseDirectory, "Assets", "rentatro_logo.png"));
        AgregarArchivoComercial(items, "Icono aplicación", Path.Combine(AppContext.BaseDirectory, "Assets", "selnolia.ico"));

        // The Deployment folder is accepted either under the base directory or three levels above
        // it. Only its existence is checked, not its contents.
        var deploymentExists = Directory.Exists(Path.Combine(AppContext.BaseDirectory, "Deployment")) ||
                               Directory.Exists(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "Deployment"));

        items.Add(new CommercialReadinessItemModel
        {
            Bloque = "Distribución comercial",
            Area = "Scripts de despliegue",
            Estado = deploymentExists ? "OK" : "ADVERTENCIA",
            Nivel = deploymentExists ? "OK" : "ADVERTENCIA",
            Detalle = deploymentExists ? "Carpeta Deployment encontrada." : "No se detectó carpeta Deployment en la ruta de ejecución actual.",
            Recomendacion = deploymentExists ? "Scripts listos para preparación Release." : "En desarrollo puede estar fuera del bin; verifique antes de publicar.",
            Peso = deploymentExists ? 3 : 2,
            Aprobado = deploymentExists,
            Critico = false
        });
    }

    /// <summary>
    /// A missing table is critical with weight 5, while a found table weighs 4, which is more than
    /// the 3 given to other approved items.
    /// </summary>
    private static void ValidarTablaReal(SqlConnection connection, List<CommercialReadinessItemModel> items, string area, string tabla, string descripcion)
    {
        var existe = ExisteTabla(connection, tabla);

        items.Add(new CommercialReadinessItemModel
        {
            Bloque = "BD real SELNOLIA",
            Area = area,
            Estado = existe ? "OK" : "ERROR",
            Nivel = existe ? "OK" : "CRÍTICO",
            Detalle = existe ? $"Tabla dbo.{tabla} encontrada. {descripcion}" : $"No existe dbo.{tabla}.",
            Recomendacion = existe ? "Conectado correctamente a la estructura real." : "Ejecute actualizaciones SQL o revise si la BD cargada es la correcta.",
            Peso = existe ? 4 : 5,
            Aprobado = existe,
            Critico = !existe
        });
    }

    private static void ValidarColumna(SqlConnection connection, List<CommercialReadinessItemModel> items, string tabla, string columna, string area)
    {
        var existe = ExisteColumna(connection, tabla, columna);

        items.Add(new CommercialReadinessItemModel
        {
            Bloque = "BD real SELNOLIA",
            Area = area,
            Estado = existe ? "OK" : "ERROR",
            Nivel = existe ? "OK" : "CRÍTICO",
            Detalle = existe ? $"Columna dbo.{tabla}.{columna} encontrada." : $"Falta dbo.{tabla}.{columna}.",
            Recomendacion = existe ? "Estructura fiscal verificada." : "Aplique actualizaciones SQL antes de usar el Centro fiscal documental.",
            Peso = existe ? 4 : 5,
            Aprobado = existe,
            Critico = !existe
        });
    }

    private static void AgregarArchivoComercial(List<CommercialReadinessItemModel> items, string area, string path)
    {
        // Only the file's existence is checked. Detail shows the full path either way, so the
        // expected location is visible in the report.
        var existe = File.Exists(path);
        items.Add(new CommercialReadinessItemModel
        {
            Bloque = "Distribución comercial",
            Area = area,
            Estado = existe ? "OK" : "ADVERTENCIA",
            Nivel = existe ? "OK" : "ADVERTENCIA",
            Detalle = existe ? path : "No encontrado en salida actual: " + path,
            Recomendacion = existe ? "Archivo incluido correctamente en salida." : "Compile/Rebuild o verifique que el asset esté como Content/Copy to Output.",
            Peso = existe ? 3 : 2,
            Aprobado = existe,
            Critico = false
        });
    }

    public string ExportarCsv(IEnumerable<CommercialReadinessItemModel> items, CommercialReadinessSummaryModel resumen)
    {
        // EnsureEnvironment is called before ReportsDirectory is used. The file name has
        // one-second resolution, and the writer opens with append false, so two exports in the
        // same second write to the same file and the second replaces the first.
        RuntimePathService.EnsureEnvironment();
        var ruta = Path.Combine(RuntimePathService.ReportsDirectory, $"SELNOLIA_Preparacion_Comercial_{DateTime.Now:yyyyMMdd_HHmmss}.csv");

        // Encoding.UTF8 makes StreamWriter emit a byte-order mark at the start of the file.
        using var writer = new StreamWriter(ruta, false, Encoding.UTF8);
        writer.WriteLine("EstadoGeneral,PorcentajeInterno,PorcentajeComercial,PorcentajeInstalacion,Total,Aprobadas,Advertencias,Criticas,SiguienteAccion");
        // N2 formatting follows the current culture and may contain commas, but every field is
        // quoted by Csv, so the column count stays fixed.
        writer.WriteLine(string.Join(",", new[]
        {
            Csv(resumen.EstadoGeneral),
            Csv(resumen.PorcentajeInterno.ToString("N2")),
            Csv(resumen.PorcentajeComercial.ToString("N2")),
            Csv(resumen.PorcentajeInstalacion.ToString("N2")),
            Csv(resumen.Total.ToString()),
            Csv(resumen.Aprobadas.ToString()),
            Csv(resumen.Advertencias.ToString()),
            Csv(resumen.Criticas.ToString()),
            Csv(resumen.SiguienteAccion)
        }));
        // The blank line separates the one-row summary section from the item table that follows
        // it.
        writer.WriteLine();
        writer.WriteLine("Bloque,Area,Estado,Nivel,Peso,Aprobado,Critico,Detalle,Recomendacion");

        foreach (var item in items)
        {
            writer.WriteLine(string.Join(",", new[]
            {
                Csv(item.Bloque),
                Csv(item.Area),
                Csv(item.Estado),
                Csv(item.Nivel),
                Csv(item.Peso.ToString()),
                Csv(item.Aprobado ? "SI" : "NO"),
                Csv(item.Critico ? "SI" : "NO"),
                Csv(item.Detalle),
                Csv(item.Recomendacion)
            }));
        }

        // The snapshot stores the summary values and the file path, not the CSV contents.
        GuardarSnapshotBd(items, resumen, ruta);

        return ruta;
    }

    private void GuardarSnapshotBd(
        IEnumerable<CommercialReadinessItemModel> items,
        CommercialReadinessSummaryModel resumen,
        string rutaArchivo)
    {
        // The insert runs only if dbo.PreparacionComercialHistorial exists, and any error is
        // swallowed, so ExportarCsv still returns the path.
        try
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            using var command = new SqlCommand(@"
                IF OBJECT_ID('dbo.PreparacionComercialHistorial', 'U') IS NOT NULL
                BEGIN
                    INSERT INTO dbo.PreparacionComercialHistorial
                    (Fecha, EstadoGeneral, PorcentajeInterno, PorcentajeComercial, PorcentajeInstalacion, TotalPruebas, Aprobadas, Advertencias, Criticas, RutaReporte, Equipo)
                    VALUES
                    (SYSDATETIME(), @EstadoGeneral, @Interno, @Comercial, @Instalacion, @Total, @Aprobadas, @Advertencias, @Criticas, @Ruta, @Equipo);
                END;", connection);

            command.Parameters.AddWithValue("@EstadoGeneral", resumen.EstadoGeneral);
            command.Parameters.AddWithValue("@Interno", resumen.PorcentajeInterno);
            command.Parameters.AddWithValue("@Comercial", resumen.PorcentajeComercial);
            command.Parameters.AddWithValue("@Instalacion", resumen.PorcentajeInstalacion);
            command.Parameters.AddWithValue("@Total", resumen.Total);
            command.Parameters.AddWithValue("@Aprobadas", resumen.Aprobadas);
            command.Parameters.AddWithValue("@Advertencias", resumen.Advertencias);
            command.Parameters.AddWithValue("@Criticas", resumen.Criticas);
            command.Parameters.AddWithValue("@Ruta", rutaArchivo);
            command.Parameters.AddWithValue("@Equipo", Environment.MachineName);
            command.ExecuteNonQuery();
        }
        catch
        {
            // Exportar CSV no debe fallar si no se puede guardar el historial en la BD.
        }
    }

    private static decimal CalcularInstalacion(List<CommercialReadinessItemModel> items)
    {
        // The match covers both the "Instalación / Distribución" and "Distribución comercial"
        // blocks. It is ordinal and case-sensitive, so renaming a Bloque changes which items count
        // here.
        var bloque = items.Where(x => x.Bloque.Contains("Instalación") || x.Bloque.Contains("Distribución")).ToList();
        if (bloque.Count == 0)
        {
            return 0m;
        }

        var total = bloque.Sum(x => Math.Max(1, x.Peso));
        var aprobado = bloque.Where(x => x.Aprobado).Sum(x => Math.Max(1, x.Peso));
        var porcentaje = total == 0 ? 0m : (decimal)aprobado / total * 100m;
        // Example: weights 3 and 3 approved, 2 as a warning and 5 as critical give 6/13, or
        // 46.15%. Subtracting 5 and 1.5 leaves 39.65. Rounding is left to ObtenerResumen.
        porcentaje -= bloque.Count(x => x.Critico) * 5m;
        porcentaje -= bloque.Count(x => !x.Aprobado && !x.Critico) * 1.5m;
        return Math.Max(0m, Math.Min(100m, porcentaje));
    }

    private static bool ExisteTabla(SqlConnection connection, string tabla)
    {
        // OBJECT_ID yields NULL for an unknown name, so the count is 0. Only user tables (type
        // 'U') count; a view with the same name reports false.
        using var command = new SqlCommand("SELECT COUNT(1) FROM sys.objects WHERE object_id = OBJECT_ID(@Tabla) AND type = 'U';", connection);
        command.Parameters.AddWithValue("@Tabla", "dbo." + tabla);
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    private static bool ExisteColumna(SqlConnection connection, string tabla, string columna)
    {
        using var command = new SqlCommand("SELECT COUNT(1) FROM sys.columns WHERE object_id = OBJECT_ID(@Tabla) AND name = @Columna;", connection);
        command.Parameters.AddWithValue("@Tabla", "dbo." + tabla);
        command.Parameters.AddWithValue("@Columna", columna);
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    private static string Csv(string? value)
    {
        // Null becomes an empty quoted field. Embedded quotes are doubled, and CR and LF become
        // spaces, so each record stays on one physical line.
        var text = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Replace("\"", "\"\"");
        return "\"" + text + "\"";
    }
}
