using System.IO;
using System.Text;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Asistente de primer arranque: revisa lo que la instalación necesita antes de operar
/// (conexión, estructura, empresa, sucursal, acceso administrador, datos base y carpetas).
/// Solo informa; cada paso indica dónde completarlo.
/// </summary>
public sealed class InitialSetupWizardService
{
    private readonly DatabaseService _databaseService = new();

    public InitialSetupSummaryModel Evaluar()
    {
        var pasos = new List<InitialSetupStepModel> { EvaluarConexionSql() };
        if (pasos[0].EstaCompleto)
        {
            pasos.Add(Consultar("Base de datos", "Actualizaciones SQL aplicadas",
                "IF OBJECT_ID('dbo.__SELNOLIASchemaMigrations','U') IS NULL SELECT 0; ELSE SELECT COUNT(1) FROM dbo.__SELNOLIASchemaMigrations;",
                "Configuración > Aplicar actualizaciones SQL.", true));
            pasos.Add(Consultar("Empresa", "Empresa activa registrada",
                "SELECT COUNT(1) FROM Empresas WHERE Activo = 1;",
                "Registre la empresa en Empresa.", true));
            pasos.Add(Consultar("Empresa", "Datos fiscales de la empresa (RNC, dirección, teléfono)",
                "SELECT COUNT(1) FROM Empresas WHERE Activo = 1 AND ISNULL(RNC,'') <> '' AND ISNULL(Direccion,'') <> '' AND ISNULL(Telefono,'') <> '';",
                "Complete RNC, dirección y teléfono en Empresa; se imprimen en facturas y reportes.", false));
            pasos.Add(Consultar("Empresa", "Sucursal principal activa",
                "SELECT COUNT(1) FROM Sucursales WHERE Activo = 1;",
                "Registre una sucursal principal activa.", true));
            pasos.Add(Consultar("Seguridad", "Contraseña temporal del administrador cambiada",
                "SELECT CASE WHEN EXISTS (SELECT 1 FROM Usuarios WHERE Activo = 1 AND RequiereCambioPassword = 1) THEN 0 ELSE 1 END;",
                "Inicie sesión con cada usuario pendiente y cambie su contraseña temporal.", false));
            pasos.Add(Consultar("Ventas", "Métodos de pago activos",
                "SELECT COUNT(1) FROM MetodosPago WHERE Activo = 1;",
                "Active al menos un método de pago.", true));
            pasos.Add(Consultar("Fiscal", "Secuencias fiscales (NCF/e-NCF) activas",
                "IF OBJECT_ID('dbo.Comprobantes','U') IS NULL SELECT 0; ELSE SELECT COUNT(1) FROM dbo.Comprobantes WHERE Activo = 1;",
                "Registre las secuencias autorizadas en Facturación electrónica.", false));
            pasos.Add(Consultar("Inventario", "Productos registrados",
                "SELECT COUNT(1) FROM Productos WHERE Activo = 1;",
                "Registre productos o impórtelos antes de vender.", false));
        }

        pasos.Add(EvaluarCarpetas());
        pasos.Add(EvaluarPrimerRespaldo());
        pasos.Add(EvaluarCorreoRecuperacion(pasos[0].EstaCompleto));
        return Resumir(pasos);
    }

    public string ExportarReporte(InitialSetupSummaryModel resumen)
    {
        var path = Path.Combine(RuntimePathService.EnsureReportsDirectory(), $"SELNOLIA_Primer_Arranque_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
        var sb = new StringBuilder();
        sb.AppendLine("Orden,Area,Paso,Estado,Detalle,AccionRecomendada,Critico");
        foreach (var paso in resumen.Pasos)
            sb.AppendLine(string.Join(',', paso.Orden, Csv(paso.Area), Csv(paso.Paso), Csv(paso.Estado), Csv(paso.Detalle), Csv(paso.AccionRecomendada), paso.EsCritico ? "Si" : "No"));
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        return path;
    }

    private static InitialSetupSummaryModel Resumir(List<InitialSetupStepModel> pasos)
    {
        for (var i = 0; i < pasos.Count; i++)
            pasos[i].Orden = i + 1;

        var completos = pasos.Count(x => x.EstaCompleto);
        var criticos = pasos.Count(x => x.EsCritico && !x.EstaCompleto);
        var pendientes = pasos.Count - completos - criticos;
        return new InitialSetupSummaryModel
        {
            Total = pasos.Count,
            Completos = completos,
            Pendientes = pendientes,
            Criticos = criticos,
            Porcentaje = pasos.Count == 0 ? 0 : Math.Round((decimal)completos / pasos.Count * 100m, 2),
            EstadoGeneral = criticos > 0 ? "Primer arranque incompleto" : pendientes > 0 ? "Listo para operar con pasos pendientes" : "Primer arranque completo",
            SiguienteAccion = pasos.FirstOrDefault(x => x.EsCritico && !x.EstaCompleto)?.AccionRecomendada
                              ?? pasos.FirstOrDefault(x => !x.EstaCompleto)?.AccionRecomendada
                              ?? "SELNOLIA está listo para operar.",
            Pasos = pasos
        };
    }

    private InitialSetupStepModel EvaluarConexionSql()
    {
        try
        {
            using var conexion = CrearConexionAbierta();
            return Paso("SQL Server", "Conexión a la base de datos", true, $"Conectado a {conexion.Database} en {conexion.DataSource}.", "", true);
        }
        catch (Exception ex)
        {
            return Paso("SQL Server", "Conexión a la base de datos", false, ex.Message, "Configure y pruebe la conexión SQL Server.", true);
        }
    }

    // El paso queda completo cuando la consulta devuelve un valor mayor que cero.
    private InitialSetupStepModel Consultar(string area, string paso, string sql, string accion, bool critico)
    {
        try
        {
            using var conexion = CrearConexionAbierta();
            using var comando = new SqlCommand(sql, conexion);
            var total = Convert.ToInt32(comando.ExecuteScalar());
            return Paso(area, paso, total > 0, total > 0 ? "Verificado." : "Pendiente.", accion, critico);
        }
        catch (Exception ex)
        {
            return Paso(area, paso, false, ex.Message, accion, critico);
        }
    }

    private static InitialSetupStepModel EvaluarCarpetas()
    {
        try
        {
            RuntimePathService.EnsureEnvironment();
            return Paso("Sistema", "Carpetas de datos en ProgramData", true, RuntimePathService.ProgramDataRoot, "", true);
        }
        catch (Exception ex)
        {
            return Paso("Sistema", "Carpetas de datos en ProgramData", false, ex.Message, "Ejecute SELNOLIA con permisos para crear y escribir en ProgramData.", true);
        }
    }

    private static InitialSetupStepModel EvaluarPrimerRespaldo()
    {
        try
        {
            var ultimo = new DirectoryInfo(RuntimePathService.EnsureBackupsDirectory())
                .EnumerateFiles("*.bak", SearchOption.AllDirectories)
                .OrderByDescending(x => x.LastWriteTime)
                .FirstOrDefault();
            return ultimo is null
                ? Paso("Respaldo", "Primer respaldo", false, "No se detectó ningún respaldo.", "Cree un respaldo desde Respaldos.", false)
                : Paso("Respaldo", "Primer respaldo", true, $"Último respaldo: {ultimo.Name} ({ultimo.LastWriteTime:g}).", "", false);
        }
        catch (Exception ex)
        {
            return Paso("Respaldo", "Primer respaldo", false, ex.Message, "Revise permisos de la carpeta de respaldos.", false);
        }
    }

    private static InitialSetupStepModel EvaluarCorreoRecuperacion(bool conexionDisponible)
    {
        const string accion = "Configure el correo SMTP de recuperación en Configuración.";
        if (!conexionDisponible)
            return Paso("Seguridad", "Correo de recuperación de acceso", false, "Requiere conexión SQL.", accion, false);
        try
        {
            var configurado = new SystemConfigurationService().ObtenerConfiguracionSmtp().EstaConfigurado;
            return Paso("Seguridad", "Correo de recuperación de acceso", configurado, configurado ? "SMTP configurado." : "SMTP sin configurar.", accion, false);
        }
        catch (Exception ex)
        {
            return Paso("Seguridad", "Correo de recuperación de acceso", false, ex.Message, accion, false);
        }
    }

    private static InitialSetupStepModel Paso(string area, string paso, bool completo, string detalle, string accion, bool critico) => new()
    {
        Area = area,
        Paso = paso,
        EstaCompleto = completo,
        EsCritico = critico,
        Estado = completo ? "Completo" : critico ? "Crítico" : "Pendiente",
        Detalle = detalle,
        AccionRecomendada = completo ? "Sin acción requerida." : accion
    };

    private SqlConnection CrearConexionAbierta()
    {
        var conexion = new SqlConnection(_databaseService.ObtenerConnectionString());
        conexion.Open();
        return conexion;
    }

    private static string Csv(string? value)
        => '"' + (value ?? string.Empty).Replace("\"", "\"\"", StringComparison.Ordinal) + '"';
}
