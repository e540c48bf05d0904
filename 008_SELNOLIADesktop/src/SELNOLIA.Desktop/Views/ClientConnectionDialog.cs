/*
 * Builds two preset message boxes about this computer's access to the server. The denied dialog
 * gets the security mood and network-error artwork, and the approved dialog gets the success mood.
 * Each is returned unshown, so the caller decides how to display it.
 */
using System.Windows;
using SELNOLIA.Desktop.Controls;

namespace SELNOLIA.Desktop.Views;

internal static class ClientConnectionDialog
{
    internal static SelnoliaMessageBox Denied()
    {
        var dialog = new SelnoliaMessageBox(
            "Equipo sin autorizacion",
            "Esta computadora no tiene autorizacion para acceder al servidor. Pongase en contacto con el administrador del sistema para solicitar su habilitacion.",
            SelnoliaMessageType.Warning);

        dialog.SetMascotMood(MiniSelnoliaMood.Security);
        dialog.SetNetworkErrorArtwork();
        return dialog;
    }

    internal static SelnoliaMessageBox Approved()
    {
        var dialog = new SelnoliaMessageBox(
            "Solicitud aprobada",
            "Su solicitud de conexion al servidor fue aprobada. Pulse Aceptar para continuar con la licencia del Servidor.",
            SelnoliaMessageType.Success);

        dialog.SetMascotMood(MiniSelnoliaMood.Success);
        return dialog;
    }
}
