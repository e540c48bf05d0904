using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Actualización publicada por RENTATRO: lee el manifiesto público, compara versiones y,
/// antes de abrir el instalador, crea un respaldo de la base de datos y verifica el SHA256 oficial.
/// Si falla el respaldo, la descarga o el SHA256, no se ejecuta ningún instalador.
/// </summary>
public sealed class SelnoliaAutoUpdateService
{
    private const string ManifestUrl = "https://rentatro.com/selnolia/updates/selnolia-update.json";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private sealed record UpdateManifest(string Version, string SetupFileName, string SetupUrl, string HashUrl,
        string? ReleaseName, string? ReleaseDate, string? MinimumSupportedVersion, bool Critical, string? Notes);

    public async Task<AutoUpdateInfoModel> BuscarActualizacionAsync()
    {
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(await Http.GetStringAsync(ManifestUrl).ConfigureAwait(false), JsonOptions)
            ?? throw new InvalidDataException("El manifiesto de actualización está vacío.");
        var setupUrl = RequerirHttps(manifest.SetupUrl);
        var hashUrl = RequerirHttps(manifest.HashUrl);
        var hash = (await Http.GetStringAsync(hashUrl).ConfigureAwait(false)).Trim().Split(' ', '\t', '\r', '\n')[0].ToUpperInvariant();
        if (hash.Length != 64 || !hash.All(Uri.IsHexDigit))
            throw new InvalidDataException("El SHA256 publicado no tiene un formato válido.");

        var local = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";
        return new AutoUpdateInfoModel
        {
            UpdateAvailable = EsMasReciente(manifest.Version, local),
            Critical = manifest.Critical || (!string.IsNullOrWhiteSpace(manifest.MinimumSupportedVersion) && EsMasReciente(manifest.MinimumSupportedVersion, local)),
            CheckedAt = DateTime.Now,
            SetupFileName = Path.GetFileName(manifest.SetupFileName),
            SetupUrl = setupUrl.ToString(),
            HashUrl = hashUrl.ToString(),
            ManifestUrl = ManifestUrl,
            ExpectedSha256 = hash,
            LocalVersion = local,
            PublishedVersion = manifest.Version,
            ReleaseName = manifest.ReleaseName ?? "",
            ReleaseDate = manifest.ReleaseDate ?? "",
            MinimumSupportedVersion = manifest.MinimumSupportedVersion ?? "",
            Notes = manifest.Notes ?? ""
        };
    }

    public async Task<AutoUpdateDownloadResultModel> DescargarVerificarYRespaldarAsync(AutoUpdateInfoModel info)
    {
        if (string.IsNullOrWhiteSpace(info.SetupFileName))
            throw new InvalidDataException("La actualización publicada no indica el instalador.");

        var backupPath = await Task.Run(() => new BackupService().CrearBackup(RuntimePathService.EnsureBackupsDirectory())).ConfigureAwait(false);
        var setupPath = Path.Combine(RuntimePathService.EnsureUpdatesDirectory(), Path.GetFileName(info.SetupFileName));
        var temporal = setupPath + ".download";

        using (var response = await Http.GetAsync(RequerirHttps(info.SetupUrl), HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            await using var origen = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            await using var destino = new FileStream(temporal, FileMode.Create, FileAccess.Write, FileShare.None);
            await origen.CopyToAsync(destino).ConfigureAwait(false);
        }

        string actual;
        await using (var stream = File.OpenRead(temporal))
            actual = Convert.ToHexString(await SHA256.HashDataAsync(stream).ConfigureAwait(false));

        if (!string.Equals(actual, info.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(temporal);
            throw new InvalidDataException($"El SHA256 del instalador descargado ({actual}) no coincide con el oficial ({info.ExpectedSha256}). Se eliminó la descarga.");
        }

        File.Move(temporal, setupPath, overwrite: true);
        return new AutoUpdateDownloadResultModel { Info = info, SetupPath = setupPath, ActualSha256 = actual, HashValid = true, BackupPath = backupPath };
    }

    public void AbrirInstalador(string setupPath)
    {
        if (!File.Exists(setupPath))
            throw new FileNotFoundException("No se encontró el instalador verificado.", setupPath);
        Process.Start(new ProcessStartInfo(setupPath) { UseShellExecute = true });
    }

    private static bool EsMasReciente(string publicada, string local)
    {
        if (!Version.TryParse(publicada, out var remota) || !Version.TryParse(local, out var instalada))
            throw new InvalidDataException($"Versión no válida: publicada '{publicada}', instalada '{local}'.");
        return remota > instalada;
    }

    private static Uri RequerirHttps(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? uri
            : throw new InvalidDataException("La actualización publicada debe descargarse por HTTPS.");
}
