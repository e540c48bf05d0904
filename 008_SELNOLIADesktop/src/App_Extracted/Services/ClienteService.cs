/*
 * Lists, creates, updates and activates or deactivates rows in the Clientes table, opening one
 * connection per call from DatabaseService. Before a create or update writes anything, the Cedula
 * is trimmed and stripped of hyphens and spaces. The code then looks for another client whose
 * stored Cedula normalizes the same way and throws if one exists. CargarParametros supplies the
 * shared write parameters, turning blank text into NULL and clamping credit values to the same
 * defaults the readers apply.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services
{
    public class ClienteService
    {
        private readonly DatabaseService _databaseService =
            new();

        /// <summary>
        /// Searches by substring over Nombre, RNC, Cedula, Telefono, Correo and Direccion without
        /// filtering on Activo, so inactive clients are listed too. The filter is not trimmed. An
        /// empty filter becomes %%, which matches every row with a non-null value in at least one
        /// searched column.
        /// </summary>
        public List<ClienteModel> ObtenerClientes(
            string filtro = "")
        {
            var clientes =
                new List<ClienteModel>();

            using var connection =
                new SqlConnection(
                    _databaseService
                        .ObtenerConnectionString());

            connection.Open();

            // The ISNULL and NULLIF wrappers give the same credit defaults as
            // ObtenerPoliticaCredito: no credit, a limit of 0, and 30 days when the stored days
            // are NULL or 0.
            var query = @"
            SELECT
                ClienteId,
                Nombre,
                RNC,
                Cedula,
                Telefono,
                Correo,
                Direccion,
                Activo,
                FechaCreacion,
                ISNULL(CreditoActivo, 0) AS CreditoActivo,
                ISNULL(LimiteCredito, 0) AS LimiteCredito,
                ISNULL(NULLIF(DiasCredito, 0), 30) AS DiasCredito
            FROM Clientes
            WHERE Nombre LIKE @Filtro
               OR RNC LIKE @Filtro
               OR Cedula LIKE @Filtro
               OR Telefono LIKE @Filtro
               OR Correo LIKE @Filtro
               OR Direccion LIKE @Filtro
            ORDER BY Nombre;
        ";

            using var command =
                new SqlCommand(
                    query,
                    connection);

            command.Parameters.AddWithValue(
                "@Filtro",
                "%" + filtro + "%");

            using var reader =
                command.ExecuteReader();

            while (reader.Read())
            {
                // Nullable text columns map to empty strings, and CargarParametros turns those
                // back into NULL on the next save, so a read-then-save round trip keeps them NULL.
                clientes.Add(
                    new ClienteModel
                    {
                        ClienteId =
                            reader.GetInt32(0),

                        Nombre =
                            reader.GetString(1),

                        RNC =
                            reader.IsDBNull(2)
                            ? ""
                            : reader.GetString(2),

                        Cedula =
                            reader.IsDBNull(3)
                            ? ""
                            : reader.GetString(3),

                        Telefono =
                            reader.IsDBNull(4)
                            ? ""
                            : reader.GetString(4),

                        Correo =
                            reader.IsDBNull(5)
                            ? ""
                            : reader.GetString(5),

                        Direccion =
                            reader.IsDBNull(6)
                            ? ""
                            : reader.GetString(6),

                        Activo =
                            reader.GetBoolean(7),

                        FechaCreacion =
                            reader.GetDateTime(8),

                        CreditoActivo =
                            !reader.IsDBNull(9)
                            ? reader.GetBoolean(9)
                            : false,

                        LimiteCredito =
                            !reader.IsDBNull(10)
                            ? reader.GetDecimal(10)
                            : 0,

                        DiasCredito =
                            !reader.IsDBNull(11)
                            ? reader.GetInt32(11)
                            : 30
                    });
            }

            return clientes;
        }

        /// <summary>
        /// Inserts the client as active, stamped with the server's current time. The duplicate
        /// check runs first on the same connection and throws InvalidOperationException naming the
        /// existing client. Returns true when a row was inserted.
        /// </summary>
        public bool CrearCliente(
            ClienteModel cliente)
        {
            using var connection =
                new SqlConnection(
                    _databaseService
                        .ObtenerConnectionString());

            connection.Open();

            ValidarCedulaUnica(
                connection,
                cliente.Cedula);

            var query = @"
        INSERT INTO Clientes
        (Nombre, RNC, Cedula, Telefono, Correo, Direccion, CreditoActivo, LimiteCredito, DiasCredito, Activo, FechaCreacion)
        VALUES
        (@Nombre, @RNC, @Cedula, @Telefono, @Correo, @Direccion, @CreditoActivo, @LimiteCredito, @DiasCredito, 1, GETDATE());
    ";

            using var command =
                new SqlCommand(
                    query,
                    connection);

            CargarParametros(
                command,
                cliente);

            return command.ExecuteNonQuery() > 0;
        }

        /// <summary>
        /// Passes the client's own ClienteId to the duplicate check, so keeping the current Cedula
        /// does not count as a clash. Activo and FechaCreacion are left untouched, and a ClienteId
        /// that matches no row returns false.
        /// </summary>
        public bool ActualizarCliente(
            ClienteModel cliente)
        {
            using var connection =
                new SqlConnection(
                    _databaseService
                        .ObtenerConnectionString());

            connection.Open();

            ValidarCedulaUnica(
                connection,
                cliente.Cedula,
                cliente.ClienteId);

            var query = @"
        UPDATE Clientes
        SET Nombre = @Nombre,
            RNC = @RNC,
            Cedula = @Cedula,
            Telefono = @Telefono,
            Correo = @Correo,
            Direccion = @Direccion,
            CreditoActivo = @CreditoActivo,
            LimiteCredito = @LimiteCredito,
            DiasCredito = @DiasCredito
        WHERE ClienteId = @ClienteId;
    ";

            using var command =
                new SqlCommand(
                    query,
                    connection);

            command.Parameters.AddWithValue(
                "@ClienteId",
                cliente.ClienteId);

            CargarParametros(
                command,
                cliente);

            return command.ExecuteNonQuery() > 0;
        }

        /// <summary>
        /// Changes only Activo. ObtenerPoliticaCredito rejects inactive clients, so deactivating
        /// one blocks credit validation, while ObtenerClientes still lists the record.
        /// </summary>
        public bool CambiarEstado(
            int clienteId,
            bool activo)
        {
            using var connection =
                new SqlConnection(
                    _databaseService
                        .ObtenerConnectionString());

            connection.Open();

            var query = @"
        UPDATE Clientes
        SET Activo = @Activo
        WHERE ClienteId = @ClienteId;
    ";

            using var command =
                new SqlCommand(
                    query,
                    connection);

            command.Parameters.AddWithValue(
                "@ClienteId",
                clienteId);

            command.Parameters.AddWithValue(
                "@Activo",
                activo);

            return command.ExecuteNonQuery() > 0;
        }

        /// <summary>
        /// Returns the name of a client whose normalized Cedula matches, skipping excluirClienteId
        /// when given. Returns null for a blank Cedula or when nothing matches.
        /// </summary>
        public string ObtenerClienteConCedula(
            string cedula,
            int? excluirClienteId = null)
        {
            using var connection =
                new SqlConnection(
                    _databaseService
                        .ObtenerConnectionString());

            connection.Open();

            return ObtenerClienteConCedula(
                connection,
                cedula,
                excluirClienteId);
        }

        private void CargarParametros(
            SqlCommand command,
            ClienteModel cliente)
        {
            command.Parameters.AddWithValue(
                "@Nombre",
                cliente.Nombre);

            command.Parameters.AddWithValue(
                "@RNC",
                string.IsNullOrWhiteSpace(cliente.RNC)
                    ? DBNull.Value
                    : cliente.RNC);

            command.Parameters.AddWithValue(
                "@Cedula",
                string.IsNullOrWhiteSpace(cliente.Cedula)
                    ? DBNull.Value
                    : cliente.Cedula);

            command.Parameters.AddWithValue(
                "@Telefono",
                string.IsNullOrWhiteSpace(cliente.Telefono)
                    ? DBNull.Value
                    : cliente.Telefono);

            command.Parameters.AddWithValue(
                "@Correo",
                string.IsNullOrWhiteSpace(cliente.Correo)
                    ? DBNull.Value
                    : cliente.Correo);

            command.Parameters.AddWithValue(
                "@Direccion",
                string.IsNullOrWhiteSpace(cliente.Direccion)
                    ? DBNull.Value
                    : cliente.Direccion);

            command.Parameters.AddWithValue(
                "@CreditoActivo",
                cliente.CreditoActivo);

            command.Parameters.AddWithValue(
                "@LimiteCredito",
                cliente.LimiteCredito < 0
                    ? 0
                    : cliente.LimiteCredito);

            command.Parameters.AddWithValue(
                "@DiasCredito",
                cliente.DiasCredito <= 0
                    ? 30
                    : cliente.DiasCredito);
        }

        /// <summary>
        /// A blank Cedula skips the check, so any number of clients may have none. The message
        /// shows the caller's trimmed input, labelled with the regional profile's
        /// PersonalTaxIdName, rather than the normalized form.
        /// </summary>
        private static void ValidarCedulaUnica(
            SqlConnection connection,
            string? cedula,
            int? clienteId = null)
        {
            string valor = NormalizarCedula(cedula);

            if (string.IsNullOrWhiteSpace(valor))
            {
                return;
            }

            string? existente = ObtenerClienteConCedula(
                connection,
                valor,
                clienteId);

            if (!string.IsNullOrWhiteSpace(existente))
            {
                string documento = new RegionalProfileService()
                    .ObtenerPerfilActual()
                    .PersonalTaxIdName;

                throw new InvalidOperationException(
                    $"El documento {documento} {cedula?.Trim()} ya pertenece al cliente '{existente}'. No puede repetirse.");
            }
        }

        /// <summary>
        /// Compares normalized forms on both sides, because the SQL applies the same trim and the
        /// same hyphen and space removal to the stored Cedula. For example, input '12-34 5' matches
        /// a stored '1234 5', since both become 12345. Inactive clients are not excluded, so their
        /// Cedula still blocks reuse.
        /// </summary>
        private static string? ObtenerClienteConCedula(
            SqlConnection connection,
            string cedula,
            int? excluirClienteId)
        {
            string valor = NormalizarCedula(cedula);

            if (string.IsNullOrWhiteSpace(valor))
            {
                return null;
            }

            const string baseSql = @"SELECT TOP 1 Nombre
FROM Clientes
WHERE REPLACE(REPLACE(LTRIM(RTRIM(ISNULL(Cedula, ''))), '-', ''), ' ', '') = @Cedula
  {0};";

            // Only this fixed literal is formatted into the SQL. The id itself goes in as a
            // parameter, added only when the condition refers to it.
            string condicion = excluirClienteId.HasValue
                ? "AND ClienteId <> @ClienteId"
                : "";

            string sql = string.Format(baseSql, condicion);

            using var command = new SqlCommand(sql, connection);
            command.Parameters.AddWithValue("@Cedula", valor);

            if (excluirClienteId.HasValue)
            {
                command.Parameters.AddWithValue(
                    "@ClienteId",
                    excluirClienteId.Value);
            }

            object? resultado = command.ExecuteScalar();

            return resultado == null || resultado == DBNull.Value
                ? null
                : Convert.ToString(resultado);
        }

        /// <summary>
        /// Removes only hyphens and spaces after trimming, mirroring the SQL expression. Any other
        /// separator stays, so two ids that differ only by such a character do not match.
        /// </summary>
        private static string NormalizarCedula(string? cedula)
        {
            return string.IsNullOrWhiteSpace(cedula)
                ? ""
                : cedula!.Trim().Replace("-", "").Replace(" ", "");
        }
    }
}
