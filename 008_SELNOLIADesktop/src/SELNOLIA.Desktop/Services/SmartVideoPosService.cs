/*
 * Runs a video recording module tied to point-of-sale events. Settings are kept as JSON in the
 * config directory. FFmpeg child processes record each enabled camera into fixed-length MP4
 * segments in a per-camera folder, and expired segments are deleted by age. POS operations are
 * appended one JSON object per line to an events file, and alerts are derived from those events by
 * fixed rules. BuildIndex hashes finished segments into an index file, and RecommendVideos matches
 * an alert's time window against that index and re-verifies each hit. The reading and recording
 * methods reload settings from disk on every call, and the running recorders are held in a static
 * map shared by all instances.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

public sealed class SmartVideoPosService
{
    /// <summary>
    /// Shared serializer options: indented output for the settings and index files, and
    /// case-insensitive property matching on read so hand-edited JSON still binds.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Static, so every instance of the service sees the same running FFmpeg processes. It is keyed
    /// by camera id, case-insensitively like the duplicate check in ValidateSettings, so "Caja1"
    /// and "caja1" map to one recorder.
    /// </summary>
    private static readonly Dictionary<string, Process> RecorderProcesses = new(StringComparer.OrdinalIgnoreCase);

    public string SettingsPath => Path.Combine(RuntimePathService.ConfigDirectory, "smart_video_pos.json");

    /// <summary>
    /// When no settings file exists, this returns defaults with a single enabled camera "caja1" and
    /// writes nothing to disk. A saved file is deserialized, a null result becomes a fresh model,
    /// and a missing camera list becomes empty, so callers can enumerate Cameras without null
    /// checks.
    /// </summary>
    public SmartVideoSettingsModel LoadSettings()
    {
        if (!File.Exists(SettingsPath))
        {
            return new SmartVideoSettingsModel
            {
                Cameras =
                [
                    new SmartVideoCameraModel { Id = "caja1", Name = "Camara caja principal", Enabled = true }
                ]
            };
        }

        var settings = JsonSerializer.Deserialize<SmartVideoSettingsModel>(File.ReadAllText(SettingsPath), JsonOptions)
            ?? new SmartVideoSettingsModel();
        settings.Cameras ??= [];
        return settings;
    }

    /// <summary>
    /// Validation runs first, so invalid settings throw ArgumentException before anything is
    /// written. Recording inputs (the FFmpeg path and camera URLs) are not required here, so a
    /// partly configured setup can still be saved. The storage folder is created at save time.
    /// </summary>
    public void SaveSettings(SmartVideoSettingsModel settings)
    {
        ValidateSettings(settings);
        Directory.CreateDirectory(RuntimePathService.ConfigDirectory);
        Directory.CreateDirectory(settings.StoragePath);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOptions), Encoding.UTF8);
    }

    /// <summary>
    /// Collects every problem into one list and throws a single ArgumentException whose message
    /// joins them with line breaks, so the returned list is always empty when the method returns
    /// normally. With requireRecordingInputs set, it also demands at least one enabled camera and
    /// an FFmpeg path. Each enabled camera then needs either "local:" followed by a device name or
    /// an absolute rtsp URL.
    /// </summary>
    public List<string> ValidateSettings(SmartVideoSettingsModel settings, bool requireRecordingInputs = false)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(settings.StoragePath))
        {
            errors.Add("Debe indicar una carpeta para guardar los videos.");
        }
        if (settings.RetentionDays is < 1 or > 3650)
        {
            errors.Add("La retencion debe estar entre 1 y 3650 dias.");
        }
        if (settings.SegmentSeconds is < 10 or > 3600)
        {
            errors.Add("Cada segmento debe estar entre 10 y 3600 segundos.");
        }
        if (settings.PreEventSeconds is < 0 or > 3600 || settings.PostEventSeconds is < 0 or > 3600)
        {
            errors.Add("La ventana antes/despues debe estar entre 0 y 3600 segundos.");
        }
        if (settings.Cameras.Count is < 1 or > 2)
        {
            errors.Add("Configure una o dos camaras como maximo.");
        }
        if (requireRecordingInputs)
        {
            if (settings.Cameras.All(x => !x.Enabled)) errors.Add("Debe habilitar al menos una camara para iniciar la grabacion.");
        }

        if (requireRecordingInputs && string.IsNullOrWhiteSpace(settings.FfmpegPath))
        {
            errors.Add("Debe indicar la ruta de FFmpeg para iniciar la grabacion.");
        }

        // The id message is added once per offending camera. Ids are compared case-insensitively,
        // so "caja1" and "CAJA1" count as duplicates.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var camera in settings.Cameras)
        {
            if (!IsSafeId(camera.Id) || !ids.Add(camera.Id))
            {
                errors.Add("Los IDs de camara deben ser unicos y solo usar letras, numeros, guion o guion bajo.");
            }
            if (camera.Enabled && string.IsNullOrWhiteSpace(camera.Name))
            {
                errors.Add($"La camara {camera.Id} necesita nombre.");
            }
            if (requireRecordingInputs && camera.Enabled)
            {
                if (IsLocalCameraInput(camera.RtspUrl))
                {
                    if (string.IsNullOrWhiteSpace(GetLocalCameraDeviceName(camera.RtspUrl)))
                    {
                        errors.Add($"La camara {camera.Name} necesita el formato local:Nombre de la camara.");
                    }
                }
                else if (!Uri.TryCreate(camera.RtspUrl, UriKind.Absolute, out var uri) || uri.Scheme != "rtsp")
                {
                    errors.Add($"La camara {camera.Name} necesita una URL RTSP valida o local:Integrated Camera antes de iniciar la grabacion.");
                }
            }
        }

        if (errors.Count > 0)
        {
            throw new ArgumentException(string.Join(Environment.NewLine, errors));
        }
        return errors;
    }

    /// <summary>
    /// Runs retention cleanup before scanning, so listing also deletes expired segments. Only
    /// top-level .mp4 files in the folders of configured cameras with valid ids are listed, newest
    /// first.
    /// </summary>
    public List<SmartVideoRecordingModel> ListRecordings()
    {
        var settings = LoadSettings();
        CleanupExpiredRecordings(settings);
        var root = Path.GetFullPath(settings.StoragePath);
        if (!Directory.Exists(root)) return [];

        var results = new List<SmartVideoRecordingModel>();
        foreach (var camera in settings.Cameras.Where(x => IsSafeId(x.Id)))
        {
            var dir = Path.Combine(root, camera.Id);
            if (!Directory.Exists(dir)) continue;
            foreach (var file in Directory.EnumerateFiles(dir, "*.mp4", SearchOption.TopDirectoryOnly))
            {
                var info = new FileInfo(file);
                // The start time is parsed from the file name FFmpeg writes. If the name doesn't
                // parse, it is estimated as last write minus one segment length: a last write at
                // 10:05:00 with SegmentSeconds 300 gives a start of 10:00:00 and an end of
                // 10:05:00. The end is always start plus SegmentSeconds, not the real duration.
                var started = TryReadStartUtc(info.Name, out var utc)
                    ? utc
                    : info.LastWriteTimeUtc.AddSeconds(-settings.SegmentSeconds);
                results.Add(new SmartVideoRecordingModel
                {
                    CameraId = camera.Id,
                    CameraName = camera.Name,
                    FileName = info.Name,
                    FullPath = info.FullName,
                    StartedUtc = started,
                    StartedLocal = started.ToLocalTime(),
                    EndedUtc = started.AddSeconds(settings.SegmentSeconds),
                    Bytes = info.Length
                });
            }
        }

        return results.OrderByDescending(x => x.StartedUtc).ToList();
    }

    /// <summary>
    /// Rebuilds the whole index on each call and overwrites verified-index.json, so entries for
    /// deleted segments disappear. Empty files are skipped.
    /// </summary>
    public List<SmartVideoIndexedSegmentModel> BuildIndex()
    {
        var settings = LoadSettings();
        var indexed = new List<SmartVideoIndexedSegmentModel>();
        foreach (var recording in ListRecordings().Where(x => x.Bytes > 0))
        {
            if (File.GetLastWriteTimeUtc(recording.FullPath) > DateTime.UtcNow.AddMinutes(-1)) continue; // segmento aun en uso
            using var stream = new FileStream(recording.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The hash covers the full file content and is stored as uppercase hex.
            var hash = Convert.ToHexString(SHA256.HashData(stream));
            indexed.Add(new SmartVideoIndexedSegmentModel
            {
                CameraId = recording.CameraId,
                CameraName = recording.CameraName,
                FileName = recording.FileName,
                StartedUtc = recording.StartedUtc,
                EndedUtc = recording.EndedUtc,
                Bytes = recording.Bytes,
                Sha256 = hash,
                IndexedUtc = DateTime.UtcNow
            });
        }

        var indexPath = IndexPath(settings);
        Directory.CreateDirectory(Path.GetDirectoryName(indexPath)!);
        File.WriteAllText(indexPath, JsonSerializer.Serialize(indexed, JsonOptions), Encoding.UTF8);
        return indexed;
    }

    public List<SmartVideoIndexedSegmentModel> ReadIndex()
    {
        var path = IndexPath(LoadSettings());
        if (!File.Exists(path)) return [];
        return JsonSerializer.Deserialize<List<SmartVideoIndexedSegmentModel>>(File.ReadAllText(path), JsonOptions) ?? [];
    }

    /// <summary>
    /// Returns false rather than throwing in three cases: the camera id is not a valid folder name,
    /// the file name carries any directory part, or the file is missing. The length comparison
    /// short-circuits, so the file is hashed only when its size matches. The hash comparison
    /// ignores case.
    /// </summary>
    public bool VerifySegment(SmartVideoIndexedSegmentModel segment)
    {
        var settings = LoadSettings();
        if (!IsSafeId(segment.CameraId) || Path.GetFileName(segment.FileName) != segment.FileName) return false;
        var path = Path.Combine(Path.GetFullPath(settings.StoragePath), segment.CameraId, segment.FileName);
        if (!File.Exists(path)) return false;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return stream.Length == segment.Bytes
            && string.Equals(Convert.ToHexString(SHA256.HashData(stream)), segment.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Does nothing when the module is disabled, and catches and logs every failure, so a POS
    /// operation never fails because of video logging. EventId combines the operation type, a UTC
    /// timestamp to the millisecond and a GUID, so events in the same millisecond stay distinct.
    /// </summary>
    public void RegisterPosEvent(string operationType, string reference, decimal amount, string notes = "", long? cajaId = null)
    {
        try
        {
            var settings = LoadSettings();
            if (!settings.Enabled) return;
            Directory.CreateDirectory(MetadataDirectory(settings));
            var evt = new SmartVideoPosEventModel
            {
                EventId = $"{operationType}-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}",
                OperationType = operationType,
                Reference = reference,
                Amount = amount,
                Notes = notes,
                Cashier = string.IsNullOrWhiteSpace(SessionService.NombreCompleto) ? SessionService.Usuario : SessionService.NombreCompleto,
                Register = cajaId.HasValue ? $"Caja #{cajaId.Value}" : "Caja",
                OccurredUtc = DateTime.UtcNow
            };
            // Line breaks are removed from the indented output so each event takes exactly one
            // line of the JSONL file, which ReadEvents reads line by line.
            File.AppendAllText(EventsPath(settings), JsonSerializer.Serialize(evt, JsonOptions).Replace(Environment.NewLine, "") + Environment.NewLine, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            new SystemLogService().Error("Smart Video POS", "No fue posible registrar el evento de video.", ex);
        }
    }

    /// <summary>
    /// Blank lines are skipped and null results dropped. Events come back newest first.
    /// </summary>
    public List<SmartVideoPosEventModel> ReadEvents()
    {
        var path = EventsPath(LoadSettings());
        if (!File.Exists(path)) return [];
        var events = new List<SmartVideoPosEventModel>();
        foreach (var line in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var item = JsonSerializer.Deserialize<SmartVideoPosEventModel>(line, JsonOptions);
            if (item != null) events.Add(item);
        }

        return events.OrderByDescending(x => x.OccurredUtc).ToList();
    }

    /// <summary>
    /// Rules use substring matching on the trimmed, upper-cased operation type, and they are not
    /// exclusive, so one event can raise several alerts. For example, "ANULACION_VENTA" with amount
    /// 600 matches ANULACION (600 ≥ 100) and VENTA (600 ≥ 500), yielding ANULACION_ALTA and
    /// VENTA_ALTA. The register-closing rule ignores the amount and looks only for "Diferencia:" in
    /// the notes.
    /// </summary>
    public List<SmartVideoAlertModel> BuildAlerts()
    {
        var events = ReadEvents();
        var alerts = new List<SmartVideoAlertModel>();
        foreach (var evt in events)
        {
            var operation = evt.OperationType.Trim().ToUpperInvariant();
            if (operation.Contains("DEVOLUCION") || operation.Contains("REFUND"))
            {
                if (evt.Amount >= 100) alerts.Add(CreateAlert(evt, "Alta", "DEVOLUCION_ALTA", "Devolucion de importe elevado; revisar autorizacion y video."));
            }
            if (operation.Contains("ANULACION") || operation.Contains("VOID"))
            {
                if (evt.Amount >= 100) alerts.Add(CreateAlert(evt, "Alta", "ANULACION_ALTA", "Anulacion de importe elevado; revisar autorizacion y video."));
            }
            if (operation.Contains("CIERRE_CAJA") && evt.Notes.Contains("Diferencia:", StringComparison.OrdinalIgnoreCase))
            {
                alerts.Add(CreateAlert(evt, "Media", "CIERRE_DIFERENCIA", "Cierre de caja con posible diferencia; revisar arqueo y video."));
            }
            if (operation.Contains("VENTA") && evt.Amount >= 500)
            {
                alerts.Add(CreateAlert(evt, "Media", "VENTA_ALTA", "Venta de importe alto; disponible para auditoria visual si el administrador lo requiere."));
            }
        }

        // Ties on time are broken by rule code, which gives a fixed order for alerts from the same
        // event.
        return alerts.OrderByDescending(x => x.OccurredUtc).ThenBy(x => x.RuleCode).ToList();
    }

    /// <summary>
    /// Uses only indexed segments, so segments that BuildIndex has not yet indexed never appear. A
    /// segment is kept when it overlaps the window at all. With PreEventSeconds 60,
    /// PostEventSeconds 120 and an alert at 10:00:00, the window is 09:59:00 to 10:02:00, and a
    /// segment from 09:55:00 to 10:00:00 is included.
    /// </summary>
    public List<SmartVideoRecommendationModel> RecommendVideos(SmartVideoAlertModel alert)
    {
        var settings = LoadSettings();
        var start = alert.OccurredUtc.AddSeconds(-settings.PreEventSeconds);
        var end = alert.OccurredUtc.AddSeconds(settings.PostEventSeconds);
        var index = ReadIndex();
        var results = new List<SmartVideoRecommendationModel>();
        foreach (var segment in index)
        {
            if (segment.StartedUtc > end || segment.EndedUtc < start) continue;
            var path = Path.Combine(settings.StoragePath, segment.CameraId, segment.FileName);
            // Each hit goes through VerifySegment, which reloads settings and re-hashes the file,
            // so the cost grows with the number and size of matching segments.
            results.Add(new SmartVideoRecommendationModel
            {
                AlertId = alert.AlertId,
                CameraId = segment.CameraId,
                CameraName = segment.CameraName,
                FileName = segment.FileName,
                FullPath = path,
                WindowStartUtc = start,
                WindowEndUtc = end,
                Reason = alert.Explanation,
                Status = VerifySegment(segment) ? "Verificado" : "No verificado"
            });
        }

        return results.OrderBy(x => x.CameraId).ThenBy(x => x.WindowStartUtc).ToList();
    }

    /// <summary>
    /// Validation with recording inputs runs before the Enabled check, so configuration errors are
    /// reported even when the module is off. A camera whose recorder is still alive is skipped, so
    /// a second call does not start duplicate FFmpeg processes; a recorder that has exited is
    /// replaced.
    /// </summary>
    public void StartRecording()
    {
        var settings = LoadSettings();
        ValidateSettings(settings, requireRecordingInputs: true);
        CleanupExpiredRecordings(settings);
        if (!settings.Enabled)
        {
            throw new InvalidOperationException("Active el modulo antes de iniciar la grabacion.");
        }

        foreach (var camera in settings.Cameras.Where(x => x.Enabled))
        {
            if (RecorderProcesses.TryGetValue(camera.Id, out var running) && !running.HasExited) continue;
            var folder = Path.Combine(settings.StoragePath, camera.Id);
            Directory.CreateDirectory(folder);
            // Standard input is redirected so StopRecording can send FFmpeg its quit command.
            // Arguments go through ArgumentList, so device names and URLs containing spaces need
            // no manual quoting.
            var startInfo = new ProcessStartInfo
            {
                FileName = settings.FfmpegPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            foreach (var argument in BuildRecorderArguments(camera, settings, folder)) startInfo.ArgumentList.Add(argument);
            // If Process.Start fails for one camera, the processes already started for earlier
            // cameras stay registered and keep running.
            var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException($"No fue posible iniciar FFmpeg para {camera.Name}.");
            RecorderProcesses[camera.Id] = process;
        }
    }

    /// <summary>
    /// Sends "q" on standard input so FFmpeg can finish writing the current segment, then waits up
    /// to five seconds. The whole process tree is killed only if it is still running after that.
    /// Errors are swallowed per process so one failure does not stop the others, and the map is
    /// cleared afterwards whatever the outcome.
    /// </summary>
    public void StopRecording()
    {
        foreach (var process in RecorderProcesses.Values.ToList())
        {
            try
            {
                if (process.HasExited) continue;
                try
                {
                    process.StandardInput.WriteLine("q");
                    if (process.WaitForExit(5000)) continue;
                }
                catch
                {
                }

                if (!process.HasExited) process.Kill(entireProcessTree: true);
            }
            catch
            {
            }
        }
        RecorderProcesses.Clear();
    }

    /// <summary>
    /// Querying HasExited can throw for a process object in a bad state; that case counts as not
    /// recording.
    /// </summary>
    public bool IsRecording() => RecorderProcesses.Values.Any(x =>
    {
        try { return !x.HasExited; }
        catch { return false; }
    });

    /// <summary>
    /// Deletes a segment when its last write time is more than RetentionDays in the past; with
    /// RetentionDays 30, any .mp4 not written in the last 30 days is removed. Only top-level files
    /// in the folders of configured cameras with valid ids are touched, so the _metadata folder and
    /// other files are left alone.
    /// </summary>
    private static void CleanupExpiredRecordings(SmartVideoSettingsModel settings)
    {
        if (settings.RetentionDays <= 0 || string.IsNullOrWhiteSpace(settings.StoragePath)) return;
        var root = Path.GetFullPath(settings.StoragePath);
        if (!Directory.Exists(root)) return;

        var cutoff = DateTime.UtcNow.AddDays(-settings.RetentionDays);
        foreach (var camera in settings.Cameras.Where(x => IsSafeId(x.Id)))
        {
            var folder = Path.Combine(root, camera.Id);
            if (!Directory.Exists(folder)) continue;
            foreach (var file in Directory.EnumerateFiles(folder, "*.mp4", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    var info = new FileInfo(file);
                    if (info.LastWriteTimeUtc < cutoff) info.Delete();
                }
                catch
                {
                    // El segmento puede estar siendo cerrado por FFmpeg; se intenta de nuevo en la siguiente limpieza.
                }
            }
        }
    }

    /// <summary>
    /// Both variants record video only and cut the output into SegmentSeconds-long files, named by
    /// strftime after their start time in the format TryReadStartUtc parses. Local input captures a
    /// DirectShow device and re-encodes with libx264 at yuv420p. RTSP input pulls the stream over
    /// TCP and copies its first video stream without re-encoding.
    /// </summary>
    private static string[] BuildRecorderArguments(SmartVideoCameraModel camera, SmartVideoSettingsModel settings, string folder)
    {
        var pattern = Path.Combine(folder, "%Y%m%dT%H%M%S.mp4");
        if (IsLocalCameraInput(camera.RtspUrl))
        {
            var cameraName = GetLocalCameraDeviceName(camera.RtspUrl);
            return
            [
                "-hide_banner", "-loglevel", "error",
                "-f", "dshow",
                "-rtbufsize", "128M",
                "-i", $"video={cameraName}",
                "-an",
                "-c:v", "libx264",
                "-preset", "veryfast",
                "-pix_fmt", "yuv420p",
                "-f", "segment",
                "-segment_time", settings.SegmentSeconds.ToString(),
                "-reset_timestamps", "1",
                "-strftime", "1",
                pattern
            ];
        }
        return
        [
            "-hide_banner", "-loglevel", "error",
            "-rtsp_transport", "tcp",
            "-i", camera.RtspUrl,
            "-map", "0:v:0",
            "-an",
            "-c:v", "copy",
            "-f", "segment",
            "-segment_time", settings.SegmentSeconds.ToString(),
            "-reset_timestamps", "1",
            "-strftime", "1",
            pattern
        ];
    }

    /// <summary>
    /// Leading whitespace is ignored and the prefix is matched case-insensitively, so " LOCAL:Cam"
    /// counts as local input.
    /// </summary>
    private static bool IsLocalCameraInput(string value)
        => value.Trim().StartsWith("local:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Strips the six-character "local:" prefix and trims the rest: "local: Integrated Camera"
    /// gives "Integrated Camera". Returns empty for non-local input.
    /// </summary>
    private static string GetLocalCameraDeviceName(string value)
    {
        if (!IsLocalCameraInput(value)) return "";
        var selection = value.Trim();
        return selection[6..].Trim();
    }

    /// <summary>
    /// AlertId joins the event id and the rule code, so each alert is unique per event and rule.
    /// </summary>
    private static SmartVideoAlertModel CreateAlert(SmartVideoPosEventModel evt, string severity, string rule, string explanation)
        => new()
        {
            AlertId = evt.EventId + ":" + rule,
            EventId = evt.EventId,
            Severity = severity,
            RuleCode = rule,
            Explanation = explanation,
            OccurredUtc = evt.OccurredUtc,
            Cashier = evt.Cashier,
            Register = evt.Register
        };

    /// <summary>
    /// The file name stem must be exactly eight date digits, a literal T and six time digits. The
    /// stem is read as local wall-clock time, which is what FFmpeg's strftime names use, and is
    /// converted to UTC with the machine's current time zone.
    /// </summary>
    private static bool TryReadStartUtc(string fileName, out DateTime utc)
    {
        utc = default;
        if (!DateTime.TryParseExact(Path.GetFileNameWithoutExtension(fileName), "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
        {
            return false;
        }
        utc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), TimeZoneInfo.Local);
        return true;
    }

    /// <summary>
    /// Allows only ASCII letters, digits, hyphen and underscore, and rejects empty ids. An id
    /// therefore never contains separators or dots and always names a single folder under the
    /// storage root.
    /// </summary>
    private static bool IsSafeId(string id)
        => !string.IsNullOrWhiteSpace(id) && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// The events file and the index both live in this folder under the storage root, beside the
    /// camera folders.
    /// </summary>
    private static string MetadataDirectory(SmartVideoSettingsModel settings)
        => Path.Combine(Path.GetFullPath(settings.StoragePath), "_metadata");

    private static string EventsPath(SmartVideoSettingsModel settings)
        => Path.Combine(MetadataDirectory(settings), "pos-events.jsonl");

    private static string IndexPath(SmartVideoSettingsModel settings)
        => Path.Combine(MetadataDirectory(settings), "verified-index.json");
}
