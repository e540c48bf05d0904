/*
 * Keeps a station's non-exportable P-256 ECDSA signing key in the Windows software key storage
 * provider, named by server and station ids, and pairs it with a public certificate from the
 * approved server authority. The key is created or opened first. OpenOrCreateSigningRequest then
 * produces or reloads one retained enrollment request. InstallCertificate stores the returned
 * certificate only after AttachCertificate has checked its subject, key, extensions and chain, and
 * OpenInstalledCertificate repeats those checks on every load. File writes are serialized through
 * a sibling .lock file and placed by moving a pending file, and credential paths containing
 * reparse points are refused.
 */
using System.Net.Sockets;
using System.Net.Security;
using System.Runtime.Versioning;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SELNOLIA.LocalClient;

[SupportedOSPlatform("windows")]
public sealed class StationPrivateIdentity : IDisposable {
    private readonly CngKey key;
    private readonly ECDsaCng signer;
    public Guid ServerId { get; }
    public Guid StationId { get; }
    private StationPrivateIdentity(Guid serverId, Guid stationId, CngKey key) {
        ServerId=serverId; StationId=stationId; this.key=key; signer=new ECDsaCng(key);
        // Rejects any key that is not a 256-bit P-256 user key with export disabled, so a key
        // opened under this name but created with looser settings cannot be used.
        if(key.Algorithm!=CngAlgorithm.ECDsaP256 || key.IsMachineKey || key.ExportPolicy!=CngExportPolicies.None || signer.KeySize!=256){Dispose();throw new UnauthorizedAccessException("Invalid station signing key policy.");}
    }
    public static StationPrivateIdentity Create(Guid serverId, Guid stationId) {
        // Usage is limited to signing and export is disabled when the key is created.
        var name=KeyName(serverId,stationId);var parameters=new CngKeyCreationParameters{Provider=CngProvider.MicrosoftSoftwareKeyStorageProvider,ExportPolicy=CngExportPolicies.None,KeyUsage=CngKeyUsages.Signing,KeyCreationOptions=CngKeyCreationOptions.None};
        // With no overwrite option, Create fails if a key of this name already exists rather than
        // replacing it. If the policy check throws, the new handle is disposed before rethrowing.
        var key=CngKey.Create(CngAlgorithm.ECDsaP256,name,parameters);try{return new StationPrivateIdentity(serverId,stationId,key);}catch{key.Dispose();throw;}
    }
    public static StationPrivateIdentity Open(Guid serverId, Guid stationId) {
        // Opens only an existing persisted key under the same name, so this fails when Create was
        // never run for this server and station pair.
        var key=CngKey.Open(KeyName(serverId,stationId),CngProvider.MicrosoftSoftwareKeyStorageProvider,CngKeyOpenOptions.None);
        try{return new StationPrivateIdentity(serverId,stationId,key);}catch{key.Dispose();throw;}
    }
    /// <summary>
    /// The subject is CN=station- followed by the station id as 32 hex digits without hyphens
    /// (format N), and the request is signed with SHA-256 by the retained key.
    /// </summary>
    public byte[] CreateSigningRequest() => new CertificateRequest("CN=station-"+StationId.ToString("N"),signer,HashAlgorithmName.SHA256).CreateSigningRequest();
    public byte[] OpenOrCreateSigningRequest() {
        // The request sits in the same per-station folder as the certificate. The path is checked
        // for links both before and after the folder is created, because creating it can add new
        // path components.
        string path=Path.Combine(Path.GetDirectoryName(CertificatePath())!, "enrollment.csr");RequireNativePath(path);Directory.CreateDirectory(Path.GetDirectoryName(path)!);RequireNativePath(path);string exclusive=path+".lock";RequireNativePath(exclusive);
        // Opening the lock file with no sharing stops a second writer in any process until owner
        // is disposed at the end of the method.
        using var owner=new FileStream(exclusive,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);RequireNativePath(path);
        // A request is generated only when none exists, so repeated calls return the same stored
        // bytes instead of a newly signed request.
        if(!File.Exists(path)){byte[] created=CreateSigningRequest();string pending=path+"."+Guid.NewGuid().ToString("N")+".pending";
            // Bytes are written through to disk under a unique pending name and then moved without
            // overwrite, so the final file is either complete or absent. The finally removes the
            // pending file if the move did not happen.
            try{using(var output=new FileStream(pending,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){output.Write(created);output.Flush(true);}RequireNativePath(path);File.Move(pending,path,false);}
            finally{if(File.Exists(pending))File.Delete(pending);}}
        // The 1 to 8192 byte bound applies whether the file was just written or left by an earlier
        // run.
        using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);if(input.Length<1||input.Length>8192)throw new InvalidDataException("Invalid retained enrollment request.");
        var result=new byte[checked((int)input.Length)];input.ReadExactly(result);var request=CertificateRequest.LoadSigningRequest(result,HashAlgorithmName.SHA256);
        // A stored request is returned only if its encoded subject and public key match this
        // station and key. The key comparison runs in fixed time.
        if(!request.SubjectName.RawData.AsSpan().SequenceEqual(new X500DistinguishedName("CN=station-"+StationId.ToString("N")).RawData) || !CryptographicOperations.FixedTimeEquals(request.PublicKey.ExportSubjectPublicKeyInfo(),signer.ExportSubjectPublicKeyInfo()))throw new UnauthorizedAccessException("Retained enrollment request does not belong to this station key.");
        return result;
    }
    /// <summary>
    /// Returns a new certificate instance bound to the private key, which the caller must dispose.
    /// The parsed input is always disposed in the finally.
    /// </summary>
    public X509Certificate2 AttachCertificate(byte[] publicCertificate, TrustedServerAuthority trusted) {
        ArgumentNullException.ThrowIfNull(trusted);ArgumentNullException.ThrowIfNull(publicCertificate);
        // The authority must be for the same server id as this key.
        if(trusted.Bundle.ServerId!=ServerId || publicCertificate.Length is < 1 or > 16384)throw new UnauthorizedAccessException("Station authority or certificate size mismatch.");
        var certificate=new X509Certificate2(publicCertificate);
        try{
            // Requiring RawData to equal the input exactly means the input must be one plain DER
            // certificate and not some other encoding or container.
            if(certificate.HasPrivateKey || !certificate.RawData.AsSpan().SequenceEqual(publicCertificate))throw new UnauthorizedAccessException("A single public DER certificate is required.");
            var expected=new X500DistinguishedName("CN=station-"+StationId.ToString("N"));
            if(!certificate.SubjectName.RawData.AsSpan().SequenceEqual(expected.RawData))throw new UnauthorizedAccessException("Station certificate identity mismatch.");
            using var certificatePublicKey=certificate.GetECDsaPublicKey();
            if(certificatePublicKey is null || !CryptographicOperations.FixedTimeEquals(certificatePublicKey.ExportSubjectPublicKeyInfo(),signer.ExportSubjectPublicKeyInfo()))throw new UnauthorizedAccessException("Station certificate does not match the retained key.");
            var extensions=certificate.Extensions.Cast<X509Extension>().ToArray();
            // Grouping by OID rejects repeated extensions here, before SingleOrDefault below could
            // throw a different exception for them.
            if(extensions.GroupBy(item=>item.Oid?.Value).Any(group=>group.Count()>1))throw new UnauthorizedAccessException("Duplicate station certificate extensions.");
            var basic=extensions.OfType<X509BasicConstraintsExtension>().SingleOrDefault();var keyUsage=extensions.OfType<X509KeyUsageExtension>().SingleOrDefault();var enhancedKeyUsage=extensions.OfType<X509EnhancedKeyUsageExtension>().SingleOrDefault();
            // Accepts only a non-CA certificate whose key usage is exactly DigitalSignature and
            // whose enhanced key usage lists only the TLS client-authentication purpose. A missing
            // extension also fails.
            if(basic is null || basic.CertificateAuthority || keyUsage is null || keyUsage.KeyUsages!=X509KeyUsageFlags.DigitalSignature || enhancedKeyUsage is null || enhancedKeyUsage.EnhancedKeyUsages.Count!=1 || enhancedKeyUsage.EnhancedKeyUsages[0].Value!="1.3.6.1.5.5.7.3.2")throw new UnauthorizedAccessException("Invalid station certificate purpose.");
            using var authority=trusted.Bundle.OpenAuthority();using var chain=new X509Chain();chain.ChainPolicy=StationTlsPolicy.ChainPolicy(authority,"1.3.6.1.5.5.7.3.2");
            // The chain must be exactly the leaf plus the approved authority, compared byte for
            // byte, so an intermediate or a different root with the same name is refused.
            if(!chain.Build(certificate) || chain.ChainElements.Count!=2 || !chain.ChainElements[1].Certificate.RawData.AsSpan().SequenceEqual(authority.RawData))throw new UnauthorizedAccessException("Station certificate is expired or not issued by the approved server.");
            return certificate.CopyWithPrivateKey(signer);
        }finally{certificate.Dispose();}
    }
    /// <summary>
    /// Both ids must be non-empty. The name joins them as 32-digit hex strings.
    /// </summary>
    private static string KeyName(Guid serverId, Guid stationId) { if(serverId==Guid.Empty || stationId==Guid.Empty)throw new ArgumentException("Server and station identities are required."); return "SELNOLIA.Station."+serverId.ToString("N")+"."+stationId.ToString("N");}
        public X509Certificate2 OpenInstalledCertificate(TrustedServerAuthority trusted) {
            // Every load runs the full AttachCertificate check, so a changed file or a different
            // authority is caught when the certificate is opened.
            string path=CertificatePath();RequireNativePath(path);
            using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
            if(input.Length<1 || input.Length>16384)throw new InvalidDataException("Invalid installed station certificate size.");
            var bytes=new byte[checked((int)input.Length)];input.ReadExactly(bytes);
            return AttachCertificate(bytes,trusted);
        }
        public void InstallCertificate(byte[] publicCertificate, TrustedServerAuthority trusted) {
            // The input is copied before validation, so the bytes written later are exactly the
            // ones that were checked even if the caller changes its array meanwhile.
            ArgumentNullException.ThrowIfNull(publicCertificate);var incoming=publicCertificate.ToArray();using var attached=AttachCertificate(incoming,trusted);
            string path=CertificatePath();RequireNativePath(path);Directory.CreateDirectory(Path.GetDirectoryName(path)!);RequireNativePath(path);string exclusive=path+".lock";RequireNativePath(exclusive);
            using var owner=new FileStream(exclusive,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);RequireNativePath(path);
            // Installing identical bytes again does nothing, and a different certificate is
            // refused. The existing file must also still pass validation.
            if(File.Exists(path)){using var existing=OpenInstalledCertificate(trusted);if(existing.RawData.AsSpan().SequenceEqual(incoming))return;throw new UnauthorizedAccessException("An installed station certificate cannot be silently replaced.");}
            // Uses the same write-through, pending-file and no-overwrite move as the enrollment
            // request.
            string pending=path+"."+Guid.NewGuid().ToString("N")+".pending";try{using(var output=new FileStream(pending,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){output.Write(incoming);output.Flush(true);}RequireNativePath(path);File.Move(pending,path,false);}finally{if(File.Exists(pending))File.Delete(pending);} 
        }
        /// <summary>
        /// Per-user path under local application data, with one folder per server id and one per
        /// station id.
        /// </summary>
        private string CertificatePath()=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Fabrikam Works","SELNOLIA Station",ServerId.ToString("N"),StationId.ToString("N"),"station.cer");
        /// <summary>
        /// Walks from the full path up to the root and throws if any existing component is a
        /// reparse point such as a symbolic link or junction. Components that do not exist yet are
        /// skipped.
        /// </summary>
        private static void RequireNativePath(string path) {var item=Path.GetFullPath(path);while(item is not null){try{if((File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0)throw new UnauthorizedAccessException("Station credential paths cannot contain links.");}catch(FileNotFoundException){}catch(DirectoryNotFoundException){}item=Path.GetDirectoryName(item);}}
    /// <summary>
    /// The signer is disposed before the key it wraps.
    /// </summary>
    public void Dispose(){signer.Dispose();key.Dispose();}
}
