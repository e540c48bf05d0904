/*
 * Keeps a PFX certificate and its password encrypted for the current Windows user on disk, and
 * hands back a reference string that reopens it later. ImportOrReuse loads and checks the PFX,
 * derives the reference from a SHA-256 of the certificate's raw data, and holds an exclusive lock
 * file in a per-scope directory while it either reopens an existing blob or writes a new one. A
 * blob is the header bytes followed by DPAPI-protected JSON. Open reverses this: it parses the
 * reference, checks ACLs, unprotects with the same context-derived entropy, rejects duplicate
 * fields or any context mismatch, and reloads the certificate. Both public paths run
 * ValidateContext first, and PFX and JSON buffers are zeroed in finally blocks.
 */
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using SELNOLIA.Security;

namespace SELNOLIA.Desktop.Services;

internal static class ProtectedFiscalCertificateStore
{
    /// <summary>
    /// First of the three colon-separated reference parts; Parse requires it exactly and
    /// case-sensitively, while IsReference only matches a shorter stem ignoring case.
    /// </summary>
    private const string Prefix = "SELNOLIA-FISCAL-V1";
    /// <summary>
    /// Bounds both the whole stored file and the decrypted JSON in Open.
    /// </summary>
    private const int MaxFile = 6 * 1024 * 1024;
    /// <summary>
    /// Magic bytes at the start of every stored file; Open rejects a file that does not start with
    /// them or has nothing after them.
    /// </summary>
    private readonly static byte[] Header = "TRNFC001"u8.ToArray();
    /// <summary>
    /// Disallowing unmapped members makes any extra JSON property fail deserialization instead of
    /// being ignored.
    /// </summary>
    private readonly static JsonSerializerOptions Json = new() { MaxDepth = 4, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// Payload that gets encrypted; the context fields are stored again so Open can compare them
    /// with the caller's context, and the ToString override keeps Pfx and Password out of the
    /// record's generated text.
    /// </summary>
    private sealed record Material(int Schema, int CompanyId, string ScopeHash, string OwnerSid, string CertificateHash, byte[] Pfx, string Password)
    {
        public override string ToString() => "Protected fiscal certificate material";
    }
    /// <summary>
    /// A value passing this can still fail Parse, e.g. a lowercase "selnolia-fiscal-v1:..." passes
    /// here but not the ordinal prefix comparison there.
    /// </summary>
    internal static bool IsReference(string value) => value.StartsWith("SELNOLIA-FISCAL-", StringComparison.OrdinalIgnoreCase);
    internal static FiscalCertificateReceipt ImportOrReuse(string source, string password, FiscalCertificateStoreContext context)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(password);
        ValidateContext(context);
        // Same 4096 limit that Open enforces on the stored password.
        if (password.Length > 4096)
            throw new ArgumentException("La contrasena del certificado excede el limite permitido.");
        // An existing reference is only reopened and re-described; nothing is rewritten, so a new
        // password here is refused.
        if (IsReference(source))
        {
            if (password.Length != 0)
                throw new ArgumentException("Para cambiar el certificado o su archivo de origen, seleccione el PFX original. La referencia protegida no cambia su contrasena.");
            using var existing = Open(source, context);
            return Receipt(source, existing);
        }
        // The 4 MiB cap on the source file matches the Pfx length cap checked in Open.
        using var lease = WindowsFileReadLease.Open(source, 4L * 1024 * 1024);
        var pfx = new byte[checked((int)lease.Stream.Length)];
        lease.Stream.ReadExactly(pfx);
        try
        {
            using var imported = Load(pfx, password);
            // Convert.ToHexString yields 64 uppercase hex characters, the only form Hash accepts;
            // for company 7 the reference becomes "SELNOLIA-FISCAL-V1:7:" plus those 64
            // characters.
            var hash = Convert.ToHexString(SHA256.HashData(imported.RawData));
            var reference = $"{Prefix}:{context.CompanyId.ToString(CultureInfo.InvariantCulture)}:{hash}";
            // Building the receipt before touching disk makes an overlong Subject fail before any
            // directory or file is created.
            var receipt = Receipt(reference, imported);
            using var directoryLease = PrepareDirectory(context);
            var owner = new SecurityIdentifier(context.OwnerSid);
            var fileAcl = WindowsPrivateStorageAcl.File(owner);
            var importLockPath = Path.Combine(directoryLease.FullPath, "import.lock");
            // FileShare.None makes a second concurrent import into the same directory fail to open
            // the lock, so the existence check and the write below cannot interleave.
            using var importLock = new FileInfo(importLockPath).Create(
                FileMode.OpenOrCreate,
                FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.ReadPermissions,
                FileShare.None,
                4096,
                FileOptions.None,
                fileAcl);
            // When the lock file already exists, OpenOrCreate does not apply the given ACL, so the
            // actual ACL is compared with the expected one.
            WindowsPrivateStorageAcl.RequireExact(new FileInfo(importLockPath).GetAccessControl(), fileAcl);
            var path = Path.Combine(directoryLease.FullPath, hash + ".bin");
            // An existing blob for the same certificate is reopened and verified rather than
            // overwritten, so the password passed now is not stored.
            if (File.Exists(path))
            {
                using var cert = Open(reference, context);
                return Receipt(reference, cert);
            }
            // Schema 1 is the only value Open accepts.
            var serialized = JsonSerializer.SerializeToUtf8Bytes(new Material(1, context.CompanyId, context.ScopeHash, context.OwnerSid, hash, pfx, password), Json);
            byte[] protectedBytes;
            // Entropy ties the ciphertext to company, scope, owner and certificate hash; the
            // plaintext JSON is zeroed whether or not Protect succeeds.
            try { protectedBytes = ProtectedData.Protect(serialized, Entropy(context, hash), DataProtectionScope.CurrentUser); }
            finally { CryptographicOperations.ZeroMemory(serialized); }
            if (protectedBytes.Length + Header.Length > MaxFile)
                throw new InvalidDataException("El certificado protegido excede el limite permitido.");
            // CreateNew throws if the file appeared meanwhile; WriteThrough plus Flush(true) push
            // the bytes to disk before the read-back.
            using (var stream = new FileInfo(path).Create(
                FileMode.CreateNew,
                FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.ReadPermissions,
                FileShare.None,
                4096,
                FileOptions.WriteThrough,
                fileAcl))
            {
                stream.Write(Header);
                stream.Write(protectedBytes);
                stream.Flush(true);
            }
            // Reading the new file back through Open proves it decrypts and matches; that
            // certificate is disposed and the receipt from the imported one is returned.
            using var verified = Open(reference, context);
            return receipt;
        }
        finally { CryptographicOperations.ZeroMemory(pfx); }
    }
    internal static X509Certificate2 Open(string reference, FiscalCertificateStoreContext context)
    {
        ValidateContext(context);
        // Rejects a reference whose prefix, company number or hash does not match this context.
        var hash = Parse(reference, context.CompanyId);
        var root = Root(context);
        var path = Path.Combine(root, hash + ".bin");
        // The file is opened through the lease before its ACLs are checked, and RequireSingleLink
        // runs on that same open lease.
        using var lease = WindowsFileReadLease.Open(path, MaxFile);
        lease.RequireSingleLink();
        var owner = new SecurityIdentifier(context.OwnerSid);
        // Ancestors, the root directory and the file itself must all carry the expected
        // owner-specific ACLs.
        WindowsPrivateStorageAcl.RequireSafeAncestors(root, owner);
        WindowsPrivateStorageAcl.RequireExact(new DirectoryInfo(root).GetAccessControl(), WindowsPrivateStorageAcl.Directory(owner));
        WindowsPrivateStorageAcl.RequireExact(new FileInfo(path).GetAccessControl(), WindowsPrivateStorageAcl.File(owner));
        var all = new byte[checked((int)lease.Stream.Length)];
        lease.Stream.ReadExactly(all);
        if (all.Length <= Header.Length || !all.AsSpan(0, Header.Length).SequenceEqual(Header))
            throw new InvalidDataException("El almacen del certificado no tiene un formato valido.");
        // Unprotect fails when the entropy differs, e.g. when the same file is read with another
        // company or scope in the context.
        var serialized = ProtectedData.Unprotect(all.AsSpan(Header.Length).ToArray(), Entropy(context, hash), DataProtectionScope.CurrentUser);
        Material? material = null;
        X509Certificate2? certificate = null;
        try
        {
            if (serialized.Length is < 1 or > MaxFile) throw new InvalidDataException("Material fiscal fuera de limite.");
            using var document = JsonDocument.Parse(serialized, new JsonDocumentOptions { MaxDepth = 4 });
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Material fiscal no valido.");
            // Repeated property names are counted and rejected here before deserializing, rather
            // than leaving it to the deserializer to pick one.
            var fields = new HashSet<string>(StringComparer.Ordinal);
            foreach (var field in document.RootElement.EnumerateObject())
                if (!fields.Add(field.Name)) throw new InvalidDataException("Campos duplicados en material fiscal.");
            material = JsonSerializer.Deserialize<Material>(serialized, Json)
                ?? throw new InvalidDataException("Falta el certificado protegido.");
            // Every stored context field must match the caller's context, the Pfx must be 1 byte
            // to 4 MiB, and the password must be present and at most 4096 characters.
            if (material.Schema != 1 || material.CompanyId != context.CompanyId || material.ScopeHash != context.ScopeHash || material.OwnerSid != context.OwnerSid || material.CertificateHash != hash || material.Pfx?.Length is null or < 1 or > 4 * 1024 * 1024 || material.Password is null || material.Password.Length > 4096)
                throw new UnauthorizedAccessException("El certificado protegido pertenece a otro contexto o esta incompleto.");
            certificate = Load(material.Pfx, material.Password);
            // Recomputing the hash catches a blob whose Pfx decrypts correctly but holds a
            // different certificate than its name and reference say.
            if (Convert.ToHexString(SHA256.HashData(certificate.RawData)) != hash)
                throw new UnauthorizedAccessException("El certificado no coincide con su referencia protegida.");
            // Nulling the local before returning transfers ownership to the caller, so the finally
            // block disposes the certificate only when a check above threw.
            var result = certificate;
            certificate = null;
            return result;
        }
        finally
        {
            certificate?.Dispose();
            // The decrypted PFX bytes are wiped once loading has finished or failed.
            if (material?.Pfx is { } m) CryptographicOperations.ZeroMemory(m);
            CryptographicOperations.ZeroMemory(serialized);
        }
    }
    private static X509Certificate2 Load(byte[] pfx, string password)
    {
        // EphemeralKeySet keeps the private key in memory instead of persisting it to a key store.
        var cert = new X509Certificate2(pfx, password, X509KeyStorageFlags.EphemeralKeySet);
        try
        {
            // Both bounds of the validity window are compared in UTC, and a certificate without a
            // private key is refused.
            if (!cert.HasPrivateKey || cert.NotBefore.ToUniversalTime() > DateTime.UtcNow || cert.NotAfter.ToUniversalTime() <= DateTime.UtcNow)
                throw new InvalidOperationException("El certificado debe contener llave privada y estar vigente.");
            // Only the presence of an RSA private key is checked; a certificate with another key
            // type is rejected, and the key object is disposed right away.
            using var key = cert.GetRSAPrivateKey();
            if (key is null) throw new InvalidOperationException("La firma fiscal requiere un certificado con llave RSA.");
            return cert;
        }
        catch { cert.Dispose(); throw; }
    }
    private static FiscalCertificateReceipt Receipt(string reference, X509Certificate2 certificate)
    {
        // Subjects longer than 300 characters are rejected.
        if (certificate.Subject.Length > 300)
            throw new ArgumentException("La identidad del certificado excede el espacio de configuracion fiscal.");
        return new FiscalCertificateReceipt(reference, certificate.Subject, certificate.Thumbprint, certificate.NotAfter);
    }
    /// <summary>
    /// Creates the parent if missing, checks the parent's ancestors, creates the scope directory
    /// with the owner ACL, and returns an open lease on it after an exact ACL check; the caller
    /// must dispose that lease.
    /// </summary>
    private static WindowsFileReadLease PrepareDirectory(FiscalCertificateStoreContext context)
    {
        var root = Root(context);
        var parent = Path.GetDirectoryName(root)!;
        if (!Directory.Exists(parent)) Directory.CreateDirectory(parent);
        // The parent stays open through this lease while the scope directory is checked and
        // created beneath it.
        using var parentLease = WindowsFileReadLease.OpenDirectory(parent);
        var user = new SecurityIdentifier(context.OwnerSid);
        WindowsPrivateStorageAcl.RequireSafeAncestors(parent, user);
        var security = WindowsPrivateStorageAcl.Directory(user);
        var info = new DirectoryInfo(root);
        // The ACL applies only when the directory is created here; an existing directory is
        // checked against it below instead.
        if (!info.Exists) info.Create(security);
        var directoryLease = WindowsFileReadLease.OpenDirectory(root);
        try
        {
            WindowsPrivateStorageAcl.RequireExact(info.GetAccessControl(), security);
            return directoryLease;
        }
        catch { directoryLease.Dispose(); throw; }
    }
    /// <summary>
    /// ValidateContext has already limited ScopeHash to 64 hex characters, so it is always a single
    /// path segment.
    /// </summary>
    private static string Root(FiscalCertificateStoreContext context) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WELNETIX BIOS", "SELNOLIA Fiscal Certificates", context.ScopeHash);
    /// <summary>
    /// The string joins a version tag, company, scope, owner SID and certificate hash; hashing it
    /// gives a fixed 32-byte entropy value.
    /// </summary>
    private static byte[] Entropy(FiscalCertificateStoreContext context, string fingerprint) =>
        SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"SELNOLIA.FiscalStore.v1:{context.CompanyId}:{context.ScopeHash}:{context.OwnerSid}:{fingerprint}"));
    private static void ValidateContext(FiscalCertificateStoreContext context)
    {
        using var current = WindowsIdentity.GetCurrent();
        // CompanyId must be positive, ScopeHash must pass Hash, and OwnerSid must equal the SID of
        // the current Windows account.
        if (context.CompanyId <= 0 || !Hash(context.ScopeHash) || current.User?.Value != context.OwnerSid)
            throw new UnauthorizedAccessException("El almacen fiscal no corresponde a la cuenta Windows actual.");
    }
    private static string Parse(string reference, int company)
    {
        // A third colon anywhere yields more than three parts and the reference is rejected.
        var parts = reference.Split(':');
        if (parts.Length != 3 || parts[0] != Prefix || parts[1] != company.ToString(CultureInfo.InvariantCulture) || !Hash(parts[2]))
            throw new UnauthorizedAccessException("La referencia fiscal no corresponde a la empresa autorizada.");
        return parts[2];
    }
    /// <summary>
    /// Accepts exactly 64 characters of 0-9 and uppercase A-F; lowercase hex is rejected.
    /// </summary>
    private static bool Hash(string? value) => value?.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
}
internal sealed record FiscalCertificateStoreContext(int CompanyId, string ScopeHash, string OwnerSid, string BusinessTaxId);
/// <summary>
/// Expires carries the certificate's NotAfter value.
/// </summary>
internal sealed record FiscalCertificateReceipt(string Reference, string Subject, string Thumbprint, DateTime Expires);
