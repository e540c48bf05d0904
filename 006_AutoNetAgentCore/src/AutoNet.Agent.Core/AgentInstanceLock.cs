using System.Security.Cryptography;
using System.Text;

namespace Selnolia.AutoNet.Agent;

/// <summary>Single-instance guard boundary for one Windows account and enrolled device.</summary>
public sealed class AgentInstanceLock : IDisposable
{
    private FileStream? handle;

    private AgentInstanceLock(FileStream handle) => this.handle = handle;

    public static AgentInstanceLock Acquire(string deviceId)
    {
        if (!Guid.TryParse(deviceId, out var id) || id == Guid.Empty) throw new InvalidDataException("Invalid terminal identity.");
        var owner = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.UserName + ":" + id.ToString("D"))));
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SELNOLIA", "AutoNet", "locks");
        Directory.CreateDirectory(dir);
        try
        {
            return new AgentInstanceLock(new FileStream(Path.Combine(dir, owner + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }
        catch (IOException ex)
        {
            throw new InvalidOperationException("No se pudo obtener acceso exclusivo para el agente de esta terminal.", ex);
        }
    }

    public void Dispose() => Interlocked.Exchange(ref handle, null)?.Dispose();
}
