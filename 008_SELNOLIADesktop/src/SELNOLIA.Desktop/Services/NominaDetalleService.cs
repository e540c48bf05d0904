/*
 * Reads and edits the per-employee lines of a payroll. Edits only go through while the payroll is
 * in an editable state. Each edit validates the amounts and recomputes the line's net amount. In
 * the same transaction, it rebuilds the payroll's aggregate totals from all of its lines. An audit
 * entry is written only after the commit succeeds.
 */
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public class NominaDetalleService
{
    private readonly DatabaseService _databaseService = new();
    private readonly AuditoriaService _auditoriaService = new();

    /// <summary>
    /// Returns one model per detail row, joined to Empleados for the employee name and sorted by
    /// that name. A payroll with no lines gives an empty list.
    /// </summary>
    public List<NominaDetalleModel> ObtenerDetalles(long nominaId)
    {
        var lista = new List<NominaDetalleModel>();

        using (var connection =
            new SqlConnection(
                _databaseService.ObtenerConnectionString()))
        {
            connection.Open();

            string query = @"
            SELECT
                nd.NominaDetalleId,
                nd.NominaId,
                nd.EmpleadoId,
                e.Nombre,
                nd.Salario,
                nd.Deducciones,
                nd.Bonificaciones,
                nd.HorasExtras,
                nd.Neto
            FROM NominaDetalles nd
            INNER JOIN Empleados e ON e.EmpleadoId = nd.EmpleadoId
            WHERE nd.NominaId = @NominaId
            ORDER BY e.Nombre;
        ";

            using (var command =
                new SqlCommand(query, connection))
            {
                command.Parameters.AddWithValue("@NominaId", nominaId);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Column ordinals follow the SELECT list. EmpleadoId is read as an int,
                        // while the detail ids are read as 64-bit values.
                        lista.Add(new NominaDetalleModel
                        {
                            NominaDetalleId = reader.GetInt64(0),
                            NominaId = reader.GetInt64(1),
                            EmpleadoId = reader.GetInt32(2),
                            Empleado = reader.GetString(3),
                            Salario = reader.GetDecimal(4),
                            Deducciones = reader.GetDecimal(5),
                            Bonificaciones = reader.GetDecimal(6),
                            HorasExtras = reader.GetDecimal(7),
                            Neto = reader.GetDecimal(8)
                        });
                    }
                }
            }
        }

        return lista;
    }

    /// <summary>
    /// Opens its own connection, so it sees only committed data. It returns "" when the payroll
    /// does not exist or its Estado is NULL.
    /// </summary>
    public string ObtenerEstadoNomina(long nominaId)
    {
        using (var connection =
            new SqlConnection(
                _databaseService.ObtenerConnectionString()))
        {
            connection.Open();

            string query = @"SELECT Estado FROM Nominas WHERE NominaId = @NominaId;";

            using (var command =
                new SqlCommand(query, connection))
            {
                command.Parameters.AddWithValue("@NominaId", nominaId);

                // ExecuteScalar gives null for no row; DBNull.ToString() gives "" for a NULL
                // column.
                return command.ExecuteScalar()?.ToString() ?? "";
            }
        }
    }

    /// <summary>
    /// Returns true on success and reports every rejection by throwing. The line's own Salario is
    /// never written here; it is only used to compute the net amount.
    /// </summary>
    public bool ActualizarDetalle(
        NominaDetalleModel detalle)
    {
        // Negative inputs are rejected before any database work, so no connection or transaction
        // is opened for them.
        if (detalle.Deducciones < 0m ||
            detalle.Bonificaciones < 0m ||
            detalle.HorasExtras < 0m)
        {
            throw new InvalidOperationException(
                "Deducciones, bonificaciones y horas extras no pueden ser valores negativos.");
        }

        using (var connection =
            new SqlConnection(
                _databaseService.ObtenerConnectionString()))
        {
            connection.Open();

            // The state check, the line update and the totals update share one transaction. The
            // totals therefore never reflect a half-applied edit.
            using (var tx = connection.BeginTransaction())
            {
                try
                {
                    // The overload taking the transaction is used because SqlClient rejects
                    // commands on a connection with a pending local transaction unless they are
                    // enlisted in it.
                    string estado =
                        ObtenerEstadoNomina(
                            connection,
                            tx,
                            detalle.NominaId);

                    // A missing payroll yields "" and is rejected here like any non-editable
                    // state.
                    if (estado != "Borrador" &&
                        estado != "Pendiente")
                    {
                        throw new InvalidOperationException(
                            "Solo se pueden editar detalles de nóminas en Borrador o Pendiente.");
                    }

                    // Salario 20000 + Bonificaciones 1500 + HorasExtras 500 - Deducciones 3000
                    // gives a net of 19000.
                    decimal nuevoNeto =
                        detalle.Salario +
                        detalle.Bonificaciones +
                        detalle.HorasExtras -
                        detalle.Deducciones;

                    // Example: Salario 5000 with Deducciones 6000 and no additions gives -1000,
                    // which is refused.
                    if (nuevoNeto < 0m)
                    {
                        throw new InvalidOperationException(
                            $"El neto de {detalle.Empleado} no puede quedar negativo.");
                    }

                    string updateDetalle = @"
                UPDATE NominaDetalles
                SET
                    Deducciones = @Deducciones,
                    Bonificaciones = @Bonificaciones,
                    HorasExtras = @HorasExtras,
                    Neto = @Neto
                WHERE NominaDetalleId = @NominaDetalleId;
            ";

                    using (var updateCommand =
                        new SqlCommand(updateDetalle, connection, tx))
                    {
                        updateCommand.Parameters.AddWithValue("@NominaDetalleId", detalle.NominaDetalleId);
                        updateCommand.Parameters.AddWithValue("@Deducciones", detalle.Deducciones);
                        updateCommand.Parameters.AddWithValue("@Bonificaciones", detalle.Bonificaciones);
                        updateCommand.Parameters.AddWithValue("@HorasExtras", detalle.HorasExtras);
                        updateCommand.Parameters.AddWithValue("@Neto", nuevoNeto);

                        updateCommand.ExecuteNonQuery();
                    }

                    // Recalcular totales de la nómina.
                    string updateTotales = @"
                UPDATE Nominas
                SET
                    TotalBruto = (SELECT ISNULL(SUM(Salario),0) FROM NominaDetalles WHERE NominaId = @NominaId),
                    TotalDeducciones = (SELECT ISNULL(SUM(Deducciones),0) FROM NominaDetalles WHERE NominaId = @NominaId),
                    TotalBonificaciones = (SELECT ISNULL(SUM(Bonificaciones),0) FROM NominaDetalles WHERE NominaId = @NominaId),
                    TotalNeto = (SELECT ISNULL(SUM(Neto),0) FROM NominaDetalles WHERE NominaId = @NominaId)
                WHERE NominaId = @NominaId;
            ";

                    // Each total is a fresh SUM over all lines of the payroll, with ISNULL giving
                    // 0 when there are none. HorasExtras has no aggregate column; it reaches the
                    // totals only through each line's Neto.
                    using (var totalesCommand =
                        new SqlCommand(updateTotales, connection, tx))
                    {
                        totalesCommand.Parameters.AddWithValue("@NominaId", detalle.NominaId);
                        totalesCommand.ExecuteNonQuery();

                        // The audit call comes after Commit, so it runs only for a change that is
                        // already saved.
                        tx.Commit();

                        _auditoriaService.Registrar(
                            "Nomina",
                            "EditarDetalle",
                            $"Detalle de nómina actualizado para {detalle.Empleado}.",
                            detalle.NominaDetalleId.ToString());

                        return true;
                    }
                }
                catch
                {
                    // Any earlier exception, including the state and net checks, undoes the line
                    // update and the totals update. The exception is then rethrown to the caller.
                    tx.Rollback();
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Same query as the public overload, but run on the caller's connection and transaction. It
    /// can read state that transaction has already touched.
    /// </summary>
    private static string ObtenerEstadoNomina(
        SqlConnection connection,
        SqlTransaction transaction,
        long nominaId)
    {
        string query = @"SELECT Estado FROM Nominas WHERE NominaId = @NominaId;";

        using (var command =
            new SqlCommand(query, connection, transaction))
        {
            command.Parameters.AddWithValue("@NominaId", nominaId);

            return command.ExecuteScalar()?.ToString() ?? "";
        }
    }
}
