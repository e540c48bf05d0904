/*
 * A thin wrapper that passes hardware identifier reading and selection to HardwareIdentityReader,
 * creating a new reader on each call.
 */
using SELNOLIA.Security.Licensing;

namespace SELNOLIA.Desktop.Services;

public class HardwareIdService
{
    public string ObtenerHardwareId()
    {
        return new HardwareIdentityReader().ObtenerHardwareId();
    }

    internal static string? SeleccionarIdentificador(IEnumerable<string> values)
    {
        return HardwareIdentityReader.SeleccionarIdentificador(values);
    }
}
