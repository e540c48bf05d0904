/*
 * Sends a recovery email through the SMTP settings held in system configuration or, when those
 * settings are not complete, through RentatroRecoveryGatewayService. The configuration is reloaded
 * through the stored delegate on every call instead of being cached, so a settings change applies
 * to the next send. Sending is also a delegate, which the private constructor lets be replaced.
 * The public constructor wires in the real loader and SendSmtp.
 */
using System;
using System.Net;
using System.Net.Mail;

using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services
{
    /// <summary>Envia correos de recuperacion mediante el SMTP de la empresa o el servicio de soporte.</summary>
    public class RecoveryEmailService
    {
        private readonly Func<SmtpConfigurationModel> _loadConfiguration;
        private readonly Action<SmtpConfigurationModel, string, string, string> _send;
        private readonly RentatroRecoveryGatewayService _gatewayService = new();

        public RecoveryEmailService()
            : this(
                () => new SystemConfigurationService().ObtenerConfiguracionSmtp(),
                SendSmtp)
        {
        }

        private RecoveryEmailService(
            Func<SmtpConfigurationModel> loadConfiguration,
            Action<SmtpConfigurationModel, string, string, string> send)
        {
            _loadConfiguration = loadConfiguration;
            _send = send;
        }

        /// <summary>
        /// Triggers a fresh configuration load on each call.
        /// </summary>
        public bool EstaConfigurado() => _loadConfiguration().EstaConfigurado;

        public void Enviar(
            string destinatario,
            string asunto,
            string cuerpo)
        {
            SmtpConfigurationModel config =
                _loadConfiguration();

            // Incomplete SMTP settings are not an error here. The message goes to the gateway
            // instead, and any exception the gateway throws reaches the caller unchanged.
            if (!config.EstaConfigurado)
            {
                _gatewayService.Enviar(destinatario, asunto, cuerpo);
                return;
            }

            try
            {
                _send(config, destinatario, asunto, cuerpo);
            }
            catch (Exception ex) when (ex is SmtpException or InvalidOperationException or ArgumentException or FormatException)
            {
                throw new InvalidOperationException("No fue posible enviar el correo mediante el SMTP de su empresa. Revise su configuracion o use la recuperacion por soporte.");
            }
        }

        /// <summary>
        /// SSL is always enabled, and the sender address is the SMTP user name. The 15000 ms
        /// timeout limits the synchronous Send call to 15 seconds.
        /// </summary>
        private static void SendSmtp(
            SmtpConfigurationModel config,
            string destinatario,
            string asunto,
            string cuerpo)
        {
            using SmtpClient client = new(
                config.Servidor,
                config.Puerto)
            {
                EnableSsl = true,
                UseDefaultCredentials = false,
                Credentials = new NetworkCredential(
                    config.Usuario,
                    config.Password),
                Timeout = 15000
            };

            using MailMessage message = new(
                config.Usuario,
                destinatario,
                asunto,
                cuerpo);

            client.Send(message);
        }
    }
}
