/*
 * Loads prepared server configuration from a directory: a plain JSON settings file and a
 * DPAPI-encrypted JSON secrets file. When neither file exists and required is false it returns
 * without change. Otherwise both files must exist, be 1 byte to 64 KiB and not be reparse points,
 * and no directory from the target up to the root may be a reparse point. The public file is added
 * as a JSON source, then the secrets are decrypted with machine scope and fixed entropy, checked,
 * and added as an in-memory source under AutoNet and Kestrel keys.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SELNOLIA.Data.Networking;

public static class DeploymentSecrets
{
    public static string ServiceDirectory => ServerDeploymentConfiguration.ServiceDirectory;

    public static void Configure(
        ConfigurationManager configuration,
        string? directory = null,
        bool required = false)
    {
        var directoryPath=Path.GetFullPath(directory??ServiceDirectory);
        var publicPath=Path.Combine(directoryPath,"server-settings.json");
        var encryptedPath=Path.Combine(directoryPath,"server-secrets.dpapi");
        // If only one of the two files exists, this does not return and the loop below throws for
        // the missing one.
        if(!File.Exists(publicPath)&&!File.Exists(encryptedPath)&&!required) return;
        foreach(var path in new[]{publicPath,encryptedPath})
        {
            var item=new FileInfo(path);
            if(!item.Exists||item.Length<1||item.Length>64*1024||
                (item.Attributes&FileAttributes.ReparsePoint)!=0)
                throw new InvalidDataException("Prepared server configuration is missing, redirected or invalid.");
        }
        // Walks from the target directory up through each parent to the root.
        for(var directoryInfo=new DirectoryInfo(directoryPath);directoryInfo!=null;directoryInfo=directoryInfo.Parent)
        {
            if((directoryInfo.Attributes&FileAttributes.ReparsePoint)!=0)
                throw new InvalidDataException("Prepared server configuration cannot use redirected directories.");
        }
        // Added before the secrets are read, so the CertificateThumbprint lookup below can see a
        // value from the public file.
        configuration.AddJsonFile(publicPath,false,false);
        if(!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Deployment secrets require Windows DPAPI.");
        if((File.GetAttributes(encryptedPath)&FileAttributes.ReparsePoint)!=0)
            throw new InvalidOperationException("The deployment secrets file must not be a symlink.");
        var entropy=Encoding.UTF8.GetBytes("SELNOLIA.AutoNet.Server.DeploymentSecrets.v1");
        // Only data protected with LocalMachine scope and the same entropy string decrypts here;
        // otherwise Unprotect throws.
        var plain=ProtectedData.Unprotect(File.ReadAllBytes(encryptedPath),entropy,DataProtectionScope.LocalMachine);
        // The finally block zeroes the decrypted bytes whether parsing succeeds or throws.
        try
        {
            using var document=JsonDocument.Parse(plain);
            var root=document.RootElement;
            if(root.ValueKind!=JsonValueKind.Object)
                throw new InvalidDataException("Deployment secrets must be a JSON object.");
            var values=new Dictionary<string,string?>();
            foreach(var key in new[]{"PairingPassword","AdminApiKey","CertificatePassword"})
            {
                var useCertificateThumbprint=!string.IsNullOrEmpty(
                    configuration["AutoNet:CertificateThumbprint"]);
                // Each key must be a JSON string and non-empty; the one exception is an empty
                // CertificatePassword when a thumbprint is configured.
                if(!root.TryGetProperty(key,out var value)||value.ValueKind!=JsonValueKind.String||
                    (string.IsNullOrEmpty(value.GetString())&&
                        !(key=="CertificatePassword"&&useCertificateThumbprint)))
                    throw new InvalidDataException("Missing deployment secret: "+key+".");
                // Example: "AdminApiKey" becomes "AutoNet:AdminApiKey", while the certificate
                // password goes to the Kestrel default certificate key.
                var target=key=="CertificatePassword"?"Kestrel:Certificates:Default:Password":
                    "AutoNet:"+key;
                // With a thumbprint set, the certificate password is left out even when it is
                // non-empty.
                if(!(key=="CertificatePassword"&&useCertificateThumbprint))
                    values.Add(target,value.GetString());
            }
            // Added after the JSON file, so these values win over the same keys in it.
            configuration.AddInMemoryCollection(values);
        }
        finally{CryptographicOperations.ZeroMemory(plain);}
    }
}
