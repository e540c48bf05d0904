/*
 * Reads and writes the station's saved connection settings as a small JSON file in the local
 * application data folder. ReadInstalled parses strictly, then validates the values and checks
 * that the retained enrollment profile for that server has the same station id and can open its
 * installed certificate against the installed trusted authority. SaveApproved builds settings from
 * an enrolled identity, checks them the same way, and writes them through a temporary file while
 * holding an exclusive lock file. A missing file or folder reads as null.
 */
using System.Globalization;
using System.IO;
using System.Runtime.Versioning;
using System.Text.Json;

namespace SELNOLIA.LocalClient;

[SupportedOSPlatform("windows")]
public sealed record StationConnectionSettings(int Schema, Guid ServerId,
    Guid StationId, string StationName, string EnrollmentEndpoint)
{
    public static StationConnectionSettings? ReadInstalled()
    {
        var path = SettingsPath(); RequireNativePath(path);
        FileStream stream;
        try {
            stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        } catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        using (stream) {
            // Files outside 1 to 4096 bytes are rejected before parsing.
            if (stream.Length is < 1 or > 4096)
                throw new InvalidDataException("Invalid station connection settings size.");
            // A depth of 2 is enough for one flat object of scalar values.
            using var document = JsonDocument.Parse(stream, new() { MaxDepth = 2 });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("Invalid station connection settings.");
            // The ordinal set rejects unknown names and any property that appears twice in the
            // document.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in document.RootElement.EnumerateObject())
                if (property.Name is not ("Schema" or "ServerId" or "StationId"
                    or "StationName" or "EnrollmentEndpoint") || !names.Add(property.Name))
                    throw new InvalidDataException(
                        "Unknown or duplicate station connection field.");
            var settings = JsonSerializer.Deserialize<StationConnectionSettings>(
                document.RootElement) ?? throw new InvalidDataException(
                    "Missing station connection settings.");
            // Exactly five distinct names means every field was present, because Deserialize alone
            // would leave a missing field at its default.
            if (names.Count != 5)
                throw new InvalidDataException("Incomplete station connection settings.");
            settings.Validate();
            // The profile and certificate are opened only to prove that they load and match, and
            // both are disposed before returning.
            using var identity = StationEnrollmentProfile.Open(settings.ServerId);
            if (identity.StationId != settings.StationId)
                throw new UnauthorizedAccessException(
                    "Saved station identity does not match the retained profile.");
            using var certificate = identity.OpenInstalledCertificate(
                TrustedServerAuthority.LoadInstalled(settings.ServerId));
            return settings;
        }
    }

    public static void SaveApproved(ServerEndpoint enrollmentEndpoint, string stationName,
        TrustedServerAuthority trusted, StationPrivateIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(trusted); ArgumentNullException.ThrowIfNull(identity);
        var settings = new StationConnectionSettings(1, identity.ServerId, identity.StationId,
            stationName, enrollmentEndpoint.ToString());
        settings.Validate();
        // The certificate must open against the trusted authority before anything is written.
        using var _ = identity.OpenInstalledCertificate(trusted);
        var path = SettingsPath(); RequireNativePath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!); RequireNativePath(path);
        var lockPath = path + ".lock"; RequireNativePath(lockPath);
        // The guard is held until the method returns; another holder of the lock file causes an
        // IOException.
        using var guard = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
            FileShare.None);
        var pending = path + "." + Guid.NewGuid().ToString("N") + ".pending";
        try {
            using (var file = new FileStream(pending, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 4096, FileOptions.WriteThrough)) {
                JsonSerializer.Serialize(file, settings);
                file.Flush(flushToDisk: true);
            }
            RequireNativePath(path);
            // An existing file is swapped out with File.Replace; otherwise the temporary file is
            // moved into place without overwriting.
            if (File.Exists(path)) File.Replace(pending, path, null);
            else File.Move(pending, path, false);
        } finally { if (File.Exists(pending)) File.Delete(pending); }
    }

    private void Validate()
    {
        // The station name must be 1 to 80 characters, with no leading or trailing whitespace and
        // no control or format characters.
        if (Schema != 1 || ServerId == Guid.Empty || StationId == Guid.Empty ||
            string.IsNullOrWhiteSpace(StationName) || StationName.Length > 80 ||
            StationName != StationName.Trim() || StationName.Any(static c =>
                char.IsControl(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format))
            throw new InvalidDataException("Invalid station connection identity.");
        var endpoint = ServerEndpoint.Parse(EnrollmentEndpoint);
        // The endpoint must use port 41730 and must round-trip: text that ServerEndpoint would
        // format differently is rejected.
        if (endpoint.Port != 41730 || endpoint.ToString() != EnrollmentEndpoint)
            throw new InvalidDataException("Invalid station enrollment endpoint.");
    }

    /// <summary>
    /// One settings file is shared for every server, unlike the cash journal's per-server folders.
    /// </summary>
    private static string SettingsPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RENTATRO", "SELNOLIA Station", "connection.json");

    /// <summary>
    /// Same component walk as the journal: any existing reparse point on the path throws, and
    /// missing components are skipped.
    /// </summary>
    private static void RequireNativePath(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null;
            current = Path.GetDirectoryName(current))
            try {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new UnauthorizedAccessException("Station settings paths cannot contain links.");
            } catch (FileNotFoundException) {} catch (DirectoryNotFoundException) {}
    }
}
