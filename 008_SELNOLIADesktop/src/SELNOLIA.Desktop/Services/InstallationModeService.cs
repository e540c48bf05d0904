/*
 * Reads the installation mode from an optional installation-mode.json next to the application. The
 * file is checked strictly: if it is absent the mode is Standard, and any malformed, oversized,
 * linked or unrecognized content throws InvalidDataException instead of falling back to a default.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SELNOLIA.Desktop.Services;

public static class InstallationModeService
{
    public static InstallationMode ReadInstalled() =>
        ReadFromDirectory(AppContext.BaseDirectory);

    public static InstallationMode ReadFromDirectory(string directory)
    {
        var fullDirectory = Path.GetFullPath(directory);
        var path = Path.Combine(fullDirectory, "installation-mode.json");
        FileAttributes attributes;
        try
        {
            attributes = File.GetAttributes(path);
        }
        catch (FileNotFoundException)
        {
            // Only FileNotFoundException means "no profile". Other errors, including a missing
            // directory, propagate to the caller.
            return InstallationMode.Standard;
        }
        // A reparse point, such as a symbolic link or junction, is rejected before the file is
        // opened.
        if ((attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("El perfil de instalacion no puede ser un enlace.");
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The file must be between 1 and 1024 bytes, so the checked cast to int cannot overflow.
        // Parse repeats this check for callers that pass bytes directly.
        if (stream.Length <= 0 || stream.Length > 1024)
            throw new InvalidDataException("El perfil de instalacion no es valido.");
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        return Parse(bytes);
    }

    public static InstallationMode Parse(byte[] data)
    {
        if (data.Length <= 0 || data.Length > 1024)
            throw new InvalidDataException("El perfil de instalacion no es valido.");
        using var document = JsonDocument.Parse(
            data, new JsonDocumentOptions { MaxDepth = 4 });
        var root = document.RootElement;
        // The root must be an object with exactly two properties whose names differ even ignoring
        // case. This rejects duplicate keys like "mode" twice or "mode" and "Mode", which the
        // deserializer could resolve silently.
        if (root.ValueKind != JsonValueKind.Object ||
            root.EnumerateObject().Count() != 2 ||
            root.EnumerateObject().Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 2)
        {
            throw new InvalidDataException("El perfil de instalacion contiene datos ambiguos.");
        }
        // Unmapped members are disallowed and property matching is case-sensitive, so the two
        // names must be exactly schema and mode. For example, {"schema":1,"mode":"Server"} gives
        // Server.
        var profile = JsonSerializer.Deserialize<Profile>(
            data, new JsonSerializerOptions
            {
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
            }) ?? throw new InvalidDataException("Falta el perfil de instalacion.");
        if (profile.schema != 1) throw new InvalidDataException("Version de perfil no compatible.");
        // Mode names match case-sensitively. A null or unknown mode throws instead of returning
        // Standard.
        return profile.mode switch
        {
            "Standard" => InstallationMode.Standard,
            "Server" => InstallationMode.Server,
            "Client" => InstallationMode.Client,
            _ => throw new InvalidDataException("Modalidad de instalacion no reconocida. No se cambiara a Estandar automaticamente.")
        };
    }

    private sealed record Profile(int schema, string mode);
}
