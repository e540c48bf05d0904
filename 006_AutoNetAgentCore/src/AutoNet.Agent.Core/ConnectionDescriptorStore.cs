/*
 * Keeps the agent's current SQL connection descriptor as a CurrentUser DPAPI blob beside the agent
 * profile file. Save splits the data source into transport, host and instance, seals the JSON, and
 * replaces the file through a temporary file and a move. LoadAuthorized uses the file's last write
 * time as the freshness stamp: a descriptor older than two minutes, or one for a different server
 * id, reads as null. Delete removes the file if present.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Selnolia.AutoNet.Agent;

/// <summary>Non-secret SQL link metadata the running agent refreshes beside the protected profile.</summary>
public static class ConnectionDescriptorStore
{
    /// <summary>
    /// Save and LoadAuthorized use this same entropy, so data sealed by one opens only with the
    /// other.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SELNOLIA.AutoNet.Agent.Connection.v1");
    // Same window as the server's "online" state: an older link is disconnected or expired.
    private static readonly TimeSpan Validity = TimeSpan.FromMinutes(2);
    /// <summary>
    /// The descriptor lives in the same directory as AgentProfileStore.Location.
    /// </summary>
    public static string Location => Path.Combine(Path.GetDirectoryName(AgentProfileStore.Location)!, "connection.descriptor.dpapi");

    public static void Save(TerminalSqlConnection connection)
    {
        // The server hands out "tcp:host\\instance,port"; only the transport prefix and the instance are split off.
        var colon = connection.DataSource.IndexOf(':');
        // Example: "tcp:srv\SQL,1433" gives colon 3, host "srv" and instance "SQL,1433", since the
        // port stays with the instance. With no colon, IndexOf returns -1, the whole string is
        // split, and transport falls back to "tcp"; a colon at index 0 also falls back.
        var parts = connection.DataSource[(colon + 1)..].Split('\\', 2);
        var transport = colon > 0 ? connection.DataSource[..colon] : "tcp";
        var host = parts[0];
        var instance = parts.Length > 1 ? parts[1] : "";
        var plain = JsonSerializer.SerializeToUtf8Bytes(new SelnoliaSqlConnectionDescriptor(connection.ServerId.ToString("D"), host, instance, connection.Database, transport, connection.SchemaVersion));
        // CurrentUser scope means only the same Windows user can unprotect the file.
        var protectedBlob = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(Location)!);
        // A unique temporary name lets concurrent saves avoid colliding. The move with overwrite
        // replaces the old descriptor in one step, and the finally block removes the temporary
        // file only if the move did not happen.
        var temporary = Location + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(protectedBlob);
                stream.Flush(true);
            }
            File.Move(temporary, Location, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public static SelnoliaSqlConnectionDescriptor? LoadAuthorized(string serverId)
    {
        // A missing file or an unparseable serverId yields null, not an exception.
        if (!File.Exists(Location) || !Guid.TryParse(serverId, out var server)) return null;
        var file = new FileInfo(Location);
        // An empty file, a file over 64 KiB or a reparse point is rejected with an exception
        // rather than read.
        if (file.Length <= 0 || file.Length > 65536 || (file.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Invalid protected connection descriptor.");
        var age = DateTime.UtcNow - file.LastWriteTimeUtc;
        // A negative age, meaning a write time in the future, is treated like an expired one.
        if (age < TimeSpan.Zero || age > Validity) return null;
        var descriptor = JsonSerializer.Deserialize<SelnoliaSqlConnectionDescriptor>(ProtectedData.Unprotect(File.ReadAllBytes(Location), Entropy, DataProtectionScope.CurrentUser));
        // The ids are compared as Guid values, so differences in case or format between the two
        // strings do not matter.
        return descriptor is not null && Guid.TryParse(descriptor.ServerId, out var saved) && saved == server ? descriptor : null;
    }

    public static void Delete() { if (File.Exists(Location)) File.Delete(Location); }
}
