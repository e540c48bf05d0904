/*
 * Runs a release-readiness checklist and turns each check into a ReleaseCandidateItemModel built
 * by Ok, Advertencia or Critico. Evaluar first checks deployment and documentation files on disk
 * and makes sure the ProgramData folders are writable. It then opens one SQL Server connection and
 * runs table-presence, minimum-row, consistency, license and fiscal checks in a fixed order,
 * appending to one shared list. ObtenerResumen reduces that list to a weighted percentage, an
 * overall state and a next-step message. The file and folder checks always run, so their items
 * survive a database failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services
{
    public class ReleaseCandidateFinalService
    {
        /// <summary>
        /// Used only to supply the connection string in Evaluar; each service instance creates its
        /// own.
        /// </summary>
        private readonly DatabaseService _databaseService = new DatabaseService();

        /// <summary>
        /// The list order follows the call order below. Callers pass the returned list to
        /// ObtenerResumen.
        /// </summary>
        public List<ReleaseCandidateItemModel> Evaluar()
        {
            var items = new List<ReleaseCandidateItemModel>();

            // These two checks touch only the file system, so they run before the connection is
            // attempted and are kept even if SQL Server cannot be reached.
            EvaluarArchivos(items);
            EvaluarRutasProgramData(items);

            // All five database checks share this one open connection. An exception from opening
            // it or from any later query stops the remaining checks, but items already added stay
            // in the list. The catch then adds a single critical item.
            try
            {
                using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
                connection.Open();

                EvaluarBaseDatos(connection, items);
                EvaluarDatosMinimos(connection, items);
                EvaluarIntegridadOperativa(connection, items);
                EvaluarLicencia(connection, items);
                EvaluarFiscalDocumental(connection, items);
            }
            catch (Exception ex)
            {
                items.Add(Critico(
                    "SQL Server",
                    "Conexión a base de datos",
                    ex.Message,
                    "Revise Configuración → Base de datos antes de declarar Release Candidate."));
            }

            return items;
        }

        public ReleaseCandidateFinalSummaryModel ObtenerResumen(List<ReleaseCandidateItemModel> items)
        {
            // Weights come from the factories: Ok 2, Advertencia 1, Critico 3. The inner Math.Max
            // treats a zero or negative weight as 1. The outer Math.Max keeps total at least 1, so
            // an empty list does not divide by zero. Items in none of the three states still add
            // to total.
            var total = Math.Max(1, items.Sum(x => Math.Max(1, x.Peso)));
            var correctos = items.Where(x => x.EsCorrecto).Sum(x => Math.Max(1, x.Peso));
            var advertencias = items.Where(x => x.EsAdvertencia).Sum(x => Math.Max(1, x.Peso));
            var criticos = items.Where(x => x.EsCritico).Sum(x => Math.Max(1, x.Peso));

            // Warnings earn half credit. Example: three Ok items (weight 6), one warning (1) and
            // one critical (3) give total 10, so (6 + 0.5) * 100 / 10 = 65.00.
            var porcentaje = Math.Round(((decimal)correctos + ((decimal)advertencias * 0.50m)) * 100m / total, 2);

            // Every weight is at least 1, so these sums are above zero exactly when at least one
            // item of that kind exists. A single critical item therefore blocks the release
            // regardless of the percentage.
            var estado = criticos > 0 ? "RC bloqueado" : advertencias > 0 ? "RC con observaciones" : "Release Candidate listo";
            var accion = criticos > 0
                ? "Corrija primero los controles críticos antes de compilar Release."
                : advertencias > 0
                    ? "Puede generar RC controlado, pero documente y revise las observaciones."
                    : "Puede congelar cambios, compilar Release, firmar y preparar instalador final.";

            // These counts are plain item counts, unlike the weighted percentage above.
            return new ReleaseCandidateFinalSummaryModel
            {
                TotalControles = items.Count,
                Correctos = items.Count(x => x.EsCorrecto),
                Advertencias = items.Count(x => x.EsAdvertencia),
                Criticos = items.Count(x => x.EsCritico),
                Porcentaje = porcentaje,
                EstadoGeneral = estado,
                SiguienteAccion = accion
            };
        }

        private void EvaluarArchivos(List<ReleaseCandidateItemModel> items)
        {
            // The project root is found by walking up from the running binaries. Deployment
            // scripts are expected under its Deployment folder and documents at the root itself.
            var raiz = BuscarRaizProyecto(AppDomain.CurrentDomain.BaseDirectory);
            var deployment = Path.Combine(raiz, "Deployment");

            // A missing file here is only a warning, never critical.
            AgregarArchivo(items, deployment, "BUILD_RELEASE.ps1", "Instalador", "Script de compilación Release");
            AgregarArchivo(items, deployment, "SIGN_RELEASE.ps1", "Instalador", "Script de firma Release");
            AgregarArchivo(items, deployment, "SELNOLIA_Enterprise_InnoSetup.iss", "Instalador", "Script Inno Setup");
            AgregarArchivo(items, raiz, "README.md", "Documentación", "README del proyecto");
            AgregarArchivo(items, raiz, "MANUAL_COMPILACION_SEGURA_SELNOLIA.md", "Documentación", "Manual de compilación segura");
            AgregarArchivo(items, raiz, "SECURITY_DISTRIBUTION_CHECKLIST.md", "Seguridad", "Checklist de distribución segura");
        }

        /// <summary>
        /// Creates any missing folder as a side effect. Each folder gets its own item, and a
        /// failure in one does not stop the others.
        /// </summary>
        private void EvaluarRutasProgramData(List<ReleaseCandidateItemModel> items)
        {
            var roots = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RENTATRO", "SELNOLIA Enterprise")
            };

            foreach (var root in roots)
            {
                foreach (var folder in new[] { "Logs", "Reports", "Support", "Fiscal", "Backups", "Updates" })
                {
                    var path = Path.Combine(root, folder);
                    try
                    {
                        Directory.CreateDirectory(path);
                        var test = Path.Combine(path, ".selnolia_write_test");
                        // Writing and deleting a probe file proves write access rather than just
                        // existence. Failure in the create, write or delete step produces a
                        // critical item for that folder.
                        File.WriteAllText(test, DateTime.Now.ToString("O"));
                        File.Delete(test);
                        items.Add(Ok("Rutas ProgramData", folder, "Ruta lista y escribible: " + path, "Sin acción."));
                    }
                    catch (Exception ex)
                    {
                        items.Add(Critico("Rutas ProgramData", folder, ex.Message, "Revise permisos de escritura en " + path + "."));
                    }
                }
            }
        }

        /// <summary>
        /// Each table is only looked up by name through TablaExiste. A missing one is critical, and
        /// no query is run against it here.
        /// </summary>
        private void EvaluarBaseDatos(SqlConnection connection, List<ReleaseCandidateItemModel> items)
        {
            var tables = new[]
            {
                "Empresas", "Sucursales", "Usuarios", "Roles", "Permisos", "Productos", "Inventario",
                "Ventas", "VentaDetalles", "Caja", "MovimientosCaja", "Compras", "CompraDetalles",
                "CuentasPorCobrar", "CuentasPorPagar", "ReportesGenerados", "Licencias", "AuditoriaEventos"
            };

            foreach (var table in tables)
            {
                var exists = TablaExiste(connection, table);
                items.Add(exists
                    ? Ok("Base de datos", table, "Tabla crítica disponible.", "Sin acción.")
                    : Critico("Base de datos", table, "Tabla crítica no existe.", "Aplique migraciones SQL pendientes."));
            }
        }

        private void EvaluarDatosMinimos(SqlConnection connection, List<ReleaseCandidateItemModel> items)
        {
            // The first four minimums are critical because configuration and security need at
            // least one row. Payment methods, products and inventory only raise warnings when
            // empty.
            AgregarMinimo(connection, items, "Empresas", 1, critico: true, "Configuración", "Empresa registrada");
            AgregarMinimo(connection, items, "Sucursales", 1, critico: true, "Configuración", "Sucursal registrada");
            AgregarMinimo(connection, items, "Usuarios", 1, critico: true, "Seguridad", "Usuario registrado");
            AgregarMinimo(connection, items, "Roles", 1, critico: true, "Seguridad", "Rol registrado");
            AgregarMinimo(connection, items, "MetodosPago", 1, critico: false, "Caja", "Métodos de pago registrados");
            AgregarMinimo(connection, items, "Productos", 1, critico: false, "Inventario", "Productos registrados");
            AgregarMinimo(connection, items, "Inventario", 1, critico: false, "Inventario", "Inventario inicial registrado");
        }

        /// <summary>
        /// Each query counts rows that break a rule, and the allowed maximum is 0. Receivable and
        /// payable balance checks pass false and yield warnings. The others are critical.
        /// </summary>
        private void EvaluarIntegridadOperativa(SqlConnection connection, List<ReleaseCandidateItemModel> items)
        {
            AgregarMaximo(connection, items,
                "SELECT COUNT(*) FROM Ventas v WHERE NOT EXISTS (SELECT 1 FROM VentaDetalles d WHERE d.VentaId = v.VentaId);",
                0, true, "Ventas", "Ventas sin detalle", "Corrija ventas incompletas antes del RC.");

            AgregarMaximo(connection, items,
                "SELECT COUNT(*) FROM Compras c WHERE NOT EXISTS (SELECT 1 FROM CompraDetalles d WHERE d.CompraId = c.CompraId);",
                0, true, "Compras", "Compras sin detalle", "Corrija compras incompletas antes del RC.");

            AgregarMaximo(connection, items,
                "SELECT COUNT(*) FROM Inventario WHERE Existencia < 0;",
                0, true, "Inventario", "Inventario negativo", "Corrija existencias negativas.");

            AgregarMaximo(connection, items,
                "SELECT COUNT(*) FROM CuentasPorCobrar WHERE MontoPendiente < 0 OR MontoPendiente > MontoOriginal;",
                0, false, "Finanzas", "CxC con saldo inválido", "Revise cuentas por cobrar.");

            AgregarMaximo(connection, items,
                "SELECT COUNT(*) FROM CuentasPorPagar WHERE MontoPendiente < 0 OR MontoPendiente > MontoOriginal;",
                0, false, "Finanzas", "CxP con saldo inválido", "Revise cuentas por pagar.");

            AgregarMaximo(connection, items,
                "SELECT COUNT(*) FROM Productos WHERE ISNULL(Activo,1)=1 AND (LTRIM(RTRIM(ISNULL(Nombre,'')))='' OR LTRIM(RTRIM(ISNULL(Codigo,'')))='');",
                0, true, "Inventario", "Productos activos incompletos", "Complete código y nombre de productos activos.");
        }

        private void EvaluarLicencia(SqlConnection connection, List<ReleaseCandidateItemModel> items)
        {
            // Licencias is checked again here so the query below never runs against a missing
            // table. The early return leaves exactly one licensing item.
            var exists = TablaExiste(connection, "Licencias");
            if (!exists)
            {
                items.Add(Critico("Licenciamiento", "Tabla Licencias", "No existe tabla Licencias.", "Aplique migraciones de licenciamiento."));
                return;
            }

            // A row counts only if its state is Activa or Vigente and its expiry is not yet past,
            // compared against the server clock.
            var licenciaActiva = ScalarInt(connection, @"
SELECT COUNT(*)
FROM Licencias
WHERE Estado IN ('Activa','Vigente')
  AND FechaExpiracion >= SYSDATETIME();");

            // Lacking a valid license is a warning, not a block.
            items.Add(licenciaActiva > 0
                ? Ok("Licenciamiento", "Licencia vigente", "Existe al menos una licencia activa o vigente.", "Sin acción.")
                : Advertencia("Licenciamiento", "Licencia vigente", "No se encontró licencia vigente en esta base.", "Pruebe activación real antes de entregar a cliente."));
        }

        private void EvaluarFiscalDocumental(SqlConnection connection, List<ReleaseCandidateItemModel> items)
        {
            var tablasFiscales = new[]
            {
                "Comprobantes",
                "FacturasElectronicas",
                "DgiiFiscalConfiguracion",
                "DgiiEnviosHistorial",
                "DgiiFiscalLogs"
            };

            // One item per fiscal table. These presence results do not gate the queries that
            // follow.
            foreach (var table in tablasFiscales)
            {
                items.Add(TablaExiste(connection, table)
                    ? Ok("Fiscal documental", "Tabla " + table, "Tabla fiscal disponible para RC final.", "Sin acción.")
                    : Critico("Fiscal documental", "Tabla " + table, "Tabla fiscal no existe.", "Aplique migraciones fiscales documentales antes del RC final."));
            }

            // Skips inactive rows, types starting with E2E and series starting with Z. It counts
            // rows with a blank type or series, a non-positive start or current sequence, a final
            // below the start, or an expiry before today.
            AgregarMaximo(connection, items, @"
SELECT COUNT(*)
FROM Comprobantes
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
                0, true,
                "Fiscal documental",
                "Secuencias fiscales válidas",
                "Corrija secuencias fiscales inválidas o vencidas.");

            // Counts sales that are not cancelled and have a non-blank comprobante number not
            // starting with Z, but no matching FacturasElectronicas row.
            AgregarMaximo(connection, items, @"
SELECT COUNT(*)
FROM Ventas v
WHERE ISNULL(v.Estado, '') <> 'Anulada'
  AND NULLIF(LTRIM(RTRIM(ISNULL(v.NumeroComprobante, ''))), '') IS NOT NULL
  AND ISNULL(v.NumeroComprobante, '') NOT LIKE 'Z%'
  AND NOT EXISTS (SELECT 1 FROM FacturasElectronicas fe WHERE fe.VentaId = v.VentaId);",
                0, true,
                "Fiscal documental",
                "Ventas con NCF preparadas",
                "Prepare ventas con NCF antes del RC final.");

            // Skips archived states and NCFs starting with Z. It counts invoices with a
            // non-positive VentaId, a blank NCF or a blank DGII state.
            AgregarMaximo(connection, items, @"
SELECT COUNT(*)
FROM FacturasElectronicas
WHERE ISNULL(EstadoDGII, '') NOT LIKE 'Archivado%'
  AND ISNULL(NCF, '') NOT LIKE 'Z%'
  AND
  (
         VentaId <= 0
      OR NULLIF(LTRIM(RTRIM(ISNULL(NCF, ''))), '') IS NULL
      OR NULLIF(LTRIM(RTRIM(ISNULL(EstadoDGII, ''))), '') IS NULL
  );",
                0, true,
                "Fiscal documental",
                "Documentos fiscales completos",
                "Corrija documentos fiscales incompletos antes de imprimir o entregar físicamente.");

            // Passes only when no configuration row has direct sending enabled, which includes an
            // empty table.
            AgregarMaximo(connection, items, @"
SELECT COUNT(*)
FROM DgiiFiscalConfiguracion
WHERE EnvioHabilitado = 1;",
                0, true,
                "Fiscal documental",
                "Conexión directa apagada",
                "Guarde Datos fiscales documentales para operar sin conexión directa DGII.");
        }

        /// <summary>
        /// Returns the first directory, starting at start and moving upward, that holds a
        /// Deployment folder or a README.md. Example: from bin\Release under the repository, it
        /// climbs until it reaches the folder containing Deployment. If no ancestor matches, start
        /// itself is returned.
        /// </summary>
        private static string BuscarRaizProyecto(string start)
        {
            var dir = new DirectoryInfo(start);
            while (dir != null)
            {
                if (Directory.Exists(Path.Combine(dir.FullName, "Deployment")) || File.Exists(Path.Combine(dir.FullName, "README.md")))
                    return dir.FullName;
                // The parent of a drive root is null, which ends the loop.
                dir = dir.Parent!;
            }

            return start;
        }

        /// <summary>
        /// Only the missing case reports the full path, to show where the file was expected.
        /// </summary>
        private void AgregarArchivo(List<ReleaseCandidateItemModel> items, string folder, string fileName, string area, string control)
        {
            var path = Path.Combine(folder, fileName);
            items.Add(File.Exists(path)
                ? Ok(area, control, "Archivo encontrado: " + fileName, "Sin acción.")
                : Advertencia(area, control, "Archivo no encontrado: " + path, "Agregue o valide el archivo antes del instalador final."));
        }

        /// <summary>
        /// The table is checked first so that a missing table becomes an item instead of an SQL
        /// error that would end every remaining database check.
        /// </summary>
        private void AgregarMinimo(SqlConnection connection, List<ReleaseCandidateItemModel> items, string table, int minimo, bool critico, string area, string control)
        {
            if (!TablaExiste(connection, table))
            {
                items.Add(critico
                    ? Critico(area, control, "Tabla " + table + " no existe.", "Aplique migraciones SQL.")
                    : Advertencia(area, control, "Tabla " + table + " no existe.", "Aplique migraciones SQL."));
                return;
            }

            // The name is bracket-quoted with any closing bracket doubled. For example, a]b
            // becomes [a]]b].
            var count = ScalarInt(connection, "SELECT COUNT(*) FROM [" + table.Replace("]", "]]") + "];");
            var ok = count >= minimo;
            items.Add(ok
                ? Ok(area, control, $"Registros encontrados: {count}.", "Sin acción.")
                : critico
                    ? Critico(area, control, $"Registros encontrados: {count}.", $"Debe existir al menos {minimo}.")
                    : Advertencia(area, control, $"Registros encontrados: {count}.", $"Recomendado registrar al menos {minimo}."));
        }

        /// <summary>
        /// The caller's SQL must return a single count. The control passes when count is at most
        /// maximo. Otherwise critico picks between a critical item and a warning, and both carry
        /// the caller's action text.
        /// </summary>
        private void AgregarMaximo(SqlConnection connection, List<ReleaseCandidateItemModel> items, string sql, int maximo, bool critico, string area, string control, string accion)
        {
            var count = ScalarInt(connection, sql);
            var ok = count <= maximo;
            items.Add(ok
                ? Ok(area, control, "No se encontraron inconsistencias.", "Sin acción.")
                : critico
                    ? Critico(area, control, $"Inconsistencias encontradas: {count}.", accion)
                    : Advertencia(area, control, $"Observaciones encontradas: {count}.", accion));
        }

        /// <summary>
        /// The name is passed as a parameter and matched against sys.tables without a schema, so a
        /// table of that name in any schema counts.
        /// </summary>
        private bool TablaExiste(SqlConnection connection, string table)
        {
            using var cmd = new SqlCommand("SELECT COUNT(*) FROM sys.tables WHERE name = @Table;", connection);
            cmd.Parameters.AddWithValue("@Table", table);
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// The timeout is 90 seconds per query. A null or DBNull result becomes 0, which passes
        /// every AgregarMaximo check and fails any minimum above zero.
        /// </summary>
        private int ScalarInt(SqlConnection connection, string sql)
        {
            using var cmd = new SqlCommand(sql, connection);
            cmd.CommandTimeout = 90;
            var value = cmd.ExecuteScalar();
            return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
        }

        /// <summary>
        /// These three factories fix each state's label, priority and weight. The weights (Ok 2,
        /// Advertencia 1, Critico 3) drive the percentage in ObtenerResumen.
        /// </summary>
        private static ReleaseCandidateItemModel Ok(string area, string control, string resultado, string accion)
            => new() { Area = area, Control = control, Estado = "Correcto", Resultado = resultado, AccionRecomendada = accion, Prioridad = "Normal", Peso = 2 };

        private static ReleaseCandidateItemModel Advertencia(string area, string control, string resultado, string accion)
            => new() { Area = area, Control = control, Estado = "Advertencia", Resultado = resultado, AccionRecomendada = accion, Prioridad = "Media", Peso = 1 };

        private static ReleaseCandidateItemModel Critico(string area, string control, string resultado, string accion)
            => new() { Area = area, Control = control, Estado = "Crítico", Resultado = resultado, AccionRecomendada = accion, Prioridad = "Alta", Peso = 3 };
    }
}
