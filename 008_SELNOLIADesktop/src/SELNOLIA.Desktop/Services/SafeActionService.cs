using System.Windows;

using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Ejecuta una acción de UI protegiendo el hilo principal. Si la acción lanza una
/// excepción síncrona, registra el incidente y lo muestra al usuario, manteniendo
/// vivo el hilo y la aplicación. Úselo en handlers y navegaciones puntuales.
/// </summary>
public static class SafeActionService
{
    public static void Ejecutar(
        Action accion,
        string modulo,
        string tituloError,
        string mensajeUsuario,
        Window? owner = null)
    {
        try
        {
            accion();
        }
        catch (Exception ex)
        {
            var incidentService = new IncidentService();
            var reference = incidentService.RegistrarIncidente(modulo, tituloError, mensajeUsuario, ex.Message, ex);
            SelnoliaIncidentBox.ShowIncident(modulo, tituloError, mensajeUsuario, reference, owner);
        }
    }
}
