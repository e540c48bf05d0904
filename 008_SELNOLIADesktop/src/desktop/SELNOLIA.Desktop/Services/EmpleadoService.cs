/*
 * Reads and writes employee rows in the Empleados table on SQL Server, and records photo and
 * birthday changes in AuditoriaEventos. Each public method opens its own connection from the
 * string the bound delegate returns. Creation and update first validate the birthday, check the
 * RRHH Administrar permission and normalize any changed photo. They then run the main statement,
 * the photo write and the birthday write inside one transaction, so a failure in any of them
 * commits none. Status changes and photo reads use the same permission check but run outside a
 * transaction.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Globalization;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services
{
    public class EmpleadoService
    {
        /// <summary>
        /// Invoked on every access through _connectionString, so each connection and permission
        /// check uses whatever string the delegate returns at that moment.
        /// </summary>
        private readonly Func<string> _connection;
        private string _connectionString => _connection();

        /// <summary>
        /// The optional string is handed to DatabaseService.BindConnection, and the returned
        /// delegate is kept and invoked lazily.
        /// </summary>
        public EmpleadoService(string? connectionString = null)
        {
            _connection = DatabaseService.BindConnection(connectionString);
        }

        /// <summary>
        /// Returns employees whose Nombre, Cedula or Correo contains the filter, sorted by name. An
        /// empty filter becomes '%%', which matches any row where at least one of those three
        /// columns is not NULL.
        /// </summary>
        public List<EmpleadoModel> ObtenerEmpleados(string filtro = "")
        {
            var lista = new List<EmpleadoModel>();

            using var connection = new SqlConnection(_connectionString);
            connection.Open();

            using var command = new SqlCommand(@"
            SELECT EmpleadoId, Nombre, Cedula, Telefono, Correo, Direccion,
                   DepartamentoId, CargoId, UsuarioId, FechaIngreso, SalarioBase,
                   ComisionActiva, PorcentajeComisionVenta, Activo, CumpleanosDia, CumpleanosMes
            FROM Empleados
            WHERE Nombre LIKE @Filtro OR Cedula LIKE @Filtro OR Correo LIKE @Filtro
            ORDER BY Nombre;
        ", connection);

            command.Parameters.AddWithValue("@Filtro", $"%{filtro}%");

            using var reader = command.ExecuteReader();

            // Columns are read by position, so the ordinals below must follow the SELECT list.
            // NULL text becomes an empty string, and NULL keys or birthday parts become null.
            while (reader.Read())
            {
                lista.Add(new EmpleadoModel
                {
                    EmpleadoId = reader.GetInt32(0),
                    Nombre = reader.GetString(1),
                    Cedula = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    Telefono = reader.IsDBNull(3) ? "" : reader.GetString(3),
                    Correo = reader.IsDBNull(4) ? "" : reader.GetString(4),
                    Direccion = reader.IsDBNull(5) ? "" : reader.GetString(5),
                    DepartamentoId = reader.IsDBNull(6) ? null : reader.GetInt32(6),
                    CargoId = reader.IsDBNull(7) ? null : reader.GetInt32(7),
                    UsuarioId = reader.IsDBNull(8) ? null : reader.GetInt32(8),
                    FechaIngreso = reader.GetDateTime(9),
                    SalarioBase = reader.GetDecimal(10),
                    ComisionActiva = reader.GetBoolean(11),
                    PorcentajeComisionVenta = reader.GetDecimal(12),
                    Activo = reader.GetBoolean(13),
                    CumpleanosDia = reader.IsDBNull(14) ? null : reader.GetByte(14),
                    CumpleanosMes = reader.IsDBNull(15) ? null : reader.GetByte(15)
                });
            }

            return lista;
        }

        /// <summary>
        /// Returns true when SCOPE_IDENTITY yields a positive id. The new id is also written back
        /// to empleado.EmpleadoId, but only after the commit succeeds.
        /// </summary>
        public bool CrearEmpleado(EmpleadoModel empleado)
        {
            // Validation and the permission check run before this method's connection opens, so an
            // invalid birthday or a missing permission throws before any insert is attempted.
            ExigirEdicion(empleado);
            ValidarFoto(empleado);

            using var connection = new SqlConnection(_connectionString);
            connection.Open();

            // FechaIngreso is set to the server's current date and Activo to 1. The birthday is
            // not part of the insert and is written afterwards by GuardarCumpleanos.
            using var command = new SqlCommand(@"
            INSERT INTO Empleados
            (Nombre, Cedula, Telefono, Correo, Direccion, DepartamentoId, CargoId, UsuarioId,
             FechaIngreso, SalarioBase, ComisionActiva, PorcentajeComisionVenta, Activo)
            VALUES
            (@Nombre, @Cedula, @Telefono, @Correo, @Direccion, @DepartamentoId, @CargoId, @UsuarioId,
             CAST(GETDATE() AS DATE), @SalarioBase, @ComisionActiva, @PorcentajeComisionVenta, 1);
            SELECT CAST(SCOPE_IDENTITY() AS INT);
        ", connection);

            CargarParametros(command, empleado);
            // SqlClient requires every command on a connection with an open local transaction to
            // carry that transaction, which is why it is assigned here and passed to the photo and
            // birthday helpers. If any later step throws, disposing the uncommitted transaction
            // also rolls back the insert.
            using var transaction = connection.BeginTransaction();
            command.Transaction = transaction;
            var id = Convert.ToInt32(command.ExecuteScalar());
            GuardarFoto(connection, transaction, id, empleado);
            GuardarCumpleanos(connection, transaction, id, empleado);
            transaction.Commit();
            empleado.EmpleadoId = id;
            return id > 0;
        }

        /// <summary>
        /// Updates only the editable columns. FechaIngreso and Activo are left unchanged, and
        /// Activo is handled by CambiarEstado instead.
        /// </summary>
        public bool ActualizarEmpleado(EmpleadoModel empleado)
        {
            ExigirEdicion(empleado);
            ValidarFoto(empleado);

            using var connection = new SqlConnection(_connectionString);
            connection.Open();

            using var command = new SqlCommand(@"
            UPDATE Empleados
            SET Nombre = @Nombre,
                Cedula = @Cedula,
                Telefono = @Telefono,
                Correo = @Correo,
                Direccion = @Direccion,
                DepartamentoId = @DepartamentoId,
                CargoId = @CargoId,
                UsuarioId = @UsuarioId,
                SalarioBase = @SalarioBase,
                ComisionActiva = @ComisionActiva,
                PorcentajeComisionVenta = @PorcentajeComisionVenta
            WHERE EmpleadoId = @EmpleadoId;
        ", connection);

            command.Parameters.AddWithValue("@EmpleadoId", empleado.EmpleadoId);
            CargarParametros(command, empleado);
            using var transaction = connection.BeginTransaction();
            command.Transaction = transaction;
            var affected = command.ExecuteNonQuery();
            // Zero affected rows means the id no longer matches a row. The throw happens before
            // Commit, so the transaction is rolled back when it is disposed.
            if (affected <= 0)
                throw new InvalidOperationException("El empleado ya no existe. Actualice la lista.");
            GuardarFoto(connection, transaction, empleado.EmpleadoId, empleado);
            GuardarCumpleanos(connection, transaction, empleado.EmpleadoId, empleado);
            transaction.Commit();
            return true;
        }

        /// <summary>
        /// Returns null when no row matches or the Foto column is NULL, because ExecuteScalar then
        /// yields null or DBNull and the as cast turns either into null.
        /// </summary>
        public byte[]? ObtenerFoto(int empleadoId)
        {
            ExigirPermisoFoto();
            using var connection = new SqlConnection(_connectionString);
            connection.Open();
            using var command = new SqlCommand("SELECT Foto FROM dbo.Empleados WHERE EmpleadoId = @Id", connection);
            command.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = empleadoId;
            return command.ExecuteScalar() as byte[];
        }

        private static void ExigirPermisoFoto()
        {
            if (!new PermissionService(null).TienePermiso(SessionService.UsuarioId, "RRHH", new[] { "Administrar" }))
                throw new UnauthorizedAccessException("No tiene permiso para acceder a las fotos de RRHH.");
        }

        /// <summary>
        /// Does nothing unless the photo was changed. A changed non-null photo is replaced in the
        /// model by its normalized bytes before saving, while a null photo stays null to mean
        /// removal.
        /// </summary>
        private static void ValidarFoto(EmpleadoModel empleado)
        {
            if (!empleado.FotoModificada) return;
            ExigirPermisoFoto();
            if (empleado.Foto != null) empleado.Foto = EmpleadoFotoService.Normalizar(empleado.Foto);
        }

        private static void GuardarFoto(SqlConnection connection, SqlTransaction transaction, int id, EmpleadoModel empleado)
        {
            if (!empleado.FotoModificada) return;
            // The photo update and its audit row run as one batch on the caller's transaction, so
            // they commit or roll back together with the employee row.
            using var command = new SqlCommand("UPDATE dbo.Empleados SET Foto = @Foto WHERE EmpleadoId = @Id;\r\n" +
                "INSERT INTO dbo.AuditoriaEventos (UsuarioId, Modulo, Accion, Descripcion, TablaAfectada, RegistroId, IP, Fecha)\r\n" +
                "VALUES (@Usuario, 'RRHH', @Accion, 'Cambio de foto del empleado.', 'Empleados', @Registro, @Equipo, SYSDATETIME());",
                connection, transaction);
            // Size -1 sends the bytes as varbinary(max). A null photo clears the column, and the
            // action is then logged as a photo removal.
            command.Parameters.Add("@Foto", SqlDbType.VarBinary, -1).Value = (object?)empleado.Foto ?? DBNull.Value;
            command.Parameters.AddWithValue("@Id", id);
            command.Parameters.AddWithValue("@Usuario", SessionService.UsuarioId);
            command.Parameters.AddWithValue("@Accion", empleado.Foto == null ? "Quitar foto" : "Guardar foto");
            command.Parameters.AddWithValue("@Registro", id.ToString(CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("@Equipo", System.Environment.MachineName);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns false when no row has the id. Only the permission is checked here, since there
        /// is no model to validate.
        /// </summary>
        public bool CambiarEstado(int empleadoId, bool activo)
        {
            ExigirEdicion();

            using var connection = new SqlConnection(_connectionString);
            connection.Open();

            using var command = new SqlCommand("UPDATE Empleados SET Activo = @Activo WHERE EmpleadoId = @EmpleadoId;", connection);

            command.Parameters.AddWithValue("@EmpleadoId", empleadoId);
            command.Parameters.AddWithValue("@Activo", activo);
            return command.ExecuteNonQuery() > 0;
        }

        /// <summary>
        /// The birthday is validated before the permission check, so bad day/month input fails with
        /// ArgumentException even for users who lack permission.
        /// </summary>
        private void ExigirEdicion(EmpleadoModel? empleado = null)
        {
            if (empleado is not null)
                EmployeeBirthday.Validate(empleado.CumpleanosDia, empleado.CumpleanosMes);
            var permissions = new PermissionService(_connectionString);
            if (!permissions.TienePermiso(SessionService.UsuarioId, "RRHH", new[] { "Administrar" }))
                throw new UnauthorizedAccessException("No tiene permiso para modificar empleados de RRHH.");
        }

        private static void GuardarCumpleanos(SqlConnection connection, SqlTransaction transaction,
            int id, EmpleadoModel empleado)
        {
            // The update only touches the row when the day or month actually differs, and the
            // audit insert depends on @@ROWCOUNT, so saving unchanged values writes no audit
            // entry. NULL is compared as 0, which never clashes with a real value because Validate
            // requires 1 or more. Example: stored NULL/NULL and new 15/3 gives 0 versus 15, so the
            // row is updated and one audit row is inserted; a new employee with no birthday writes
            // nothing.
            using var command = new SqlCommand(
                "UPDATE dbo.Empleados SET CumpleanosDia=@Dia, CumpleanosMes=@Mes\r\n" +
                "WHERE EmpleadoId=@Id AND (ISNULL(CumpleanosDia,0)<>ISNULL(@Dia,0) OR ISNULL(CumpleanosMes,0)<>ISNULL(@Mes,0));\r\n" +
                "IF @@ROWCOUNT > 0\r\n" +
                "    INSERT INTO dbo.AuditoriaEventos (UsuarioId,Modulo,Accion,Descripcion,TablaAfectada,RegistroId,IP,Fecha)\r\n" +
                "    VALUES (@Usuario,'RRHH','Cumpleanos','Cambio de dia/mes opcional del empleado.','Empleados',@Registro,@Equipo,SYSDATETIME());",
                connection, transaction);
            command.Parameters.Add("@Dia", SqlDbType.TinyInt).Value = empleado.CumpleanosDia ?? (object)DBNull.Value;
            command.Parameters.Add("@Mes", SqlDbType.TinyInt).Value = empleado.CumpleanosMes ?? (object)DBNull.Value;
            command.Parameters.AddWithValue("@Id", id);
            command.Parameters.AddWithValue("@Usuario", SessionService.UsuarioId);
            command.Parameters.AddWithValue("@Registro", id.ToString(CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("@Equipo", System.Environment.MachineName);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Shared by insert and update. Blank or whitespace-only text is stored as NULL, which
        /// ObtenerEmpleados reads back as an empty string, and missing foreign keys go in as NULL.
        /// </summary>
        private void CargarParametros(SqlCommand command, EmpleadoModel empleado)
        {
            command.Parameters.AddWithValue("@Nombre", empleado.Nombre);
            command.Parameters.AddWithValue("@Cedula", string.IsNullOrWhiteSpace(empleado.Cedula) ? DBNull.Value : empleado.Cedula);
            command.Parameters.AddWithValue("@Telefono", string.IsNullOrWhiteSpace(empleado.Telefono) ? DBNull.Value : empleado.Telefono);
            command.Parameters.AddWithValue("@Correo", string.IsNullOrWhiteSpace(empleado.Correo) ? DBNull.Value : empleado.Correo);
            command.Parameters.AddWithValue("@Direccion", string.IsNullOrWhiteSpace(empleado.Direccion) ? DBNull.Value : empleado.Direccion);
            command.Parameters.AddWithValue("@DepartamentoId", empleado.DepartamentoId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@CargoId", empleado.CargoId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@UsuarioId", empleado.UsuarioId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@SalarioBase", empleado.SalarioBase);
            command.Parameters.AddWithValue("@ComisionActiva", empleado.ComisionActiva);
            command.Parameters.AddWithValue("@PorcentajeComisionVenta", empleado.PorcentajeComisionVenta);
        }
    }
}
