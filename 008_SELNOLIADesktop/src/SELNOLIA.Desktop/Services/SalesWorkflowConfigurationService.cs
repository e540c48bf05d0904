/*
 * Loads and saves the sales workflow settings kept in ConfiguracionSistema. Obtener reads the
 * first row by ConfiguracionId and fills NULL columns with defaults in SQL. It then passes the
 * values through SalesWorkflowSettings.Normalize and the model mapping. Guardar validates the
 * model and clears the presale flag for Directa. It then sends one SQL batch that finds the first
 * active company and either updates that company's row or inserts a new one.
 */
using Microsoft.Data.SqlClient;
using SELNOLIA.Core;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Acceso SQL de la configuración comercial de ventas. Mantiene el flujo Directa
/// como valor seguro cuando aún no existe configuración persistida.
/// </summary>
public sealed class SalesWorkflowConfigurationService : ISalesWorkflowConfigurationReader
{
    /// <summary>
    /// Each service instance holds its own DatabaseService, which is asked for the connection
    /// string on every call.
    /// </summary>
    private readonly DatabaseService _databaseService = new();

    public SalesWorkflowConfigurationModel Obtener()
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        // ISNULL gives every column a default, so a row with NULL fields still yields Directa,
        // false flags and 120 minutes. The typed reader getters therefore never meet DBNull.
        using var command = new SqlCommand("""
            SELECT TOP 1
                ISNULL(ModalidadVenta, 'Directa'),
                ISNULL(PreventaActiva, 0),
                ISNULL(MostrarVendedorEnFactura, 0),
                ISNULL(ReservarInventarioPreventa, 0),
                ISNULL(MinutosVencimientoPreventa, 120)
            FROM ConfiguracionSistema
            ORDER BY ConfiguracionId;
            """, connection);

        using var reader = command.ExecuteReader();
        // An empty table returns a newly built default model instead of throwing.
        if (!reader.Read())
        {
            return new SalesWorkflowConfigurationModel();
        }

        var settings = SalesWorkflowSettings.Normalize(
            reader.GetString(0),
            reader.GetBoolean(1),
            reader.GetBoolean(2),
            reader.GetBoolean(3),
            reader.GetInt32(4));
        return SalesWorkflowConfigurationMapping.ToModel(settings);
    }

    public void Guardar(SalesWorkflowConfigurationModel config)
    {
        ArgumentNullException.ThrowIfNull(config);
        if (!SalesWorkflowConfigurationModel.EsModalidadValida(config.ModalidadVenta))
        {
            throw new ArgumentException("La modalidad de venta seleccionada no es válida.");
        }

        // Both bounds are inclusive: 15 and 1440 minutes (24 hours) pass, while 14 or 1441 throw
        // before any connection is opened.
        if (config.MinutosVencimientoPreventa is < 15 or > 1_440)
        {
            throw new ArgumentException("El vencimiento de preventa debe estar entre 15 minutos y 24 horas.");
        }

        // Preventa solo puede quedar activa si la modalidad seleccionada la permite.
        var preventaActiva = !config.ModalidadVenta
                                .Equals("Directa", StringComparison.OrdinalIgnoreCase)
            && config.PreventaActiva;

        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        // The company is the one with the lowest EmpresaId and Activo = 1. When there is none,
        // THROW 50001 stops the batch, and ExecuteNonQuery raises a SqlException carrying that
        // message.
        using var command = new SqlCommand(
            """
            DECLARE @EmpresaId int =
                (SELECT TOP 1 EmpresaId FROM Empresas WHERE Activo = 1 ORDER BY EmpresaId);

            IF @EmpresaId IS NULL
                THROW 50001, 'No existe una empresa activa para guardar la configuración de ventas.', 1;

            IF EXISTS (SELECT 1 FROM ConfiguracionSistema WHERE EmpresaId = @EmpresaId)
                UPDATE ConfiguracionSistema
                SET ModalidadVenta = @ModalidadVenta,
                    PreventaActiva = @PreventaActiva,
                    MostrarVendedorEnFactura = @MostrarVendedorEnFactura,
                    ReservarInventarioPreventa = @ReservarInventarioPreventa,
                    MinutosVencimientoPreventa = @MinutosVencimientoPreventa,
                    FechaActualizacion = SYSDATETIME()
                WHERE EmpresaId = @EmpresaId;
            ELSE
                INSERT INTO ConfiguracionSistema
                    (EmpresaId, Tema, Idioma, ZonaHoraria, ModalidadVenta, PreventaActiva,
                     MostrarVendedorEnFactura, ReservarInventarioPreventa,
                     MinutosVencimientoPreventa, FechaActualizacion)
                VALUES
                    (@EmpresaId, 'Oscuro', 'es-DO', 'America/Santo_Domingo',
                     @ModalidadVenta, @PreventaActiva, @MostrarVendedorEnFactura,
                     @ReservarInventarioPreventa, @MinutosVencimientoPreventa, SYSDATETIME());
            """,
            connection);
        // Theme, language and time zone are set only in the INSERT branch, so an existing row
        // keeps its own values for them. The parameters below feed both branches. @PreventaActiva
        // takes the adjusted flag, not config.PreventaActiva.
        command.Parameters.AddWithValue("@ModalidadVenta", config.ModalidadVenta);
        command.Parameters.AddWithValue("@PreventaActiva", preventaActiva);
        command.Parameters.AddWithValue("@MostrarVendedorEnFactura", config.MostrarVendedorEnFactura);
        command.Parameters.AddWithValue("@ReservarInventarioPreventa", config.ReservarInventarioPreventa);
        command.Parameters.AddWithValue("@MinutosVencimientoPreventa", config.MinutosVencimientoPreventa);
        command.ExecuteNonQuery();
    }
}
