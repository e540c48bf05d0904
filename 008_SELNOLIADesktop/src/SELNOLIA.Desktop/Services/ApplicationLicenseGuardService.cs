/*
 * Gates startup on the license. ValidarAntesDeAbrirLogin returns true when LicenciaService reports
 * a valid license; otherwise it passes a title and reason to SolicitarActivacion. That method
 * either only warns, on client installations, or opens the activation dialog and re-checks the
 * license, so a true result always comes from LicenciaService accepting the license.
 */
using System;
using System.Windows;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Services
{
    /// <summary>
    /// Valida la licencia antes de iniciar el flujo visible de login/operación.
    /// Usa la lógica central de LicenciaService para no duplicar reglas.
    /// </summary>
    public sealed class ApplicationLicenseGuardService
    {
        private readonly LicenciaService _licenciaService = new LicenciaService();

        public bool ValidarAntesDeAbrirLogin()
        {
            EstadoLicenciaModel estado;

            try
            {
                estado = _licenciaService.ObtenerEstadoActual();
            }
            catch (Exception ex)
            {
                // An exception while reading the license state is handled like an invalid license,
                // and its message is appended to the prompt.
                return SolicitarActivacion(
                    "Licencia dañada o manipulada",
                    "SELNOLIA Enterprise detectó un problema con la licencia local, pero puede activar nuevamente este equipo.\n\n" + ex.Message);
            }

            if (estado.EsValida)
            {
                return true;
            }

            // Clock tampering replaces the service message with a fixed reason about the system
            // clock.
            var motivo = estado.RelojManipulado
                ? "Se detectó manipulación o retroceso del reloj del sistema. Corrija la fecha/hora o active una licencia válida."
                : estado.Mensaje;

            return SolicitarActivacion("Activación requerida", motivo);
        }

        private bool SolicitarActivacion(string titulo, string motivo)
        {
            // Client installations only show a warning and return false; the activation dialog
            // opens only in other installation modes.
            if (InstallationModeService.ReadInstalled() == InstallationMode.Client)
            {
                SelnoliaMessageBox.Show(
                    "Licencia del Servidor",
                    motivo,
                    SelnoliaMessageType.Warning);
                return false;
            }

            var ventana = new ActivationWindow(titulo, motivo);
            var result = ventana.ShowDialog();
            if (result != true)
            {
                return false;
            }

            // Antes de dejar pasar, volver a consultar el estado central.
            return _licenciaService.LicenciaValida();
        }
    }
}
