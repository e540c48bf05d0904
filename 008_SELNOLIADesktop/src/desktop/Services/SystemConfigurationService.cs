/*
 * Reads and writes the ConfiguracionSistema table, opening and disposing a new SqlConnection on
 * each call with the connection string from DatabaseService. Each save method runs one T-SQL batch
 * that updates the row for a company when it exists and inserts it otherwise. The full-settings
 * save stores the SMTP password value exactly as passed. The SMTP-only pair encrypts on save and
 * decrypts on read through CredentialProtectionService.
 */
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services
{
    public class SystemConfigurationService
    {
        /// <summary>
        /// Used only to get the connection string; each method opens and disposes its own
        /// connection.
        /// </summary>
        private readonly DatabaseService _databaseService = new();

        public bool GuardarConfiguracionSistema(int empresaId, string tema, string idioma, string zonaHoraria, string smtpServidor, int? smtpPuerto, string smtpUsuario, string smtpPasswordProtegido)
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            // IF EXISTS picks UPDATE or INSERT in a single round trip. FechaActualizacion always
            // comes from the server clock, never from the caller.
            var query = @"IF EXISTS (SELECT 1 FROM ConfiguracionSistema WHERE EmpresaId = @EmpresaId)
    UPDATE ConfiguracionSistema
    SET Tema = @Tema, Idioma = @Idioma, ZonaHoraria = @ZonaHoraria,
        SMTPServidor = @SMTPServidor, SMTPPuerto = @SMTPPuerto,
        SMTPUsuario = @SMTPUsuario, SMTPPasswordProtegido = @SMTPPasswordProtegido,
        FechaActualizacion = SYSDATETIME()
    WHERE EmpresaId = @EmpresaId;
ELSE
    INSERT INTO ConfiguracionSistema
        (EmpresaId, Tema, Idioma, ZonaHoraria, SMTPServidor, SMTPPuerto,
         SMTPUsuario, SMTPPasswordProtegido, FechaActualizacion)
    VALUES
        (@EmpresaId, @Tema, @Idioma, @ZonaHoraria, @SMTPServidor, @SMTPPuerto,
         @SMTPUsuario, @SMTPPasswordProtegido, SYSDATETIME());";

            using var command = new SqlCommand(query, connection);
            command.Parameters.AddWithValue("@EmpresaId", empresaId);
            command.Parameters.AddWithValue("@Tema", tema);
            command.Parameters.AddWithValue("@Idioma", idioma);
            command.Parameters.AddWithValue("@ZonaHoraria", zonaHoraria);
            command.Parameters.AddWithValue("@SMTPServidor", smtpServidor);
            // A null port is sent as DBNull so the column is written as SQL NULL.
            command.Parameters.AddWithValue("@SMTPPuerto", smtpPuerto is null ? DBNull.Value : smtpPuerto);
            command.Parameters.AddWithValue("@SMTPUsuario", smtpUsuario);
            command.Parameters.AddWithValue("@SMTPPasswordProtegido", smtpPasswordProtegido);

            // Rows affected by whichever branch ran. An insert, or an update of an existing row,
            // yields at least 1, so both report true.
            return command.ExecuteNonQuery() > 0;
        }

        public SmtpConfigurationModel ObtenerConfiguracionSmtp()
        {
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            // Takes the row with the lowest ConfiguracionId whatever its EmpresaId. ISNULL turns
            // missing values into empty strings and port 587, so the typed Get calls below never
            // meet DBNull.
            const string query = @"SELECT TOP 1 ISNULL(SMTPServidor, ''), ISNULL(SMTPPuerto, 587),
             ISNULL(SMTPUsuario, ''), ISNULL(SMTPPasswordProtegido, '')
FROM ConfiguracionSistema
ORDER BY ConfiguracionId;";

            using var command = new SqlCommand(query, connection);
            using var reader = command.ExecuteReader();
            // With no configuration row at all, the result is a default-constructed model, not
            // null.
            if (!reader.Read()) return new SmtpConfigurationModel();

            // A blank stored value skips decryption and gives an empty password.
            var protectedPassword = reader.GetString(3);
            return new SmtpConfigurationModel
            {
                Servidor = reader.GetString(0),
                Puerto = reader.GetInt32(1),
                Usuario = reader.GetString(2),
                Password = string.IsNullOrWhiteSpace(protectedPassword) ? "" : CredentialProtectionService.Desproteger(protectedPassword)
            };
        }

        public bool GuardarConfiguracionSmtp(SmtpConfigurationModel config)
        {
            // Rejects the model before any connection is opened.
            if (!config.EstaConfigurado) throw new ArgumentException("Servidor, puerto, usuario y contraseña SMTP son obligatorios.");
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();

            // Targets the active company with the lowest EmpresaId. When none exists, THROW 50001
            // aborts the batch and reaches the caller as a SqlException. A newly inserted row gets
            // fixed theme, language and time-zone values.
            const string query = @"DECLARE @EmpresaId int =
    (SELECT TOP 1 EmpresaId FROM Empresas WHERE Activo = 1 ORDER BY EmpresaId);
IF @EmpresaId IS NULL
    THROW 50001, 'No existe una empresa activa.', 1;

IF EXISTS (SELECT 1 FROM ConfiguracionSistema WHERE EmpresaId = @EmpresaId)
    UPDATE ConfiguracionSistema
    SET SMTPServidor = @Servidor, SMTPPuerto = @Puerto,
        SMTPUsuario = @Usuario, SMTPPasswordProtegido = @Password,
        FechaActualizacion = SYSDATETIME()
    WHERE EmpresaId = @EmpresaId;
ELSE
    INSERT INTO ConfiguracionSistema
        (EmpresaId, Tema, Idioma, ZonaHoraria, SMTPServidor,
         SMTPPuerto, SMTPUsuario, SMTPPasswordProtegido, FechaActualizacion)
    VALUES
        (@EmpresaId, 'Oscuro', 'es', 'America/Santo_Domingo', @Servidor,
         @Puerto, @Usuario, @Password, SYSDATETIME());";

            using var command = new SqlCommand(query, connection);
            // Server and user are trimmed before storing; the port is stored as given.
            command.Parameters.AddWithValue("@Servidor", config.Servidor.Trim());
            command.Parameters.AddWithValue("@Puerto", config.Puerto);
            command.Parameters.AddWithValue("@Usuario", config.Usuario.Trim());
            // Only the encrypted form of the password reaches the database.
            command.Parameters.AddWithValue("@Password", CredentialProtectionService.Proteger(config.Password));
            return command.ExecuteNonQuery() > 0;
        }
    }
}
