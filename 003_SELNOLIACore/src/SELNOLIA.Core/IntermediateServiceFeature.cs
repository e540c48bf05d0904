namespace SELNOLIA.Core;

/// <summary>
/// El servicio intermedio está aislado para pruebas controladas en una futura versión.
/// </summary>
public static class IntermediateServiceFeature
{
    /// <summary>
    /// Estado fijo. No puede activarse leyendo configuración.
    /// </summary>
    public static bool IsEnabled => false;

    /// <summary>
    /// Aborta antes de iniciar I/O, red o base de datos.
    /// </summary>
    public static void RequireEnabled()
    {
        if (!IsEnabled)
            throw new NotSupportedException("El servicio intermedio de SELNOLIA esta reservado para una version futura.");
    }
}
