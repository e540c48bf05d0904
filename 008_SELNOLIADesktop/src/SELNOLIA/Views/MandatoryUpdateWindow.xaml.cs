/*
 * Blocking update dialog that awaits an install delegate when its button is pressed. On success it
 * marks InstallerStarted, sets DialogResult and runs the installed callback, which by default
 * shuts the application down. The public constructor builds the delegate from
 * SelnoliaAutoUpdateService: download, verify and back up, then open the setup file. The internal
 * constructor lets the install, error-logging and shutdown steps be supplied. A _busy flag blocks
 * both re-entry and closing while an install runs.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;

namespace SELNOLIA.Desktop.Views;

public partial class MandatoryUpdateWindow : Window
{
    private readonly Func<Task> _install;
    private readonly Action<Exception> _recordError;
    private readonly Action _installed;
    private bool _busy;
    public bool InstallerStarted { get; private set; }

    public MandatoryUpdateWindow(AutoUpdateInfoModel info, SelnoliaAutoUpdateService updater)
        : this(info, async () =>
        {
            var download = await updater.DescargarVerificarYRespaldarAsync(info);
            updater.AbrirInstalador(download.SetupPath);
        })
    {
    }

    internal MandatoryUpdateWindow(AutoUpdateInfoModel info, Func<Task> install,
        Action<Exception>? recordError = null, Action? installed = null)
    {
        InitializeComponent();
        _install = install;
        // The default logger writes the failure to SystemLogService under the update category.
        _recordError = recordError ?? (error => new SystemLogService().Error(
            "Actualizacion", "Actualizacion pendiente; no se habilitaron operaciones.", error));
        _installed = installed ?? (() => Application.Current.Shutdown());
        TxtVersions.Text = "Versión instalada: " + info.LocalVersion + "\nNueva versión: " + info.PublishedVersion;
        DialogViewportService.FitToWorkArea(this);
        RootBorder.SizeChanged += (_, e) =>
        {
            // Below 480 pixels of width the mascot column, its margin and the heading shrink; for
            // example, 400 wide gives a 72 column, an 8 margin and an 18pt heading.
            var compact = e.NewSize.Width < 480;
            MascotColumn.Width = new GridLength(compact ? 72 : 150);
            UpdateMascot.Margin = new Thickness(0, 0, compact ? 8 : 18, 0);
            TxtHeading.FontSize = compact ? 18 : 23;
        };
        Closing += (_, e) => { if (_busy) e.Cancel = true; };
    }

    private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true; BtnUpdate.IsEnabled = false; Progress.Visibility = Visibility.Visible;
        TxtStatus.Text = "Preparando respaldo, descargando y verificando el instalador...";
        try
        {
            await _install();
            InstallerStarted = true;
            // Cleared before setting DialogResult because setting it closes the window, and the
            // Closing handler would cancel that close while _busy is still true.
            _busy = false;
            DialogResult = true;
            _installed();
        }
        catch (Exception ex)
        {
            _recordError(ex);
            TxtStatus.Text = "No se completó la actualización. Compruebe la conexión, el espacio disponible y los permisos. Puede reintentar; las operaciones siguen bloqueadas.";
            BtnUpdate.Content = "Reintentar actualización";
        }
        finally { _busy = false; BtnUpdate.IsEnabled = true; Progress.Visibility = Visibility.Collapsed; }
    }
}
