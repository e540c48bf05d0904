using System.Management;
using System.Runtime.Versioning;

namespace SELNOLIA.Security.Licensing;

/// <summary>
/// Identidad de hardware para la licencia: UUID del equipo, serie de la placa o serie del BIOS
/// (WMI), en ese orden; se descartan valores de relleno del fabricante.
/// </summary>
public sealed class HardwareIdentityReader
{
    private static readonly (string Clase, string Propiedad)[] Fuentes =
    [
        ("Win32_ComputerSystemProduct", "UUID"),
        ("Win32_BaseBoard", "SerialNumber"),
        ("Win32_BIOS", "SerialNumber"),
    ];

    private static readonly HashSet<string> Relleno = new(StringComparer.Ordinal)
    {
        "TOBEFILLEDBYOEM", "DEFAULTSTRING", "SYSTEMSERIALNUMBER", "BASEBOARDSERIALNUMBER",
        "CHASSISSERIALNUMBER", "SERIALNUMBER", "NONE", "NOTAPPLICABLE", "NOTSPECIFIED",
        "NOTAVAILABLE", "0123456789", "123456789", "03000200040005000006000700080009",
    };

    [SupportedOSPlatform("windows")]
    public string ObtenerHardwareId()
    {
        var valores = new List<string>();
        foreach (var (clase, propiedad) in Fuentes)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher($"SELECT {propiedad} FROM {clase}");
                using var resultados = searcher.Get();
                foreach (var item in resultados)
                    using (item)
                        if (item[propiedad] is string valor) valores.Add(valor);
            }
            catch (ManagementException) { }
            catch (System.Runtime.InteropServices.COMException) { }
        }
        return SeleccionarIdentificador(valores)
            ?? throw new InvalidOperationException("No se pudo leer una identidad de hardware valida (WMI).");
    }

    /// <summary>Primer valor usable, sin espacios alrededor; null si ninguno sirve.</summary>
    public static string? SeleccionarIdentificador(IEnumerable<string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return values.Select(v => v?.Trim() ?? "").FirstOrDefault(Utilizable);
    }

    private static bool Utilizable(string valor)
    {
        var normalizado = new string(valor.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        return normalizado.Length >= 4 &&
            normalizado.Distinct().Count() > 1 &&
            !Relleno.Contains(normalizado);
    }
}
