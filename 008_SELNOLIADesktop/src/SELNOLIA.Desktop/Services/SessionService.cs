namespace SELNOLIA.Desktop.Services;

public static class SessionService
{
    private static long _generation;

    public static int UsuarioId { get; private set; }
    public static string NombreCompleto { get; private set; } = string.Empty;
    public static string Usuario { get; private set; } = string.Empty;
    public static string Empresa { get; private set; } = string.Empty;
    public static int SucursalId { get; private set; }
    public static long Generation => Interlocked.Read(ref _generation);

    public static bool IsCurrent(long generation) => UsuarioId > 0 && generation == Generation;

    public static void IniciarSesion(int usuarioId, string nombreCompleto, string usuario, string empresa, int sucursalId)
    {
        UsuarioId = usuarioId;
        NombreCompleto = nombreCompleto;
        Usuario = usuario;
        Empresa = empresa;
        SucursalId = sucursalId;
        Interlocked.Increment(ref _generation);
    }

    public static void Limpiar()
    {
        UsuarioId = 0;
        NombreCompleto = string.Empty;
        Usuario = string.Empty;
        Empresa = string.Empty;
        SucursalId = 0;
        Interlocked.Increment(ref _generation);
    }
}
