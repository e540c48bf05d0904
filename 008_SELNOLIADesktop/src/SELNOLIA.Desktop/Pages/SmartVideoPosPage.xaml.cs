/*
 * Backs a WPF page for recording video at two cash-register cameras. It loads the stored settings
 * into the form, and it rebuilds settings from the form when saving or starting a recording. Its
 * grids are bound to lists of recordings, alerts and recommendations fetched from the service.
 * Picking a recording or a recommendation loads that file into the embedded player, and the path
 * of the last loaded file is what the full-screen window opens. Most button actions run inside
 * SafeActionService.Ejecutar, which receives the module name, an error title, a user hint and the
 * owner window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SELNOLIA.Desktop.Models;
using SELNOLIA.Desktop.Services;
using SELNOLIA.Desktop.Views;

namespace SELNOLIA.Desktop.Pages;

public partial class SmartVideoPosPage : Page
{
    /// <summary>
    /// One service instance per page handles loading, saving, recording, indexing and verification.
    /// Settings are not cached on the page, so each status update reads them back from the service.
    /// </summary>
    private readonly SmartVideoPosService _service = new();
    private List<SmartVideoRecordingModel> _recordings = new();
    private List<SmartVideoAlertModel> _alerts = new();
    private List<SmartVideoRecommendationModel> _recommendations = new();
    /// <summary>
    /// Set only by LoadVideo after the file is confirmed to exist. Stopping playback does not clear
    /// it, so the full-screen button keeps using the last loaded file.
    /// </summary>
    private string? _selectedVideoPath;

    public SmartVideoPosPage()
    {
        // Controls are only created here, so the two calls below must come after it.
        InitializeComponent();
        LoadSettingsIntoUi();
        RefreshAll();
    }

    private void LoadSettingsIntoUi()
    {
        var settings = _service.LoadSettings();
        ChkActivo.IsChecked = settings.Enabled;
        TxtStorage.Text = settings.StoragePath;
        TxtFfmpeg.Text = settings.FfmpegPath;
        TxtRetention.Text = settings.RetentionDays.ToString();
        TxtSegment.Text = settings.SegmentSeconds.ToString();
        TxtPre.Text = settings.PreEventSeconds.ToString();
        TxtPost.Text = settings.PostEventSeconds.ToString();
        // ElementAtOrDefault returns null when the stored list is shorter, so a missing camera
        // gets a default with the same fixed id that ReadSettingsFromUi writes back. Only the
        // first default sets Enabled to true; the second keeps the model's default.
        var cam1 = settings.Cameras.ElementAtOrDefault(0) ?? new SmartVideoCameraModel { Id = "caja1", Name = "Camara caja principal", Enabled = true };
        var cam2 = settings.Cameras.ElementAtOrDefault(1) ?? new SmartVideoCameraModel { Id = "caja2", Name = "Camara caja secundaria" };
        ChkCam1.IsChecked = cam1.Enabled;
        TxtCam1Name.Text = cam1.Name;
        TxtCam1Rtsp.Text = cam1.RtspUrl;
        ChkCam2.IsChecked = cam2.Enabled;
        TxtCam2Name.Text = cam2.Name;
        TxtCam2Rtsp.Text = cam2.RtspUrl;
        UpdateStatus();
    }

    /// <summary>
    /// Always produces exactly two cameras with ids caja1 and caja2, so any further cameras in the
    /// stored settings are dropped on the next save. A blank FFmpeg box becomes ffmpeg.exe, while
    /// the ffprobe path is fixed. The storage path is only trimmed, never defaulted.
    /// </summary>
    private SmartVideoSettingsModel ReadSettingsFromUi()
    {
        return new SmartVideoSettingsModel
        {
            Enabled = ChkActivo.IsChecked == true,
            StoragePath = TxtStorage.Text.Trim(),
            FfmpegPath = string.IsNullOrWhiteSpace(TxtFfmpeg.Text) ? "ffmpeg.exe" : TxtFfmpeg.Text.Trim(),
            FfprobePath = "ffprobe.exe",
            RetentionDays = ReadInt(TxtRetention.Text, 30),
            SegmentSeconds = ReadInt(TxtSegment.Text, 60),
            PreEventSeconds = ReadInt(TxtPre.Text, 30),
            PostEventSeconds = ReadInt(TxtPost.Text, 60),
            Cameras = new List<SmartVideoCameraModel>
            {
                new()
                {
                    Id = "caja1",
                    Name = string.IsNullOrWhiteSpace(TxtCam1Name.Text) ? "Camara caja principal" : TxtCam1Name.Text.Trim(),
                    RtspUrl = TxtCam1Rtsp.Text.Trim(),
                    Enabled = ChkCam1.IsChecked == true
                },
                new()
                {
                    Id = "caja2",
                    Name = string.IsNullOrWhiteSpace(TxtCam2Name.Text) ? "Camara caja secundaria" : TxtCam2Name.Text.Trim(),
                    RtspUrl = TxtCam2Rtsp.Text.Trim(),
                    Enabled = ChkCam2.IsChecked == true
                }
            }
        };
    }

    /// <summary>
    /// Non-integer text falls back to the default: a retention of "abc" or "1.5" becomes 30. No
    /// range check is made here, so "-5" is kept as -5.
    /// </summary>
    private static int ReadInt(string value, int fallback) => int.TryParse(value, out var result) ? result : fallback;

    /// <summary>
    /// Reloads recordings first, then alerts, then the status line. The recommendations grid is
    /// left as it is.
    /// </summary>
    private void RefreshAll()
    {
        RefreshRecordings();
        RefreshAlerts();
        UpdateStatus();
    }

    private void RefreshRecordings()
    {
        _recordings = _service.ListRecordings();
        DgGrabaciones.ItemsSource = _recordings;
    }

    private void RefreshAlerts()
    {
        _alerts = _service.BuildAlerts();
        DgAlertas.ItemsSource = _alerts;
    }

    /// <summary>
    /// Reads the saved settings, not the form, so unsaved edits in the boxes only show up here
    /// after a save.
    /// </summary>
    private void UpdateStatus()
    {
        var settings = _service.LoadSettings();
        var activo = _service.IsRecording() ? "grabando" : "detenido";
        var camaras = settings.Cameras.Count(x => x.Enabled);
        TxtEstado.Text = $"Estado: {activo}. Cámaras habilitadas: {camaras}. Videos: {settings.StoragePath}";
    }

    private void BtnSeleccionarCarpeta_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog
        {
            Description = "Seleccione la carpeta donde SELNOLIA guardará los videos de caja.",
            UseDescriptionForTitle = true
        };
        // Pre-fills the dialog with the current text so it opens at the folder already configured.
        if (!string.IsNullOrWhiteSpace(TxtStorage.Text))
            dialog.SelectedPath = TxtStorage.Text;
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            TxtStorage.Text = dialog.SelectedPath;
    }

    private void BtnGuardar_Click(object sender, RoutedEventArgs e)
    {
        // If SaveSettings throws, the audit entry, the success message and the refresh are
        // skipped, because the lambda stops at the exception.
        SafeActionService.Ejecutar(
            accion: () =>
            {
                _service.SaveSettings(ReadSettingsFromUi());
                new AuditoriaService().Registrar("Smart Video POS", "Guardar configuración", "Configuración de videovigilancia de caja actualizada.");
                SelnoliaMessageBox.Show("Configuración guardada", "La configuración de Smart Video POS fue guardada correctamente.", SelnoliaMessageType.Success, Window.GetWindow(this));
                RefreshAll();
            },
            modulo: "Smart Video POS",
            tituloError: "No fue posible guardar la configuración.",
            mensajeUsuario: "Revise la carpeta, las cámaras y las rutas de FFmpeg.",
            owner: Window.GetWindow(this));
    }

    private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(() => RefreshAll(), "Smart Video POS", "No fue posible refrescar el módulo.", "Verifique la carpeta de videos.", Window.GetWindow(this));
    }

    private void BtnIniciarGrabacion_Click(object sender, RoutedEventArgs e)
    {
        // The form is validated and FFmpeg is checked outside the Ejecutar wrapper, so a missing
        // camera or binary gets a specific warning instead of the generic error. Only
        // ArgumentException is caught; any other exception from ValidateSettings propagates.
        var settings = ReadSettingsFromUi();
        try
        {
            _service.ValidateSettings(settings, requireRecordingInputs: true);
        }
        catch (ArgumentException ex)
        {
            SelnoliaMessageBox.Show(
                "Falta configurar la cámara",
                ex.Message + "\n\nPara probar con la cámara de esta computadora, escriba local:Integrated Camera en el campo de la cámara principal. Para probar sin cámara, use Guardar configuración y luego genere una venta, devolución o cierre de caja.",
                SelnoliaMessageType.Warning,
                Window.GetWindow(this));
            return;
        }

        // Uses the FFmpeg path from the form, so a blank box is checked as ffmpeg.exe looked up on
        // PATH.
        if (!FfmpegDisponible(settings.FfmpegPath))
        {
            SelnoliaMessageBox.Show(
                "FFmpeg no encontrado",
                "Para grabar video real debe instalar FFmpeg o indicar la ruta completa de ffmpeg.exe.\n\nPuede seguir probando la auditoría del POS sin cámara usando Guardar configuración.",
                SelnoliaMessageType.Warning,
                Window.GetWindow(this));
            return;
        }

        SafeActionService.Ejecutar(
            accion: () =>
            {
                // Saving first means recording starts with exactly what is on screen, even if the
                // user never pressed Save.
                _service.SaveSettings(settings);
                _service.StartRecording();
                new AuditoriaService().Registrar("Smart Video POS", "Iniciar grabación", "Grabación de caja iniciada.");
                UpdateStatus();
            },
            modulo: "Smart Video POS",
            tituloError: "No fue posible iniciar la grabación.",
            mensajeUsuario: "Verifique la URL RTSP, usuario, clave y red de la cámara.",
            owner: Window.GetWindow(this));
    }

    private void BtnDetenerGrabacion_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(
            accion: () =>
            {
                // Recordings are refreshed after stopping so that the segments just written appear
                // in the grid.
                _service.StopRecording();
                new AuditoriaService().Registrar("Smart Video POS", "Detener grabación", "Grabación de caja detenida.");
                UpdateStatus();
                RefreshRecordings();
            },
            modulo: "Smart Video POS",
            tituloError: "No fue posible detener la grabación.",
            mensajeUsuario: "Revise los procesos de FFmpeg.",
            owner: Window.GetWindow(this));
    }

    private void BtnIndexar_Click(object sender, RoutedEventArgs e)
    {
        SafeActionService.Ejecutar(
            accion: () =>
            {
                // The count shown is the number of entries returned by BuildIndex.
                var index = _service.BuildIndex();
                SelnoliaMessageBox.Show("Índice generado", $"Se indexaron {index.Count:N0} segmento(s) de video con SHA-256.", SelnoliaMessageType.Success, Window.GetWindow(this));
            },
            modulo: "Smart Video POS",
            tituloError: "No fue posible indexar las grabaciones.",
            mensajeUsuario: "Verifique permisos sobre la carpeta de videos.",
            owner: Window.GetWindow(this));
    }

    private void BtnVerificar_Click(object sender, RoutedEventArgs e)
    {
        // With no recording selected the button does nothing.
        if (DgGrabaciones.SelectedItem is not SmartVideoRecordingModel selected)
            return;

        // Matches the index on camera id and file name together and takes the first hit. Two
        // cameras can therefore have files with the same name without being confused.
        var entry = _service.ReadIndex().FirstOrDefault(x => x.CameraId == selected.CameraId && x.FileName == selected.FileName);
        if (entry == null)
        {
            SelnoliaMessageBox.Show("Sin índice", "Esta grabación todavía no está indexada.", SelnoliaMessageType.Warning, Window.GetWindow(this));
            return;
        }

        // A false result covers both a hash mismatch and a file that no longer exists, and one
        // warning text is used for both.
        var valido = _service.VerifySegment(entry);
        SelnoliaMessageBox.Show(valido ? "Video verificado" : "Video no coincide",
            valido ? "El archivo coincide con su huella SHA-256." : "El archivo no coincide con la huella registrada o ya no existe.",
            valido ? SelnoliaMessageType.Success : SelnoliaMessageType.Warning,
            Window.GetWindow(this));
    }

    private void BtnAnalizar_Click(object sender, RoutedEventArgs e)
    {
        // Only rebuilds the alerts. Any recommendations already shown stay until the alert
        // selection changes.
        RefreshAlerts();
        SelnoliaMessageBox.Show("Análisis actualizado", $"SELNOLIA encontró {_alerts.Count:N0} alerta(s) sugeridas para revisión administrativa.", SelnoliaMessageType.Info, Window.GetWindow(this));
    }

    private void BtnRecomendar_Click(object sender, RoutedEventArgs e)
    {
        // Recommendations are computed only for the currently selected alert; with no selection
        // the button does nothing.
        if (DgAlertas.SelectedItem is not SmartVideoAlertModel alert)
            return;

        _recommendations = _service.RecommendVideos(alert);
        DgRecomendaciones.ItemsSource = _recommendations;
        if (_recommendations.Count == 0)
            SelnoliaMessageBox.Show("Sin video recomendado", "No hay segmento indexado y verificado para la ventana de tiempo de esta alerta.", SelnoliaMessageType.Warning, Window.GetWindow(this));
    }

    private void DgGrabaciones_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DgGrabaciones.SelectedItem is SmartVideoRecordingModel selected)
            LoadVideo(selected.FullPath);
    }

    private void DgAlertas_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Emptied on every alert change, so the recommendations grid never shows results that
        // belong to a different alert.
        DgRecomendaciones.ItemsSource = null;
        _recommendations = new();
    }

    private void DgRecomendaciones_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DgRecomendaciones.SelectedItem is SmartVideoRecommendationModel recommendation)
            LoadVideo(recommendation.FullPath);
    }

    private void LoadVideo(string path)
    {
        // A missing file is ignored silently, leaving the previous source and the stored path
        // untouched.
        if (!File.Exists(path))
            return;

        // Stops the current video before replacing the source. UriKind.Absolute makes the Uri
        // constructor throw on a relative path, so callers must pass full paths.
        VideoPlayer.Stop();
        VideoPlayer.Source = new Uri(path, UriKind.Absolute);
        _selectedVideoPath = path;
        TxtVideoPlaceholder.Visibility = Visibility.Collapsed;
    }

    private void BtnReproducir_Click(object sender, RoutedEventArgs e)
    {
        // Source stays null until LoadVideo succeeds once, so Play before any selection does
        // nothing.
        if (VideoPlayer.Source == null)
            return;
        TxtVideoPlaceholder.Visibility = Visibility.Collapsed;
        VideoPlayer.Play();
    }

    private void BtnPausar_Click(object sender, RoutedEventArgs e) => VideoPlayer.Pause();

    private void BtnDetenerVideo_Click(object sender, RoutedEventArgs e)
    {
        VideoPlayer.Stop();
        // Shows the placeholder again; Play and LoadVideo hide it.
        TxtVideoPlaceholder.Visibility = Visibility.Visible;
    }

    private void BtnPantallaGrande_Click(object sender, RoutedEventArgs e)
    {
        // The existence check is repeated because the file may have been deleted or purged since
        // it was loaded.
        if (string.IsNullOrWhiteSpace(_selectedVideoPath) || !File.Exists(_selectedVideoPath))
        {
            SelnoliaMessageBox.Show("Seleccione un video", "Seleccione una grabación o una recomendación antes de abrir la pantalla grande.", SelnoliaMessageType.Warning, Window.GetWindow(this));
            return;
        }

        // Show opens a non-modal window, so the page stays usable. Setting Owner keeps the window
        // tied to the main window.
        var window = new SmartVideoPlaybackWindow(_selectedVideoPath)
        {
            Owner = Window.GetWindow(this)
        };
        window.Show();
    }

    /// <summary>
    /// A fully qualified path is checked directly. Any other value is joined to each PATH folder in
    /// turn: with PATH "A;B" and "ffmpeg.exe", it tests A\ffmpeg.exe and then B\ffmpeg.exe. The
    /// current directory is not searched and no extension is added, so "ffmpeg" only matches a file
    /// with exactly that name.
    /// </summary>
    private static bool FfmpegDisponible(string ffmpegPath)
    {
        if (string.IsNullOrWhiteSpace(ffmpegPath))
            return false;

        if (Path.IsPathFullyQualified(ffmpegPath))
            return File.Exists(ffmpegPath);

        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // TrimEntries and RemoveEmptyEntries skip stray spaces and empty segments such as a
        // trailing separator.
        return path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(folder => File.Exists(Path.Combine(folder, ffmpegPath)));
    }
}
