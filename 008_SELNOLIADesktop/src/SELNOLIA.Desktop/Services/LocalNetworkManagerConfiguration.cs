using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selnolia.AutoNet.Client;
using SELNOLIA.Data.Networking;

namespace SELNOLIA.Desktop.Services;

/// <summary>Administracion local del gestor de red preparado en este Servidor.</summary>
internal sealed record LocalNetworkAdministration(string ServerId, string Origin, string ApiKey);

/// <summary>
/// Lee y actualiza la configuracion preparada por <see cref="ServerDeploymentConfiguration"/>:
/// server-settings.json y los secretos DPAPI del equipo que el servidor carga al iniciar.
/// </summary>
internal static class LocalNetworkManagerConfiguration
{
    private static readonly byte[] SecretsEntropy = Encoding.UTF8.GetBytes("SELNOLIA.AutoNet.Server.DeploymentSecrets.v1");

    internal static JsonNode ReadSettings(string? directory)
    {
        var path = Path.Combine(Path.GetFullPath(directory ?? ServerDeploymentConfiguration.ServiceDirectory), "server-settings.json");
        var file = new FileInfo(path);
        if (!file.Exists || file.Length < 1 || file.Length > 64 * 1024 || (file.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Falta la configuracion preparada del gestor.");
        return JsonNode.Parse(File.ReadAllBytes(path)) ?? throw new InvalidDataException("Falta la configuracion del gestor.");
    }

    internal static LocalNetworkAdministration? ReadLocalAdministration()
    {
        var root = Path.GetFullPath(ServerDeploymentConfiguration.ServiceDirectory);
        if (!File.Exists(Path.Combine(root, "server-settings.json"))) return null;
        var serverId = ReadSettings(root)["AutoNet"]?["ServerId"]?.GetValue<string>()
            ?? throw new InvalidDataException("Falta la identidad del gestor.");
        var secrets = ReadSecrets(root);
        var key = secrets["AdminApiKey"]?.GetValue<string>();
        if (string.IsNullOrEmpty(key)) throw new InvalidDataException("Falta la clave administrativa del gestor.");
        return new LocalNetworkAdministration(serverId, AutoNetDiscovery.LocalOrigin, key);
    }

    internal static void RequireAdministrator(string expectedSid)
    {
        var expected = new SecurityIdentifier(expectedSid);
        using var identity = WindowsIdentity.GetCurrent();
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator) || identity.User != expected)
            throw new UnauthorizedAccessException("La configuracion del servidor requiere la autorizacion administrativa del mismo usuario.");
    }

    internal static async Task SaveAsync(string name, string secret, string expectedSid)
    {
        RequireAdministrator(expectedSid);
        name = name.Trim();
        if (name.Length is 0 or > 80 || name.Any(char.IsControl))
            throw new ArgumentException("Indique un nombre de servidor de hasta 80 caracteres.");
        var root = Path.GetFullPath(ServerDeploymentConfiguration.ServiceDirectory);
        var settings = ReadSettings(root);
        var autoNet = settings["AutoNet"] as JsonObject ?? throw new InvalidDataException("Falta la configuracion del gestor.");
        var serverId = autoNet["ServerId"]?.GetValue<string>() ?? throw new InvalidDataException("Falta la identidad del gestor.");
        autoNet["ServerName"] = name;
        if (secret.Length > 0)
        {
            var secrets = ReadSecrets(root);
            secrets["PairingPassword"] = secret;
            var plain = Encoding.UTF8.GetBytes(secrets.ToJsonString());
            try { Replace(Path.Combine(root, "server-secrets.dpapi"), ProtectedData.Protect(plain, SecretsEntropy, DataProtectionScope.LocalMachine)); }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        Replace(Path.Combine(root, "server-settings.json"),
            Encoding.UTF8.GetBytes(settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true })));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        ServerCandidate running;
        try { running = await AutoNetDiscovery.CheckLocalHealthAsync(AutoNetDiscovery.LocalOrigin, serverId, timeout.Token); }
        catch (HttpRequestException ex) { throw new InvalidOperationException("El gestor de red no respondio.", ex); }
        // El gestor lee su configuracion al iniciar: mientras responda con el nombre anterior, lo guardado no esta en uso.
        if (running.Name != name)
            throw new InvalidOperationException("El gestor de red sigue con la configuracion anterior.");
    }

    private static JsonObject ReadSecrets(string root)
    {
        var path = Path.Combine(root, "server-secrets.dpapi");
        var file = new FileInfo(path);
        if (!file.Exists || file.Length < 1 || file.Length > 64 * 1024 || (file.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Faltan los secretos protegidos del gestor.");
        var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), SecretsEntropy, DataProtectionScope.LocalMachine);
        try { return JsonNode.Parse(plain) as JsonObject ?? throw new InvalidDataException("Secretos del gestor no validos."); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    private static void Replace(string path, byte[] content)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            stream.Write(content);
            stream.Flush(true);
        }
        File.Move(temporary, path, true);
    }
}
