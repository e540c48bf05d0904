/*
 * Keeps one small JSON descriptor per server id under the user's local application data folder,
 * and uses it to open or create that station's private identity. Open reads the file under strict
 * limits: size, depth, exactly three known fields, schema 1 and a matching server id. Create
 * writes a new random station id only when no file exists yet. Before any file access, every
 * folder on the path is checked for reparse points.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;

namespace SELNOLIA.LocalClient;

[SupportedOSPlatform("windows")]
public static class StationEnrollmentProfile
{
    public static StationPrivateIdentity Open(Guid serverId)
    {
        var path = PathFor(serverId);
        RequireNativePath(path);
        using var input = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Files of 0 bytes or more than 1024 bytes are rejected before parsing.
        if (input.Length is < 1 or > 1024)
        {
            throw new InvalidDataException("Invalid station profile size.");
        }
        using var document = JsonDocument.Parse(input, new JsonDocumentOptions { MaxDepth = 2 });
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Invalid station profile.");
        }
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            // Field names are compared by ordinal, and each may appear only once; the count check
            // after deserializing then requires all three to be present.
            if (property.Name is not (nameof(Descriptor.Schema)
                or nameof(Descriptor.ServerId)
                or nameof(Descriptor.StationId)) || !names.Add(property.Name))
            {
                throw new InvalidDataException("Unknown or duplicate station profile field.");
            }
        }
        var descriptor = JsonSerializer.Deserialize<Descriptor>(document.RootElement);
        if (names.Count != 3 || descriptor is null || descriptor.Schema != 1 ||
            descriptor.ServerId != serverId || descriptor.StationId == Guid.Empty)
        {
            throw new InvalidDataException("Station profile identity mismatch.");
        }
        return StationPrivateIdentity.Open(serverId, descriptor.StationId);
    }

    public static StationPrivateIdentity Create(Guid serverId)
    {
        var path = PathFor(serverId);
        RequireNativePath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Checked again because CreateDirectory may have just created folders along the path.
        RequireNativePath(path);
        var descriptor = new Descriptor(
            1, serverId, Guid.NewGuid());
        // CreateNew throws if the file already exists, so an existing station id is never
        // overwritten. WriteThrough and Flush(true) push the bytes to disk before the identity is
        // created.
        using (var output = new FileStream(
            path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            4096, FileOptions.WriteThrough))
        {
            JsonSerializer.Serialize(output, descriptor);
            output.Flush(true);
        }
        return StationPrivateIdentity.Create(serverId, descriptor.StationId);
    }

    public static bool Exists(Guid serverId)
    {
        var path = PathFor(serverId);
        RequireNativePath(path);
        return File.Exists(path);
    }
    private static string PathFor(Guid serverId)
    {
        if (serverId == Guid.Empty)
        {
            throw new ArgumentException("Server identity required.");
        }
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WELNETIX BIOS", "SELNOLIA Station", serverId.ToString("N"), "station.json");
    }

    private static void RequireNativePath(string path)
    {
        // Walks from the full path up to the root; parts that do not exist yet are skipped by the
        // empty catch blocks.
        for (var current = Path.GetFullPath(path); current is not null;
            current = Path.GetDirectoryName(current))
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new UnauthorizedAccessException(
                        "Station profile paths cannot contain links.");
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
        }
    }

    /// <summary>
    /// The property names double as the JSON field names allowed by Open.
    /// </summary>
    private sealed record Descriptor(int Schema, Guid ServerId, Guid StationId);
}
