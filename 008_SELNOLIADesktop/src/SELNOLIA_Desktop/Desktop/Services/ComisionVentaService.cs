/*
 * Reads sales-commission records from SQL Server and changes their state. ObtenerResumenOperativo
 * counts eligible employees, invoiced pre-sales and generated commissions in a single query and
 * turns those counts into one diagnostic message. ObtenerComisiones loads commissions for a grid,
 * filtered by state. MarcarPagada and Anular both go through CambiarEstado, which updates one row
 * and then writes an audit entry. Each public method opens its own connection from the
 * DatabaseService connection string, so no connection is held between calls.
 */
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public sealed class ComisionVentaService
{
    private readonly DatabaseService _databaseService = new();

    public string ObtenerResumenOperativo()
    {
        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        // The three scalar subqueries in one SELECT always yield exactly one row, and COUNT
        // returns int, which is why GetInt32 is used on each column.
        using var command = new SqlCommand(@"SELECT
    (SELECT COUNT(1) FROM Empleados WHERE Activo = 1 AND ComisionActiva = 1 AND PorcentajeComisionVenta > 0) AS EmpleadosConComision,
    (SELECT COUNT(1) FROM Preventas WHERE Estado = 'Facturada') AS PreventasFacturadas,
    (SELECT COUNT(1) FROM ComisionesVenta) AS ComisionesGeneradas;", connection);

        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return "No fue posible leer el resumen de comisiones.";
        }

        var empleadosComision = reader.GetInt32(0);
        var preventasFacturadas = reader.GetInt32(1);
        var comisionesGeneradas = reader.GetInt32(2);

        // The message is chosen in priority order. If any commission exists, the counts are shown.
        // Otherwise the first missing prerequisite is reported: employees, then invoiced
        // pre-sales. For example, 3 employees, 10 invoiced pre-sales and 0 commissions reaches the
        // final message.
        if (comisionesGeneradas > 0)
        {
            return $"Comisiones generadas: {comisionesGeneradas}. Empleados con comisión activa: {empleadosComision}. Preventas facturadas: {preventasFacturadas}.";
        }

        if (empleadosComision == 0)
        {
            return "No hay empleados activos con comisión configurada. En RRHH > Empleados active comisión, asigne usuario y porcentaje.";
        }

        if (preventasFacturadas == 0)
        {
            return "Todavía no hay preventas facturadas. La comisión se genera cuando Caja cobra una preventa enviada por vendedor.";
        }

        return "Hay preventas facturadas, pero ninguna cumple las reglas de comisión. Revise que el vendedor tenga usuario enlazado, comisión activa y porcentaje mayor que cero.";
    }

    public List<ComisionVentaGridModel> ObtenerComisiones(string estado = "Pendiente")
    {
        var resultado = new List<ComisionVentaGridModel>();

        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        // The COALESCE falls back from employee name to user name to login to "Usuario #id".
        // CONCAT never returns NULL, so column 3 is always a string. The LEFT JOINs keep
        // commissions that have no matching employee or user. Passing 'Todas' disables the state
        // filter, and ordering by id breaks ties between equal dates.
        using var command = new SqlCommand(@"SELECT
    c.ComisionVentaId,
    c.VentaId,
    c.PreventaId,
    COALESCE(e.Nombre, u.Nombre, u.UsuarioLogin, CONCAT('Usuario #', c.VendedorUsuarioId)) AS Vendedor,
    c.PorcentajeComision,
    c.BaseComision,
    c.MontoComision,
    c.Estado,
    c.FechaGeneracion,
    c.FechaPago
FROM ComisionesVenta c
LEFT JOIN Empleados e ON e.EmpleadoId = c.VendedorEmpleadoId
LEFT JOIN Usuarios u ON u.UsuarioId = c.VendedorUsuarioId
WHERE (@Estado = 'Todas' OR c.Estado = @Estado)
ORDER BY c.FechaGeneracion DESC, c.ComisionVentaId DESC;", connection);

        // A null or blank state becomes 'Pendiente', so an empty filter does not list everything;
        // only 'Todas' returns all rows.
        command.Parameters.AddWithValue("@Estado", string.IsNullOrWhiteSpace(estado) ? "Pendiente" : estado);

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Ordinals must follow the SELECT column order. Only PreventaId and FechaPago are
            // checked for NULL; the other columns are read directly and are expected to hold
            // values.
            resultado.Add(new ComisionVentaGridModel
            {
                ComisionVentaId = reader.GetInt64(0),
                VentaId = reader.GetInt64(1),
                PreventaId = reader.IsDBNull(2) ? null : reader.GetInt64(2),
                Vendedor = reader.GetString(3),
                PorcentajeComision = reader.GetDecimal(4),
                BaseComision = reader.GetDecimal(5),
                MontoComision = reader.GetDecimal(6),
                Estado = reader.GetString(7),
                FechaGeneracion = reader.GetDateTime(8),
                FechaPago = reader.IsDBNull(9) ? null : reader.GetDateTime(9)
            });
        }

        return resultado;
    }

    public void MarcarPagada(long comisionVentaId, int usuarioId)
    {
        CambiarEstado(comisionVentaId, "Pagada", usuarioId);
    }

    public void Anular(long comisionVentaId, int usuarioId)
    {
        CambiarEstado(comisionVentaId, "Anulada", usuarioId);
    }

    private void CambiarEstado(long comisionVentaId, string estado, int usuarioId)
    {
        // Non-positive ids are rejected before any connection is opened.
        if (comisionVentaId <= 0)
        {
            throw new ArgumentException("Seleccione una comisión válida.");
        }

        using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
        connection.Open();

        // FechaPago is stamped with server time only when the new state is 'Pagada'; any other
        // state keeps the existing date. Each call appends another note to Observaciones, so the
        // notes grow with every change.
        using var command = new SqlCommand(@"UPDATE ComisionesVenta
SET Estado = @Estado,
    FechaPago = CASE WHEN @Estado = 'Pagada' THEN SYSDATETIME() ELSE FechaPago END,
    Observaciones = CONCAT(ISNULL(Observaciones, ''), ' | Estado actualizado por usuario ', @UsuarioId)
WHERE ComisionVentaId = @ComisionVentaId;", connection);

        command.Parameters.AddWithValue("@ComisionVentaId", comisionVentaId);
        command.Parameters.AddWithValue("@Estado", estado);
        command.Parameters.AddWithValue("@UsuarioId", usuarioId);

        // Zero affected rows means the id was not found; throwing here also prevents an audit
        // entry for a row that was never updated.
        if (command.ExecuteNonQuery() == 0)
        {
            throw new InvalidOperationException("La comisión seleccionada no existe.");
        }

        // The audit entry is written only after a successful update, and its action is the new
        // state text.
        new AuditoriaService().Registrar(
            modulo: "Comisiones",
            accion: estado,
            detalle: $"Comisión #{comisionVentaId} marcada como {estado}.",
            entidadId: comisionVentaId.ToString());
    }
}
