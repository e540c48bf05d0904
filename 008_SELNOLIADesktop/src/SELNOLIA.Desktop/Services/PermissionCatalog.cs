using SELNOLIA.LocalClient;

namespace SELNOLIA.Desktop.Services;

/// <summary>Permisos (Modulo, Accion) que la estacion consulta en la lista concedida por el servidor.</summary>
public static class PermissionCatalog
{
    public static readonly RemotePermissionGrant StationCashSessionOpen = new("Caja", "Abrir");
}
