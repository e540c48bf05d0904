/*
 * Blocks all direct network transmission: sending and status queries always throw the same
 * InvalidOperationException, and their arguments are ignored. What remains usable reads the
 * transmission history table, after requiring the expected columns on it and on the electronic
 * invoices table through DatabaseOperationalSchema.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public class DgiiTransmissionService
{
    private readonly DatabaseService _databaseService = new();

    /// <summary>
    /// Throws before touching the database, so callers must handle the exception; neither the id
    /// nor reenvio has any effect.
    /// </summary>
    public DgiiTransmissionResultModel EnviarFacturaElectronica(long facturaElectronicaId, bool reenvio = false)
    {
        throw CrearBloqueoConexionDirecta();
    }

    public DgiiTransmissionResultModel ConsultarEstado(long facturaElectronicaId)
    {
        throw CrearBloqueoConexionDirecta();
    }

    /// <summary>
    /// Expects an already open connection. ObtenerHistorial calls it first, so the column
    /// requirements are checked before the SELECT runs.
    /// </summary>
    public void AsegurarColumnas(SqlConnection connection)
    {
        DatabaseOperationalSchema.RequireColumns(connection, "dbo.DgiiEnviosHistorial", "EnvioId", "FacturaElectronicaId", "Evento", "Endpoint", "Metodo", "Estado", "CodigoRespuesta", "TrackId", "Mensaje", "RespuestaCruda", "Equipo", "Fecha");
        DatabaseOperationalSchema.RequireColumns(connection, "dbo.FacturasElectronicas", "RutaXMLFirmado", "FechaFirmaXML", "HashXMLFirmado", "AmbienteDGII", "TrackIdDGII", "CodigoRespuestaDGII", "FechaUltimaConsultaDGII", "IntentosEnvioDGII", "EndpointUltimoEnvioDGII", "EndpointUltimaConsultaDGII");
    }

    public List<DgiiTransmissionHistoryModel> ObtenerHistorial(long? facturaElectronicaId = null, int top = 200)
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();
        AsegurarColumnas(connection);

        var lista = new List<DgiiTransmissionHistoryModel>();
        // top is clamped to 20..1000, so 5 yields 20 and 5000 yields 1000. Being a clamped int, it
        // is placed directly into TOP, while the invoice id goes through a parameter.
        var safeTop = Math.Clamp(top, 20, 1000);
        // The filter text and its parameter are added under the same condition, so the SQL and its
        // parameters stay in step.
        var filter = facturaElectronicaId.HasValue ? "WHERE FacturaElectronicaId = @FacturaElectronicaId" : string.Empty;

        // Returns the newest rows first, and EnvioId breaks ties between rows that share the same
        // Fecha.
        using var cmd = new SqlCommand($@"
            SELECT TOP ({safeTop})
                EnvioId,
                FacturaElectronicaId,
                Evento,
                Metodo,
                Estado,
                ISNULL(CodigoRespuesta, '') AS CodigoRespuesta,
                ISNULL(TrackId, '') AS TrackId,
                ISNULL(Mensaje, '') AS Mensaje,
                ISNULL(Endpoint, '') AS Endpoint,
                ISNULL(Equipo, '') AS Equipo,
                Fecha
            FROM dbo.DgiiEnviosHistorial
            {filter}
            ORDER BY Fecha DESC, EnvioId DESC;", connection);

        if (facturaElectronicaId.HasValue)
        {
            cmd.Parameters.AddWithValue("@FacturaElectronicaId", facturaElectronicaId.Value);
        }

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            lista.Add(new DgiiTransmissionHistoryModel
            {
                EnvioId = reader.GetInt64(0),
                FacturaElectronicaId = reader.GetInt64(1),
                Evento = reader.GetString(2),
                Metodo = reader.GetString(3),
                Estado = reader.GetString(4),
                CodigoRespuesta = reader.GetString(5),
                TrackId = reader.GetString(6),
                Mensaje = reader.GetString(7),
                Endpoint = reader.GetString(8),
                Equipo = reader.GetString(9),
                Fecha = reader.GetDateTime(10)
            });
        }

        return lista;
    }

    /// <summary>
    /// Builds a new exception object on every call, so each throw gets its own instance with the
    /// same message.
    /// </summary>
    private static InvalidOperationException CrearBloqueoConexionDirecta()
    {
        return new InvalidOperationException("La conexión directa con DGII está deshabilitada en SELNOLIA. El sistema prepara, imprime y registra documentos fiscales para firma, sello y entrega física; no envía ni consulta documentos por internet.");
    }

}
