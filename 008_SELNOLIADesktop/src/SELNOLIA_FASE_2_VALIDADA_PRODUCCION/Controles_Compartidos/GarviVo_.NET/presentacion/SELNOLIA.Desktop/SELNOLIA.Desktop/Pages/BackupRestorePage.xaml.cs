/*
 * Backs the backup and restore page: it shows the database name and connection state, creates a
 * backup in a chosen folder and restores a chosen .bak file, all through one BackupService
 * instance. A restore needs a confirmation box and then the admin password. Afterwards the page
 * reads the service's RestoreRequiresRestart flag to decide whether to clear the session and close
 * the application, whatever way the restore ended.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.SqlClient;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;
using DialogResult = System.Windows.Forms.DialogResult;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace SELNOLIA.Desktop.Pages;

public partial class BackupRestorePage : Page
{
    /// <summary>
    /// A single instance, because the restore handler reads its RestoreRequiresRestart flag after
    /// calling RestaurarBackup on it.
    /// </summary>
    private readonly BackupService _backupService = new();

    public BackupRestorePage()
    {
        InitializeComponent();
        // The folder box starts with the folder the service recommends, and the user can replace
        // it.
        TxtCarpetaBackup.Text = _backupService.ObtenerUltimaCarpetaRecomendada();
        CargarEstadoInicial();
    }

    private void CargarEstadoInicial()
    {
        // Any failure here is caught so the constructor never throws; the status line shows a
        // generic message instead.
        try
        {
            TxtBaseDatos.Text = "Base de datos: " + _backupService.ObtenerNombreBaseDatos();
            bool conectado = _backupService.ProbarConexion();
            TxtEstado.Text = conectado
                ? "SQL Server: Conectado correctamente"
                : "SQL Server: No conectado";
        }
        catch
        {
            TxtEstado.Text = "No fue posible cargar información de la base de datos.";
        }
    }

    private void BtnProbarConexion_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            bool conectado = _backupService.ProbarConexion();

            TxtEstado.Text = conectado
                ? "SQL Server: Conectado correctamente"
                : "SQL Server: No conectado";

            SelnoliaMessageBox.Show(
                conectado ? "Conexión correcta" : "Error de conexión",
                conectado
                    ? "La conexión con SQL Server está funcionando correctamente."
                    : "No fue posible conectar con SQL Server.",
                conectado ? SelnoliaMessageType.Success : SelnoliaMessageType.Error,
                Window.GetWindow(this));
        },
            "Backup / Restore",
            "No fue posible probar la conexión.",
            "Verifique SQL Server y la configuración de conexión.",
            Window.GetWindow(this));
    }

    private void BtnSeleccionarCarpeta_Click(object sender, RoutedEventArgs e)
    {
        using FolderBrowserDialog folderDialog = new()
        {
            Description = "Seleccione la carpeta donde se guardará el backup de SELNOLIA.",
            ShowNewFolderButton = true
        };

        if (folderDialog.ShowDialog() == DialogResult.OK)
        {
            TxtCarpetaBackup.Text = folderDialog.SelectedPath;
        }
    }

    private void BtnCrearBackup_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            // The trimmed folder text goes to the service, and the string it returns is shown in
            // the result label and the message.
            string result = _backupService.CrearBackup(TxtCarpetaBackup.Text.Trim());
            TxtResultadoBackup.Text = "Último backup: " + result;
            SelnoliaMessageBox.Show(
                "Backup creado",
                "El backup fue creado correctamente.\n\n" + result,
                SelnoliaMessageType.Success,
                Window.GetWindow(this));
        },
            "Backup",
            "No fue posible crear el backup.",
            "Verifique permisos de carpeta y SQL Server.",
            Window.GetWindow(this));
    }

    private void BtnSeleccionarArchivo_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog openFileDialog = new()
        {
            Filter = "SQL Server Backup (*.bak)|*.bak",
            Title = "Seleccione archivo de backup"
        };

        // Only the chosen path is stored; nothing is read from the file until the restore runs.
        if (openFileDialog.ShowDialog() == true)
        {
            TxtArchivoRestore.Text = openFileDialog.FileName;
        }
    }

    private void BtnRestaurarBackup_Click(object sender, RoutedEventArgs e)
    {
        // The plain confirmation comes first, so cancelling it never opens the password prompt.
        if (!SelnoliaConfirmBox.Confirm("Confirmar restauración",
            "Esta acción restaurará la base de datos y reemplazará los datos actuales.\n\n¿Desea continuar?",
            SelnoliaMessageType.Warning, Window.GetWindow(this)))
        {
            return;
        }

        // Confirmación con contraseña de administrador
        var adminConfirm = new Views.AdminPasswordConfirmWindow(
            SessionService.Usuario,
            "Va a reemplazar los datos de la empresa. Cierre todas las cajas y los otros clientes. Confirme su contrasena administrativa. Al terminar sera necesario reiniciar SELNOLIA.")
        {
            Owner = Window.GetWindow(this)
        };
        if (adminConfirm.ShowDialog() != true)
        {
            adminConfirm.ClearPassword();
            return;
        }
        // The password is copied out before the dialog is cleared, so it survives for the service
        // call.
        string passwordAdmin = adminConfirm.PasswordAdministrador;
        adminConfirm.ClearPassword();

        try
        {
            SafeActionService.Ejecutar(() =>
            {
                try
                {
                    // The trimmed path and the admin password go to the service, which does the
                    // restore itself.
                    _backupService.RestaurarBackup(TxtArchivoRestore.Text.Trim(), passwordAdmin);

                    TxtResultadoRestore.Text = "Restauración completada: " + TxtArchivoRestore.Text;

                    SelnoliaMessageBox.Show(
                        "Restauración completada",
                        "La base de datos fue restaurada correctamente. SELNOLIA se cerrara para iniciar una nueva sesion sobre los datos restaurados.",
                        SelnoliaMessageType.Success,
                        Window.GetWindow(this));
                }
                catch (UnauthorizedAccessException ex)
                {
                    // A refused authorization is shown as a warning carrying the exception's own
                    // message.
                    SelnoliaMessageBox.Show(
                        "Restauracion no autorizada",
                        ex.Message,
                        SelnoliaMessageType.Warning,
                        Window.GetWindow(this));
                }
                catch (SqlException ex) when (ex.Number is >= 51170 and <= 51171)
                {
                    // SQL errors numbered 51170 or 51171 appear as a blocked-restore warning with
                    // the server's text; other exceptions leave this lambda for
                    // SafeActionService.Ejecutar to handle.
                    SelnoliaMessageBox.Show(
                        "Restauracion bloqueada",
                        ex.Message,
                        SelnoliaMessageType.Warning,
                        Window.GetWindow(this));
                }
            },
            "Restore",
            "No fue posible confirmar la restauracion.",
            "Verifique el respaldo y el registro tecnico. Si se inicio la restauracion, SELNOLIA se cerrara para impedir operar con una sesion anterior; no repita sin revisar el estado de la base.",
            Window.GetWindow(this));
        }
        finally
        {
            // Clears the dialog again on every path, including when the restore threw.
            adminConfirm.ClearPassword();
            // The flag is checked in finally, so a restore that started and then failed still ends
            // with the session cleared and the application shut down.
            if (_backupService.RestoreRequiresRestart)
            {
                SessionService.Limpiar();
                // Cerrar toda la app para garantizar un estado limpio sobre la BD restaurada.
                Application.Current.Shutdown();
            }
        }
    }
}
