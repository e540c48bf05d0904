/*
 * Turns an exception raised while opening the server configuration into a Spanish user message and
 * an error dialog. Describe chooses the text from the exception type, and Create puts that text in
 * a SelnoliaMessageBox with the network-error mascot mood.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Markup;
using SELNOLIA.Desktop;
using SELNOLIA.Desktop.Controls;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views;

internal static class ServerConfigurationFailureDialog
{
    internal static string Describe(Exception error)
    {
        // Arms are tested in order, so any IOException subtype such as FileNotFoundException gets
        // the file-access text, and unmatched types get the generic internal-error text.
        return error switch
        {
            JsonException => "No se pudo leer el formato de la configuracion del servidor. No se modificaron la base ni las credenciales.",
            UnauthorizedAccessException => "Windows no autorizo abrir la configuracion. Confirme la elevacion con la misma cuenta que abrio SELNOLIA.",
            IOException => "No se pudo acceder al archivo de configuracion del gestor. Compruebe que el gestor este preparado y su carpeta sea accesible.",
            XamlParseException => "No se pudo cargar la interfaz de configuracion del servidor. Es un error de la aplicacion, no de la contrasena.",
            _ => "No se pudo abrir la configuracion del servidor por un error interno de la aplicacion. No se modificaron la base ni las credenciales.",
        };
    }

    internal static SelnoliaMessageBox Create(Exception error)
    {
        // The dialog is returned without being shown; the caller decides how to display it.
        var dialog = new SelnoliaMessageBox("SELNOLIA - Servidor", Describe(error), SelnoliaMessageType.Error);
        dialog.SetMascotMood(MiniSelnoliaMood.NetworkConnectionError);
        return dialog;
    }
}
