using System.Text;
using Selnolia.AutoNet.Agent;

internal class Program
{
    static async Task Main(string[] args)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("SELNOLIA AutoNet Agent requires Windows.");

        if (args.Length == 0)
        {
            Console.WriteLine("SELNOLIA AutoNet Agent\n  enroll https://SERVIDOR:48372 GUID-DEL-SERVIDOR\n  run\n  status\n  reset");
            return;
        }

        try
        {
            switch (args[0].ToLowerInvariant())
            {
            case "enroll":
                if (args.Length != 3 || !AgentRuntime.ValidOrigin(args[1]) || !Guid.TryParse(args[2], out var expectedServerId) || expectedServerId == Guid.Empty)
                    throw new ArgumentException("Use enroll https://SERVIDOR:48372 GUID-DEL-SERVIDOR (obtenido del administrador)");
                if (AgentProfileStore.Load() is not null)
                    throw new InvalidOperationException("This Windows user already has a profile. Check status; explicit reset required to replace it.");
                ConnectionDescriptorStore.Delete();
                using (var runtime = new AgentRuntime(args[1]))
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    var health = await runtime.GetHealthAsync(cts.Token);
                    if (!Guid.TryParse(health.ServerId, out var observedServerId) || observedServerId != expectedServerId)
                        throw new InvalidDataException("La identidad HTTPS del servidor no coincide con el GUID entregado por el administrador.");
                    Console.Write("Contraseña de vinculación (no se muestra): ");
                    var password = ReadSecret();
                    if (password.Length is < 12 or > 256) throw new ArgumentException("Contraseña inválida.");
                    var deviceId = Guid.NewGuid().ToString("D"); var deviceName = Environment.MachineName;
                    var result = await runtime.RequestAsync(new PairRequest(deviceId, deviceName, password), cts.Token);
                    if (result.Status != "Pending" || string.IsNullOrEmpty(result.ClaimSecret)) throw new InvalidOperationException("Server rejected the enrollment request.");
                    AgentProfileStore.Save(new AgentProfile(1, observedServerId.ToString("D"), args[1], deviceId, deviceName, result.ClaimSecret, null, null));
                    Console.WriteLine("Solicitud registrada. El administrador debe aprobarla en SELNOLIA Network Manager.");
                }
                break;
            case "run":
                var running = AgentProfileStore.Load() ?? throw new InvalidOperationException("Primero ejecuta enroll.");
                using (AgentInstanceLock.Acquire(running.DeviceId))
                using (var runtime = new AgentRuntime(running.ServerOrigin))
                using (var cts = new CancellationTokenSource())
                {
                    Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
                    await runtime.RunAsync(cts.Token);
                }
                break;
            case "status":
                var p = AgentProfileStore.Load();
                Console.WriteLine(p is null ? "Sin perfil" : $"Servidor: {p.ServerId}\nEquipo: {p.DeviceName}\nEstado local: {(p.DeviceToken is null ? "pendiente" : "credencial recibida")}\nEnlace vigente: {(ConnectionDescriptorStore.LoadAuthorized(p.ServerId) is null ? "no (desconectado o caducado)" : "sí")}");
                break;
            case "reset":
                Console.Write("Borrar únicamente el perfil local (escribe BORRAR): ");
                if (Console.ReadLine() == "BORRAR") { AgentProfileStore.Reset(); ConnectionDescriptorStore.Delete(); Console.WriteLine("Perfil y metadatos de conexión locales eliminados; el servidor conserva su historial."); }
                break;
            default: throw new ArgumentException("Command not recognized.");
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("AutoNet: " + ex.Message);
            Environment.ExitCode = 1;
        }
    }
    internal static string ReadSecret()
    {
        var sb = new StringBuilder();
        while (true)
        {
            var key = Console.ReadKey(true);
            if (key.Key == ConsoleKey.Enter) { Console.WriteLine(); break; }
            if (key.Key == ConsoleKey.Backspace) { if (sb.Length > 0) sb.Length--; continue; }
            if (char.IsControl(key.KeyChar)) continue;
            if (sb.Length < 256) sb.Append(key.KeyChar);
        }
        return sb.ToString();
    }
}
