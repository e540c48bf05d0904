using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SELNOLIA.Security;

/// <summary>
/// ACL privada para almacenes locales: propietario = la cuenta indicada, sin herencia,
/// control total solo para esa cuenta y SYSTEM.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsPrivateStorageAcl
{
    private static readonly SecurityIdentifier LocalSystem = new(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier Administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);
    private static readonly SecurityIdentifier TrustedInstaller = new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");
    private const FileSystemRights Replacement = FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles |
        FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    public static FileSecurity File(SecurityIdentifier owner)
    {
        var security = new FileSecurity();
        Private(security, owner, InheritanceFlags.None);
        return security;
    }

    public static DirectorySecurity Directory(SecurityIdentifier owner)
    {
        var security = new DirectorySecurity();
        Private(security, owner, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
        return security;
    }

    public static void RequireExact(FileSystemSecurity actual, FileSystemSecurity expected)
    {
        ArgumentNullException.ThrowIfNull(actual);
        ArgumentNullException.ThrowIfNull(expected);
        if (!actual.AreAccessRulesProtected ||
            !Equals(actual.GetOwner(typeof(SecurityIdentifier)), expected.GetOwner(typeof(SecurityIdentifier))) ||
            !Rules(actual).SetEquals(Rules(expected)))
            throw new UnauthorizedAccessException("Los permisos del almacen privado fueron modificados. No se usara.");
    }

    public static void RequireSafeAncestors(string path, SecurityIdentifier owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        for (var directory = new DirectoryInfo(WindowsFileReadLease.NormalizeLocalPath(path)); directory is not null; directory = directory.Parent)
        {
            if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new UnauthorizedAccessException($"La carpeta {directory.FullName} es un enlace o union. No se usara.");
            var security = directory.GetAccessControl();
            if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier directoryOwner || !Trusted(directoryOwner, owner))
                throw new UnauthorizedAccessException($"La carpeta {directory.FullName} pertenece a otra cuenta. No se usara.");
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                if (rule.AccessControlType == AccessControlType.Allow && !rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly) &&
                    (rule.FileSystemRights & Replacement) != 0 && !Trusted((SecurityIdentifier)rule.IdentityReference, owner))
                    throw new UnauthorizedAccessException($"La carpeta {directory.FullName} permite cambios a otras cuentas. No se usara.");
        }
    }

    private static void Private(FileSystemSecurity security, SecurityIdentifier owner, InheritanceFlags inheritance)
    {
        ArgumentNullException.ThrowIfNull(owner);
        security.SetOwner(owner);
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(owner, FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(LocalSystem, FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow));
    }

    private static HashSet<(string, FileSystemRights, AccessControlType, InheritanceFlags, PropagationFlags, bool)> Rules(FileSystemSecurity security) =>
        security.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>()
            .Select(r => (r.IdentityReference.Value, r.FileSystemRights, r.AccessControlType, r.InheritanceFlags, r.PropagationFlags, r.IsInherited))
            .ToHashSet();

    private static bool Trusted(SecurityIdentifier sid, SecurityIdentifier owner) =>
        sid == owner || sid == LocalSystem || sid == Administrators || sid == TrustedInstaller;
}
