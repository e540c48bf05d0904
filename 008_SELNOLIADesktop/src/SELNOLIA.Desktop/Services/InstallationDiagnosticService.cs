/*
 * Builds an installation health report as a list of rows, each with an area, a status, a detail, a
 * recommendation and a critical flag. Ejecutar runs seven checks in a fixed order, and each one
 * appends to the same list. Most checks catch their own exceptions and turn them into ERROR or
 * ADVERTENCIA rows, so one failing check does not stop the others. ExportarCsv takes any such list
 * and writes it to a timestamped CSV file in the reports directory.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public class InstallationDiagnosticService
{
    /// <summary>
    /// Rows come out in call order. One check can add several rows, such as one per directory or
    /// one per file. Each call starts with a new list.
    /// </summary>
    public List<InstallationDiagnosticItemModel> Ejecutar()
    {
        var items = new List<InstallationDiagnosticItemModel>();

        RevisarSistemaOperativo(items);
        RevisarRutas(items);
        RevisarEscritura(items);
        RevisarSql(items);
        RevisarLicencia(items);
        RevisarArchivosCriticos(items);
        RevisarFiscalDocumental(items);

        return items;
    }

    /// <summary>
    /// Only the 64-bit flag sets the status. A non-64-bit system is the only critical case here.
    /// The machine and user names are reported but not checked.
    /// </summary>
    private static void RevisarSistemaOperativo(List<InstallationDiagnosticItemModel> items)
    {
        var is64 = Environment.Is64BitOperatingSystem;
        items.Add(new InstallationDiagnosticItemModel
        {
            Area = "Sistema operativo",
            Estado = is64 ? "OK" : "ADVERTENCIA",
            Detalle = $"Equipo: {Environment.MachineName}. Usuario: {Environment.UserName}. SO 64 bits: {(is64 ? "Sí" : "No")}",
            Recomendacion = is64 ? "Equipo compatible para instalación comercial x64." : "Use Windows x64 para instalación comercial.",
            Critico = !is64
        });
    }

    private static void RevisarRutas(List<InstallationDiagnosticItemModel> items)
    {
        // Any exception from path setup becomes a critical ERROR row that carries its message. The
        // next check, RevisarEscritura, still runs after such a failure.
        try
        {
            RuntimePathService.EnsureEnvironment();
            items.Add(new InstallationDiagnosticItemModel
            {
                Area = "Rutas ProgramData",
                Estado = "OK",
                Detalle = RuntimePathService.ProgramDataRoot,
                Recomendacion = "Las carpetas comerciales fueron creadas correctamente.",
                Critico = false
            });
        }
        catch (Exception ex)
        {
            items.Add(new InstallationDiagnosticItemModel
            {
                Area = "Rutas ProgramData",
                Estado = "ERROR",
                Detalle = ex.Message,
                Recomendacion = "Ejecute SELNOLIA como administrador una vez o revise permisos de ProgramData.",
                Critico = true
            });
        }
    }

    private static void RevisarEscritura(List<InstallationDiagnosticItemModel> items)
    {
        // Each required directory gets its own row. A failure is caught inside the loop, so the
        // remaining directories are still tested. Enumerating RequiredDirectories itself is
        // outside any try.
        foreach (var ruta in RuntimePathService.RequiredDirectories)
        {
            try
            {
                RuntimePathService.EnsureWritable(ruta);
                items.Add(new InstallationDiagnosticItemModel
                {
                    Area = "Permisos de escritura",
                    Estado = "OK",
                    Detalle = ruta,
                    Recomendacion = "Permiso correcto.",
                    Critico = false
                });
            }
            catch (Exception ex)
            {
                items.Add(new InstallationDiagnosticItemModel
                {
                    Area = "Permisos de escritura",
                    Estado = "ERROR",
                    Detalle = $"{ruta}: {ex.Message}",
                    Recomendacion = "Conceda permisos Modify a Users para esta carpeta o reinstale con privilegios de administrador.",
                    Critico = true
                });
            }
        }
    }

    private static void RevisarSql(List<InstallationDiagnosticItemModel> items)
    {
        try
        {
            var database = new DatabaseService();
            // There are two ways to fail: the test returns false, or the service throws. Both give
            // a critical ERROR row, but only the exception path reports a message.
            var ok = database.ProbarConexion();

            items.Add(new InstallationDiagnosticItemModel
            {
                Area = "SQL Server",
                Estado = ok ? "OK" : "ERROR",
                Detalle = ok ? "Conexión SQL Server correcta." : "No fue posible conectar con SQL Server.",
                Recomendacion = ok
                    ? "La conexión actual puede usarse en producción local."
                    : "Revise LocalDB, instancia SQL, base de datos y configuración guardada.",
                Critico = !ok
            });
        }
        catch (Exception ex)
        {
            items.Add(new InstallationDiagnosticItemModel
            {
                Area = "SQL Server",
                Estado = "ERROR",
                Detalle = ex.Message,
                Recomendacion = "Verifique SQL Server LocalDB/Express y permisos de la base de datos.",
                Critico = true
            });
        }
    }

    private static void RevisarLicencia(List<InstallationDiagnosticItemModel> items)
    {
        try
        {
            var service = new LicenciaService();
            var estado = service.ObtenerEstadoActual();

            // An invalid license, or any exception while reading it, gives ADVERTENCIA with
            // Critico false, so license problems are not reported as critical.
            items.Add(new InstallationDiagnosticItemModel
            {
                Area = "Licencia",
                Estado = estado.EsValida ? "OK" : "ADVERTENCIA",
                Detalle = estado.Mensaje,
                Recomendacion = estado.EsValida
                    ? "Licencia activa."
                    : "Active SELNOLIA con un serial válido antes de entregar a cliente.",
                Critico = false
            });
        }
        catch (Exception ex)
        {
            items.Add(new InstallationDiagnosticItemModel
            {
                Area = "Licencia",
                Estado = "ADVERTENCIA",
                Detalle = ex.Message,
                Recomendacion = "Abra Configuración > Licencia y valide la activación.",
                Critico = false
            });
        }
    }

    private static void RevisarArchivosCriticos(List<InstallationDiagnosticItemModel> items)
    {
        var root = AppContext.BaseDirectory;
        var required = new[]
        {
            "SELNOLIA.Desktop.exe",
            "SELNOLIA.Desktop.dll",
            "SELNOLIA.Core.dll",
            "SELNOLIA.Data.dll",
            "SELNOLIA.Security.dll"
        };

        foreach (var file in required)
        {
            // Each file is looked up relative to the running application's base directory. A
            // missing file only produces a non-critical warning.
            var exists = File.Exists(Path.Combine(root, file));
            items.Add(new InstallationDiagnosticItemModel
            {
                Area = "Archivos de aplicación",
                Estado = exists ? "OK" : "ADVERTENCIA",
                Detalle = exists ? file : $"No encontrado en ejecución actual: {file}",
                Recomendacion = exists
                    ? "Archivo encontrado."
                    : "En modo desarrollo puede no existir. En carpeta publicada debe existir.",
                Critico = false
            });
        }
    }

    private static void RevisarFiscalDocumental(List<InstallationDiagnosticItemModel> items)
    {
        try
        {
            var configService = new DgiiFiscalConfigurationService();
            var configuracion = configService.ObtenerConfiguracion();
            // A reference to the protected store short-circuits this check. A PENDIENTE row is
            // added and the method returns without reading the certificate.
            if (ProtectedFiscalCertificateStore.IsReference(configuracion.CertificadoRuta))
            {
                items.Add(new InstallationDiagnosticItemModel
                {
                    Area = "Fiscal documental",
                    Estado = "PENDIENTE",
                    Detalle = "Certificado referenciado en almacen privado. Este diagnostico no abre material sensible.",
                    Recomendacion = "Valide el certificado desde Datos fiscales documentales con una cuenta autorizada.",
                    Critico = false
                });
                return;
            }

            // A plain path counts as existing only if it is non-blank and the file is present. The
            // status is ADVERTENCIA in both cases, because even an existing loose PFX still has to
            // be imported.
            var certificadoExiste = !string.IsNullOrWhiteSpace(configuracion.CertificadoRuta) &&
                                    File.Exists(configuracion.CertificadoRuta);

            items.Add(new InstallationDiagnosticItemModel
            {
                Area = "Fiscal documental",
                Estado = "ADVERTENCIA",
                Detalle = certificadoExiste
                    ? configuracion.CertificadoRuta
                    : "Certificado PFX no configurado o no encontrado.",
                Recomendacion = certificadoExiste
                    ? "Importe el PFX desde Datos fiscales documentales para crear la copia privada requerida por la firma."
                    : "Configure los datos fiscales documentales si usará firma digital local; la entrega física puede operar sin conexión directa.",
                Critico = false
            });
        }
        catch (Exception ex)
        {
            items.Add(new InstallationDiagnosticItemModel
            {
                Area = "Fiscal documental",
                Estado = "ADVERTENCIA",
                Detalle = ex.Message,
                Recomendacion = "Aplique actualizaciones SQL y configure Datos fiscales documentales.",
                Critico = false
            });
        }
    }

    public string ExportarCsv(IEnumerable<InstallationDiagnosticItemModel> items)
    {
        RuntimePathService.EnsureEnvironment();
        // The name carries the local time to the second. Two exports in the same second use the
        // same name, and because append is false the second one overwrites the first.
        var ruta = Path.Combine(
            RuntimePathService.ReportsDirectory,
            $"diagnostico-instalacion-{DateTime.Now:yyyyMMdd-HHmmss}.csv");

        using var writer = new StreamWriter(ruta, false, Encoding.UTF8);
        // The header's column order must match the order of the Csv(...) values written in each
        // row below.
        writer.WriteLine("Area,Estado,Critico,Detalle,Recomendacion");

        foreach (var item in items)
        {
            writer.WriteLine(string.Join(",",
                Csv(item.Area),
                Csv(item.Estado),
                Csv(item.Critico ? "SI" : "NO"),
                Csv(item.Detalle),
                Csv(item.Recomendacion)));
        }

        return ruta;
    }

    private static string Csv(string? value)
    {
        // Every field is quoted. CR and LF become spaces so each record stays on one line, and
        // embedded quotes are doubled. For example, null gives "" and ab"c gives "ab""c".
        var text = (value ?? string.Empty)
            .Replace("\r", " ")
            .Replace("\n", " ")
            .Replace("\"", "\"\"");

        return $"\"{text}\"";
    }
}
