/*
 * Runs the audit page: it loads filtered audit events into the grid, exports the shown rows to
 * Excel, and writes or opens encrypted period copies through AuditArchiveService.
 * _auditoriasActuales holds whatever the grid shows, which is either a live query from
 * CargarAuditorias or rows decoded from an opened copy, and _archiveId records which of the two,
 * so the Excel export can label its origin. Each copy operation asks for a file, then the master
 * admin password, then a passphrase, and runs the service call on a worker thread. It drops the
 * result if the page unloaded or the session generation changed meanwhile, and wipes the secrets
 * in finally blocks.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages;

public partial class AuditoriaPage : Page
{
    /// <summary>
    /// Holds a value only while the grid shows an opened copy; null means the rows come from the
    /// live query.
    /// </summary>
    private Guid? _archiveId;
    /// <summary>
    /// Guards both copy handlers against re-entry, because these async void handlers give control
    /// back to the UI loop at each await.
    /// </summary>
    private bool _archiveBusy;
    private readonly AuditoriaService _auditoriaService = new();
    private readonly ExcelExportService _excelExportService = new();
    /// <summary>
    /// The rows bound to the grid; ExportarAuditoria writes exactly this list.
    /// </summary>
    private List<AuditoriaModel> _auditoriasActuales = new();

    public AuditoriaPage()
    {
        InitializeComponent();
        // The constructor loads right away with whatever filters the controls start with.
        CargarAuditorias();
    }

    private void CargarAuditorias()
    {
        string textoBusqueda = TxtBuscar.Text.Trim();
        DateTime? desde = DpDesde.SelectedDate;
        DateTime? hasta = DpHasta.SelectedDate;

        // Reassigning the list and the ItemsSource together keeps the grid and the export source
        // identical.
        _auditoriasActuales = _auditoriaService.ObtenerAuditorias(textoBusqueda, desde, hasta, 1, 500);
        DgAuditorias.ItemsSource = _auditoriasActuales;
        // Cleared so that exports made after leaving a copy view are labelled as the active query.
        _archiveId = null;
        TxtResumen.Text = $"Eventos mostrados: {_auditoriasActuales.Count:N0}";
    }

    private void BtnBuscar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(CargarAuditorias,
            "Auditoría",
            "No fue posible realizar la búsqueda.",
            "Verifique el criterio de búsqueda.",
            Window.GetWindow(this));
    }

    private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() =>
        {
            // The filters are emptied before reloading, so the refresh queries without text or
            // date limits.
            TxtBuscar.Text = "";
            DpDesde.SelectedDate = null;
            DpHasta.SelectedDate = null;
            CargarAuditorias();
        },
            "Auditoría",
            "No fue posible refrescar la auditoría.",
            "Intente nuevamente.",
            Window.GetWindow(this));
    }

    private void BtnExportarExcel_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(ExportarAuditoria,
            "Auditoría",
            "No fue posible exportar la auditoría.",
            "Verifique permisos de escritura y que el archivo no esté abierto.",
            Window.GetWindow(this));
    }

    private async void BtnGuardarCopia_Click(object sender, RoutedEventArgs e)
    {
        if (_archiveBusy) return;

        // The session generation and user are captured before any dialog, so the worker call and
        // the post-await checks refer to the session that started the copy.
        long generation = SessionService.Generation;
        int actor = SessionService.UsuarioId;
        Window owner = Window.GetWindow(this);

        // Both dates are required and must be ordered. A Hasta on the last representable day is
        // refused because the export passes hasta.Date.AddDays(1), which would overflow past
        // DateTime.MaxValue.
        if (DpDesde.SelectedDate is not DateTime desde
            || DpHasta.SelectedDate is not DateTime hasta
            || hasta < desde
            || hasta.Date == DateTime.MaxValue.Date)
        {
            SelnoliaMessageBox.Show("Periodo requerido",
                "Seleccione Desde y Hasta para copiar el periodo completo, sin aplicar el texto de busqueda.",
                SelnoliaMessageType.Warning, owner);
            return;
        }

        SaveFileDialog saveFileDialog = new()
        {
            Title = "Copia de auditoria en medio extraible",
            Filter = "Copia cifrada (*.trinyaudit)|*.trinyaudit",
            FileName = $"Auditoria_{desde:yyyyMMdd}_{hasta:yyyyMMdd}_{Guid.NewGuid():N}.trinyaudit",
            OverwritePrompt = true
        };

        if (saveFileDialog.ShowDialog() != true) return;

        AdminPasswordConfirmWindow adminConfirm = new(
            SessionService.Usuario,
            "La copia incluye la auditoria completa de la base en el periodo seleccionado y requiere la cuenta maestra administradora.")
        {
            Owner = owner
        };
        // Even on cancel, any password typed into the admin prompt is cleared before leaving.
        if (adminConfirm.ShowDialog() != true)
        {
            adminConfirm.ClearPassword();
            return;
        }

        AuditArchivePassphraseWindow passphraseWindow = new(true) { Owner = owner };
        // Starts as an empty array so the finally block can zero it even when the passphrase
        // dialog is cancelled.
        char[] frase = Array.Empty<char>();
        try
        {
            if (passphraseWindow.ShowDialog() != true) return;

            frase = passphraseWindow.ReadPhrase();
            // The password is read out before ClearPassword so the worker still receives it, and
            // both dialogs are wiped before the long call starts.
            string passwordAdmin = adminConfirm.PasswordAdministrador;
            adminConfirm.ClearPassword();
            passphraseWindow.Clear();

            // The busy flag and the disabled page block other clicks until the finally block
            // restores them.
            _archiveBusy = true;
            IsEnabled = false;

            // The range is half-open, from the start of Desde to the midnight after Hasta, so the
            // whole last day is included.
            AuditArchiveReceipt recibo = await Task.Run(() =>
                new AuditArchiveService().Export(
                    saveFileDialog.FileName,
                    desde.Date,
                    hasta.Date.AddDays(1),
                    passwordAdmin,
                    frase,
                    generation,
                    actor));

            // If the page was navigated away or the session changed during the await, no result
            // message is shown.
            if (!IsLoaded || !SessionService.IsCurrent(generation)) return;

            SelnoliaMessageBox.Show("Copia guardada",
                $"Se conservaron {recibo.Count:N0} eventos en una copia cifrada. No se borro el historial.\nIdentificador: {recibo.ArchiveId:N}\nGuarde el medio y la frase por separado.",
                SelnoliaMessageType.Success, owner);
        }
        catch (Exception ex)
        {
            // Only the exception type name is traced, not its message.
            Trace.TraceWarning("Audit archive export: {0}", ex.GetType().Name);
            if (!IsLoaded || !SessionService.IsCurrent(generation)) return;

            SelnoliaMessageBox.Show("Copia no confirmada",
                "No se confirmo la copia. Revise el permiso de cuenta maestra, las fechas y que el destino sea un medio extraible con un nombre nuevo. Si quedo un archivo, conservelo para revision; no se sobrescribe.",
                SelnoliaMessageType.Warning, owner);
        }
        finally
        {
            // Zeros the passphrase characters in place through their byte view; on the initial
            // empty array this does nothing.
            CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(frase.AsSpan()));
            adminConfirm.ClearPassword();
            passphraseWindow.Clear();
            _archiveBusy = false;
            IsEnabled = true;
        }
    }

    private async void BtnAbrirCopia_Click(object sender, RoutedEventArgs e)
    {
        if (_archiveBusy) return;

        Window owner = Window.GetWindow(this);

        OpenFileDialog openFileDialog = new()
        {
            Title = "Consultar copia de auditoria",
            Filter = "Copia cifrada (*.trinyaudit)|*.trinyaudit"
        };

        if (openFileDialog.ShowDialog() != true) return;

        long generation = SessionService.Generation;
        int actor = SessionService.UsuarioId;

        AdminPasswordConfirmWindow adminConfirm = new(
            SessionService.Usuario,
            "Consultar una copia completa requiere la cuenta maestra administradora. No se reemplazara el historial activo.")
        {
            Owner = owner
        };
        if (adminConfirm.ShowDialog() != true)
        {
            adminConfirm.ClearPassword();
            return;
        }

        AuditArchivePassphraseWindow passphraseWindow = new(false) { Owner = owner };
        char[] frase = Array.Empty<char>();
        try
        {
            if (passphraseWindow.ShowDialog() != true) return;

            frase = passphraseWindow.ReadPhrase();
            passphraseWindow.Clear();

            _archiveBusy = true;
            IsEnabled = false;

            string passwordAdmin = adminConfirm.PasswordAdministrador;
            adminConfirm.ClearPassword();

            // Reading and decrypting run on a worker thread, and the UI updates only after the
            // await.
            AuditArchive copia = await Task.Run(() =>
                new AuditArchiveService().ReadForConsultation(
                    openFileDialog.FileName,
                    frase,
                    passwordAdmin,
                    generation,
                    actor));

            if (!IsLoaded || !SessionService.IsCurrent(generation)) return;

            // The opened copy replaces the grid contents and sets _archiveId, so a later Excel
            // export names the copy as its origin; Buscar or Refrescar return to live data.
            _auditoriasActuales = AuditArchiveService.ToRows(copia);
            _archiveId = copia.ArchiveId;
            DgAuditorias.ItemsSource = _auditoriasActuales;
            TxtResumen.Text = $"Copia recuperada para consulta: {copia.ArchiveId:N} | {copia.Database} | {_auditoriasActuales.Count:N0} eventos. No es el historial activo.";
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("Audit archive read: {0}", ex.GetType().Name);
            if (!IsLoaded || !SessionService.IsCurrent(generation)) return;

            SelnoliaMessageBox.Show("Copia no abierta",
                "No se pudo abrir: frase incorrecta, archivo alterado, formato no valido o sesion cambiada. No se modifico la base.",
                SelnoliaMessageType.Warning, owner);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(frase.AsSpan()));
            adminConfirm.ClearPassword();
            passphraseWindow.Clear();
            _archiveBusy = false;
            IsEnabled = true;
        }
    }

    private void ExportarAuditoria()
    {
        // An empty grid yields a warning instead of an empty workbook.
        if (_auditoriasActuales.Count == 0)
        {
            SelnoliaMessageBox.Show("Sin datos", "No hay eventos de auditoría para exportar.",
                SelnoliaMessageType.Warning, Window.GetWindow(this));
            return;
        }

        SaveFileDialog saveFileDialog = new()
        {
            Title = "Exportar auditoría",
            Filter = "Archivo Excel (*.xlsx)|*.xlsx",
            FileName = $"Auditoria_SELNOLIA_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
        };

        if (saveFileDialog.ShowDialog() != true) return;

        // Writes the rows currently in the grid, whether from the live query or from an opened
        // copy.
        _excelExportService.ExportarAuditoria(_auditoriasActuales, saveFileDialog.FileName);

        // The label is either the copy Guid or the active query, depending on what filled the
        // grid.
        string origen = _archiveId.HasValue ? "copia " + _archiveId : "consulta activa";

        AuditoriaService auditoriaService = new();
        // The export itself is recorded as an audit event, with the row count, the origin and the
        // target file path.
        auditoriaService.Registrar(
            "Auditoría",
            "Exportar Excel",
            $"Se exportaron {_auditoriasActuales.Count} evento(s) de auditoría. Origen: {origen}.",
            saveFileDialog.FileName);

        SelnoliaMessageBox.Show("Auditoría exportada", "El archivo Excel fue generado correctamente.",
            SelnoliaMessageType.Success, Window.GetWindow(this));
    }
}
