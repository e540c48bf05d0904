using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Data.SqlClient;
using SELNOLIA.Security;

namespace SELNOLIA.Desktop.Services;

/// <summary>
/// Carpeta "SELNOLIA Backups" dentro del destino elegido: privada para el usuario actual y SYSTEM,
/// con permiso de lectura/escritura (sin borrar ni cambiar permisos) solo para el servicio local de SQL Server
/// que escribe el .bak. Queda retenida (sin renombrar ni sustituir por un enlace) mientras dura el respaldo;
/// Seal deja el archivo terminado solo para el usuario y SYSTEM, con lectura para ese servicio (RESTORE lee el .bak).
/// </summary>
internal sealed class ProtectedBackupDirectory : IDisposable
{
    private const string FolderName = "SELNOLIA Backups";
    private readonly WindowsFileReadLease _lease;
    private readonly SecurityIdentifier _owner;
    private readonly SecurityIdentifier? _service;

    private ProtectedBackupDirectory(WindowsFileReadLease lease, SecurityIdentifier owner, SecurityIdentifier? service)
    {
        _lease = lease;
        _owner = owner;
        _service = service;
    }

    public string Path => _lease.FullPath;

    public static ProtectedBackupDirectory Open(SqlConnection connection, string carpetaDestino)
    {
        var destino = WindowsFileReadLease.NormalizeLocalPath(carpetaDestino);
        Directory.CreateDirectory(destino);
        using var parentLease = WindowsFileReadLease.OpenDirectory(destino);
        using var identity = WindowsIdentity.GetCurrent();
        var owner = identity.User ?? throw new UnauthorizedAccessException("No se pudo identificar la cuenta de Windows actual.");

        var security = WindowsPrivateStorageAcl.Directory(owner);
        var service = SqlServiceSid(connection);
        if (service is not null)
            security.AddAccessRule(new FileSystemAccessRule(service, FileSystemRights.Read | FileSystemRights.Write | FileSystemRights.Synchronize,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));

        var info = new DirectoryInfo(System.IO.Path.Combine(destino, FolderName));
        var existed = info.Exists;
        if (!existed) info.Create(security);
        var lease = WindowsFileReadLease.OpenDirectory(info.FullName);
        try
        {
            if (existed) info.SetAccessControl(security);
            WindowsPrivateStorageAcl.RequireExact(info.GetAccessControl(), security);
            return new ProtectedBackupDirectory(lease, owner, service);
        }
        catch { lease.Dispose(); throw; }
    }

    public void Seal(string rutaBackup)
    {
        var full = WindowsFileReadLease.NormalizeLocalPath(rutaBackup);
        if (!string.Equals(System.IO.Path.GetDirectoryName(full), Path, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("El respaldo no esta en la carpeta protegida.");
        using (var lease = WindowsFileReadLease.Open(full, long.MaxValue, ".bak"))
            lease.RequireSingleLink();
        var info = new FileInfo(full);
        var security = WindowsPrivateStorageAcl.File(_owner);
        if (_service is not null)
            security.AddAccessRule(new FileSystemAccessRule(_service, FileSystemRights.Read | FileSystemRights.Synchronize, AccessControlType.Allow));
        info.SetAccessControl(security);
        WindowsPrivateStorageAcl.RequireExact(info.GetAccessControl(), security);
    }

    public void Dispose() => _lease.Dispose();

    // LocalDB corre con la cuenta del usuario actual; una instancia de servicio escribe con su SID de servicio.
    private static SecurityIdentifier? SqlServiceSid(SqlConnection connection)
    {
        using var command = new SqlCommand("""
            SELECT CONVERT(int, ISNULL(SERVERPROPERTY('IsLocalDB'), 0)),
                   CONVERT(nvarchar(128), SERVERPROPERTY('InstanceName'));
            """, connection) { CommandTimeout = 10 };
        using var values = command.ExecuteReader();
        if (!values.Read())
            throw new InvalidOperationException("No se pudo identificar el servicio de SQL Server.");
        if (values.GetInt32(0) == 1)
            return null;
        var service = values.IsDBNull(1) ? "MSSQLSERVER" : "MSSQL$" + values.GetString(1);
        return (SecurityIdentifier)new NTAccount("NT SERVICE", service).Translate(typeof(SecurityIdentifier));
    }
}
