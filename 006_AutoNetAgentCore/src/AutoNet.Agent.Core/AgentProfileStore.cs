using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Selnolia.AutoNet.Agent;

public sealed record AgentProfile(int SchemaVersion, string ServerId, string ServerOrigin, string DeviceId, string DeviceName, string ClaimSecret, string? DeviceToken, string? RecoverySecret = null)
{
    public override string ToString() => "Protected terminal profile [redacted]";
}

public static class AgentProfileStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SELNOLIA.AutoNet.Agent.v1");
    public static string Location => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENTATRO", "SELNOLIA", "AutoNet", "agent.profile.dpapi");

    public static void Save(AgentProfile profile, string? isolatedPath = null)
    {
        if (profile.SchemaVersion != 1 || !Guid.TryParse(profile.ServerId, out _) || !Guid.TryParse(profile.DeviceId, out _) || string.IsNullOrWhiteSpace(profile.DeviceName) || !AgentRuntime.ValidOrigin(profile.ServerOrigin))
            throw new InvalidDataException("Invalid agent profile");
        var plain = JsonSerializer.SerializeToUtf8Bytes(profile);
        try
        {
            var protectedBlob = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            var path = isolatedPath ?? Location;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Atomic same-directory replace: a crash cannot leave a truncated profile.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(protectedBlob);
                    stream.Flush(true);
                }
                File.Move(temporary, path, true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public static AgentProfile? Load(string? isolatedPath = null)
    {
        var path = isolatedPath ?? Location;
        if (!File.Exists(path)) return null;
        var length = new FileInfo(path).Length;
        // A current-user profile is tiny; refuse empty or oversized files and reparse points.
        if (length <= 0 || length > 65536 || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Invalid protected agent profile.");
        var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
        try
        {
            var loaded = JsonSerializer.Deserialize<AgentProfile>(plain) ?? throw new InvalidDataException("Empty agent profile");
            if (loaded.SchemaVersion != 1 || !Guid.TryParse(loaded.ServerId, out _) || !Guid.TryParse(loaded.DeviceId, out _) || !AgentRuntime.ValidOrigin(loaded.ServerOrigin)) throw new InvalidDataException("Invalid agent profile");
            return loaded;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public static void Reset() { if (File.Exists(Location)) File.Delete(Location); }
}
