/*
 * Signs the locally generated fiscal XML of one electronic invoice with a configured protected
 * certificate, writes the signed copy to a new file and records its path and SHA-256 hash in the
 * database. FirmarFacturaElectronica does all of this inside one serializable transaction. It
 * captures the session, reads and locks the invoice row, checks the configuration and certificate,
 * and regenerates the expected XML. It then signs the file, checks the session again, and updates
 * the row only if no signature is recorded yet. FirmarXml returns a handle that keeps the new file
 * and its directory open until the database work ends. CargarCertificado separately loads a
 * certificate from a protected reference or a PFX file.
 */
using System;
using System.IO;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;
using SELNOLIA.Security;
using SELNOLIA.Desktop.Models;

namespace SELNOLIA.Desktop.Services
{
    public class FiscalXmlSigningService
    {
        /// <summary>
        /// Each instance gets its own database and configuration service objects; nothing is shared
        /// between instances.
        /// </summary>
        private readonly DatabaseService _databaseService = new();
        private readonly DgiiFiscalConfigurationService _configurationService = new();

        public FiscalSigningResultModel FirmarFacturaElectronica(long facturaElectronicaId)
        {
            // Captured once, before any work, so RequireSession can later detect a logout, user
            // switch or branch switch that happened while signing.
            var sessionGeneration = SessionService.Generation;
            var actor = SessionService.UsuarioId;
            var branch = SessionService.SucursalId;
            using var connection = new SqlConnection(_databaseService.ObtenerConnectionString());
            connection.Open();
            // Serializable isolation, together with the lock hints in ReadAuthorizedDocument,
            // keeps the invoice row and its joined rows stable until commit or rollback.
            using var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
            RequireSession(connection, transaction, sessionGeneration, actor, branch);
            var document = ReadAuthorizedDocument(connection, transaction, facturaElectronicaId, actor, branch);
            var configuracion = _configurationService.LoadSigningConfiguration(connection, transaction);
            if (!configuracion.FirmaHabilitada) throw new InvalidOperationException("El archivo fiscal local no está habilitado. Configure Datos fiscales documentales y active el archivo fiscal local.");
            if (string.IsNullOrWhiteSpace(configuracion.CertificadoRuta)) throw new InvalidOperationException("No hay certificado digital configurado.");
            if (!ProtectedFiscalCertificateStore.IsReference(configuracion.CertificadoRuta)) throw new InvalidOperationException("Importe el PFX original desde Datos fiscales documentales y guarde la configuracion para usar una copia protegida. El archivo original no se modifica.");
            if (configuracion.EnvioHabilitado) throw new InvalidOperationException("La conexión directa no debe estar habilitada. SELNOLIA solo prepara documentos para firma/sello y entrega física.");
            // Digits strips everything but digits, so "1-01-23456-7" equals "101234567". The
            // length check rejects an empty configured RNC, which would otherwise match an empty
            // issuer RNC.
            if (Digits(configuracion.RncEmisor).Length == 0 || Digits(configuracion.RncEmisor) != Digits(document.Issuer)) throw new UnauthorizedAccessException("La configuracion fiscal no corresponde al emisor de esta sucursal.");
            using var certificado = ProtectedFiscalCertificateStore.Open(configuracion.CertificadoRuta, DgiiFiscalConfigurationService.CertificateContext(connection, transaction));
            if (!certificado.HasPrivateKey) throw new InvalidOperationException("El certificado digital no tiene llave privada.");
            // Thumbprints are compared ignoring case, and an empty stored thumbprint is rejected
            // outright.
            if (string.IsNullOrWhiteSpace(configuracion.CertificadoThumbprint) || !string.Equals(configuracion.CertificadoThumbprint, certificado.Thumbprint, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("El certificado abierto no coincide con el certificado fiscal validado.");
            var nowUtc = DateTime.UtcNow;
            // The certificate is valid only while NotBefore <= now < NotAfter, compared in UTC.
            if (certificado.NotBefore.ToUniversalTime() > nowUtc || certificado.NotAfter.ToUniversalTime() <= nowUtc) throw new InvalidOperationException("El certificado digital no esta dentro de su periodo de vigencia.");
            var rutaXmlOriginal = document.RutaXml;
            if (string.IsNullOrWhiteSpace(rutaXmlOriginal) || !File.Exists(rutaXmlOriginal)) throw new FileNotFoundException("No se encontró el archivo fiscal generado. Primero debe generar el archivo fiscal local.", rutaXmlOriginal);
            // The signed copy always gets a new GUID-based name, so the original XML is never
            // overwritten.
            var rutaXmlFirmado = CrearRutaFirmada(rutaXmlOriginal);
            // Rebuilds the expected XML from current database data within the same transaction;
            // FirmarXml compares the file on disk against it.
            var preparacion = new FiscalXmlPreparationService().GenerarXmlPreparacion(facturaElectronicaId, connection, transaction);
            if (preparacion.TieneErrores) throw new InvalidOperationException("El documento fiscal tiene errores de validacion; no se firmo.");
            // The returned handle keeps the signed file open with FileShare.None until this method
            // returns, which is after the commit and the log write.
            using var output = FirmarXml(rutaXmlOriginal, rutaXmlFirmado, certificado, Digits(document.Issuer), document.Ncf, preparacion.Xml);
            var hash = output.Hash;
            // The session is checked a second time because signing can take long enough for it to
            // change.
            RequireSession(connection, transaction, sessionGeneration, actor, branch);
            // The ISNULL(RutaXMLFirmado,'')='' condition makes the update affect zero rows if a
            // signature was recorded meanwhile. Zero rows throws, and the undisposed uncommitted
            // transaction then rolls back.
            using var command = new SqlCommand(@"
            UPDATE dbo.FacturasElectronicas
            SET RutaXMLFirmado = @RutaXMLFirmado,
                EstadoDGII = 'Firmado/sellado',
                RespuestaDGII = 'Archivo fiscal local firmado/sellado. Pendiente impresión o entrega física.',
                FechaFirmaXML = SYSDATETIME(), HashXMLFirmado = @Hash
            WHERE FacturaElectronicaId = @FacturaElectronicaId AND ISNULL(RutaXMLFirmado,'')='';", connection, transaction);
            command.Parameters.AddWithValue("@FacturaElectronicaId", facturaElectronicaId);
            command.Parameters.AddWithValue("@RutaXMLFirmado", rutaXmlFirmado);
            command.Parameters.AddWithValue("@Hash", hash);
            if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("El documento fiscal cambio durante la firma.");
            // The audit entry is written inside the transaction, so it commits or rolls back
            // together with the update.
            SecurityAuthorization.RecordChange(connection, transaction, "FacturacionElectronica", "Firmar", facturaElectronicaId.ToString(), $"Documento firmado. SHA256={hash}; certificado={certificado.Thumbprint}.");
            transaction.Commit();
            // The log is written after the commit, outside the transaction.
            _configurationService.RegistrarLog(facturaElectronicaId, "Firma/sello fiscal", "OK", "Archivo fiscal firmado/sellado correctamente con certificado " + certificado.Thumbprint + ".", rutaXmlFirmado);
            return new FiscalSigningResultModel { Exitoso = true, FacturaElectronicaId = facturaElectronicaId, RutaXmlOriginal = rutaXmlOriginal, RutaXmlFirmado = rutaXmlFirmado, CertificadoSubject = certificado.Subject, CertificadoThumbprint = certificado.Thumbprint ?? "", CertificadoVence = certificado.NotAfter, Mensaje = "Archivo fiscal firmado/sellado correctamente. Pendiente impresión o entrega física." };
        }

        /// <summary>
        /// Protected references are loaded through the configuration service for the current
        /// session. Any other path is read as raw PFX bytes and opened with the password.
        /// </summary>
        public static X509Certificate2 CargarCertificado(string rutaCertificado, string password)
        {
            if (string.IsNullOrWhiteSpace(rutaCertificado)) throw new ArgumentException("Indique el archivo del certificado digital.");
            if (ProtectedFiscalCertificateStore.IsReference(rutaCertificado)) return new DgiiFiscalConfigurationService().LoadManagedCertificateForCurrentSession(rutaCertificado);
            using var lease = WindowsFileReadLease.Open(rutaCertificado, 4 * 1024 * 1024, null);
            var stream = lease.Stream;
            // The checked cast throws OverflowException if the stream length does not fit in an
            // int.
            var bytes = new byte[checked((int)stream.Length)];
            try
            {
                stream.ReadExactly(bytes);
                // EphemeralKeySet keeps the private key in memory instead of persisting it to a
                // key store. The finally block zeroes the PFX bytes whether loading succeeds or
                // fails.
                return new X509Certificate2(bytes, password, X509KeyStorageFlags.EphemeralKeySet);
            }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }

        /// <summary>
        /// Returns the XML path, the company RNC and the NCF. A row comes back only if the sale is
        /// not annulled, the sale's branch equals the caller's branch and is active, and the user
        /// belongs to that company or is a master account.
        /// </summary>
        private static (string RutaXml, string Issuer, string Ncf) ReadAuthorizedDocument(SqlConnection connection, SqlTransaction transaction, long id, int actor, int branch)
        {
            if (id <= 0 || branch <= 0) throw new ArgumentException("Seleccione un documento de su sucursal.");
            using var command = new SqlCommand(@"SELECT ISNULL(fe.RutaXML,''),ISNULL(e.RNC,''),ISNULL(fe.NCF,''),ISNULL(fe.RutaXMLFirmado,'')
FROM dbo.FacturasElectronicas fe WITH(UPDLOCK,HOLDLOCK)
JOIN dbo.Ventas v WITH(HOLDLOCK) ON v.VentaId=fe.VentaId AND v.Estado<>'Anulada'
JOIN dbo.Sucursales s WITH(HOLDLOCK) ON s.SucursalId=v.SucursalId AND s.Activo=1
JOIN dbo.Empresas e WITH(HOLDLOCK) ON e.EmpresaId=s.EmpresaId
JOIN dbo.Usuarios u WITH(HOLDLOCK) ON u.UsuarioId=@Actor
WHERE fe.FacturaElectronicaId=@Id AND v.SucursalId=@Branch
  AND (u.EmpresaId=s.EmpresaId OR u.EsCuentaMaestra=1);", connection, transaction);
            command.Parameters.AddWithValue("@Id", id);
            command.Parameters.AddWithValue("@Actor", actor);
            command.Parameters.AddWithValue("@Branch", branch);
            using var reader = command.ExecuteReader();
            // Reports no row as unauthorized; a missing id and a document outside the user's
            // company or branch look the same.
            if (!reader.Read()) throw new UnauthorizedAccessException("El documento no esta disponible en su empresa y sucursal.");
            // The signed path is read only to refuse re-signing; it is not returned.
            if (reader.GetString(3).Length > 0) throw new InvalidOperationException("El documento ya tiene una firma registrada. No se reemplazo.");
            return (reader.GetString(0), reader.GetString(1), reader.GetString(2));
        }

        /// <summary>
        /// Compares the live session against the values captured at the start, then runs the
        /// "Administrar" permission check for "FacturacionElectronica" inside the same transaction.
        /// </summary>
        private static void RequireSession(SqlConnection connection, SqlTransaction transaction, long generation, int actor, int branch)
        {
            if (!SessionService.IsCurrent(generation) || SessionService.UsuarioId != actor || SessionService.SucursalId != branch) throw new UnauthorizedAccessException("La sesion cambio durante la firma fiscal.");
            ReturnWorkflowService.Require(connection, transaction, "FacturacionElectronica", "Administrar");
        }
        /// <summary>
        /// Keeps only ASCII digits, e.g. "RNC 1-31-00000-1" becomes "131000001".
        /// </summary>
        private static string Digits(string value) => new(value.Where(char.IsAsciiDigit).ToArray());

        /// <summary>
        /// For example "C:\fe\E310001.xml" becomes "C:\fe\E310001_firmado_&lt;32 hex
        /// digits&gt;.xml". GetDirectoryName returns null for a root path, in which case the file
        /// goes to My Documents.
        /// </summary>
        private static string CrearRutaFirmada(string rutaXml)
        {
            var carpeta = Path.GetDirectoryName(rutaXml);
            if (carpeta == null)
                carpeta = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            var nombreBase = Path.GetFileNameWithoutExtension(rutaXml);
            var nuevoNombre = $"{nombreBase}_firmado_{Guid.NewGuid():N}.xml";
            return Path.Combine(carpeta, nuevoNombre);
        }

        /// <summary>
        /// Owns the open output stream and directory lease. Dispose closes the output first and
        /// still releases the directory if that throws.
        /// </summary>
        private sealed class PreparedSignature : IDisposable
        {
            private readonly FileStream _output; private readonly SELNOLIA.Security.WindowsFileReadLease _directory;
            public PreparedSignature(FileStream output, SELNOLIA.Security.WindowsFileReadLease directory, string hash) { _output = output; _directory = directory; Hash = hash; }
            public string Hash { get; }
            public void Dispose() { try { _output.Dispose(); } finally { _directory.Dispose(); } }
        }

        private static PreparedSignature FirmarXml(string rutaXmlOriginal, string rutaXmlFirmado, X509Certificate2 certificado, string issuerTaxId, string ncf, string expectedXml)
        {
            // PreserveWhitespace keeps the document text as loaded, so the digest covers it
            // unchanged; a null resolver stops external resources from being fetched.
            var xmlDoc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            using var lease = WindowsFileReadLease.Open(rutaXmlOriginal, 8 * 1024 * 1024, ".xml");
            var input = lease.Stream;
            // DTDs are refused, and documents over 8 Mi characters fail to load.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8 * 1024 * 1024 };
            using (var reader = XmlReader.Create(input, settings))
            {
                xmlDoc.Load(reader);
            }

            if (xmlDoc.DocumentElement == null)
                throw new InvalidOperationException("El archivo fiscal no contiene elemento raíz.");

            // Any XML-DSig Signature element anywhere in the document blocks signing.
            var firmasExistentes = xmlDoc.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");
            if (firmasExistentes.Count > 0)
                throw new InvalidOperationException("El archivo fiscal ya contiene una firma digital.");
            // local-name() matches these elements in any namespace; exactly one of each must
            // exist, and both must match the authorized sale.
            var issuerNodes = xmlDoc.SelectNodes("//*[local-name()='RNCEmisor']");
            var ncfNodes = xmlDoc.SelectNodes("//*[local-name()='eNCF']");
            if (issuerNodes == null || issuerNodes.Count != 1 || ncfNodes == null || ncfNodes.Count != 1 || Digits(issuerNodes[0]!.InnerText) != issuerTaxId || !string.Equals(ncfNodes[0]!.InnerText.Trim(), ncf.Trim(), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("El XML no corresponde al emisor y comprobante de la venta autorizada.");
            // Parsing with default options drops insignificant whitespace, so only differences in
            // elements, attributes and text make the file fail this comparison against the
            // regenerated XML.
            if (!XNode.DeepEquals(XDocument.Parse(xmlDoc.OuterXml).Root, XDocument.Parse(expectedXml).Root)) throw new InvalidDataException("El XML no coincide con los datos actuales de la venta. Genere nuevamente el documento antes de firmarlo.");

            // GetRSAPrivateKey returns null when the key is not RSA, for example an ECDSA
            // certificate.
            using var privateKey = certificado.GetRSAPrivateKey();
            if (privateKey == null)
                throw new InvalidOperationException("El certificado debe contener una llave privada RSA para firmar el archivo fiscal.");

            var signedXml = new SignedXml(xmlDoc) { SigningKey = privateKey };

            // An empty Uri references the whole document. The enveloped transform leaves the
            // signature out of its own digest, and C14N canonicalizes the content before hashing.
            var reference = new Reference
            {
                Uri = "",
                DigestMethod = SignedXml.XmlDsigSHA256Url
            };

            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigC14NTransform());
            signedXml.AddReference(reference);

            if (signedXml.SignedInfo == null)
                throw new InvalidOperationException("No fue posible preparar la información de firma del archivo fiscal.");
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;

            var keyInfo = new KeyInfo();
            // Embeds the signing certificate so a verifier can get the public key from the
            // signature itself.
            keyInfo.AddClause(new KeyInfoX509Data(certificado));
            signedXml.KeyInfo = keyInfo;

            signedXml.ComputeSignature();

            var signature = signedXml.GetXml();
            // The signature is appended as the last child of the root element.
            xmlDoc.DocumentElement!.AppendChild(xmlDoc.ImportNode(signature, true));

            // The directory lease is opened before the file is created and is held until
            // PreparedSignature is disposed.
            var directory = SELNOLIA.Security.WindowsFileReadLease.OpenDirectory(Path.GetDirectoryName(rutaXmlFirmado));
            FileStream? output = null;
            try
            {
                // CreateNew throws if the file already exists; WriteThrough and Flush(true) push
                // the bytes to disk before they are hashed.
                output = new FileStream(rutaXmlFirmado, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.WriteThrough);
                xmlDoc.Save(output);
                output.Flush(true);
                // Rewinds so the hash covers exactly the bytes written, returned as uppercase hex.
                output.Position = 0;
                return new PreparedSignature(output, directory, Convert.ToHexString(SHA256.HashData(output)));
            }
            catch
            {
                // On any failure both handles are released before the exception is rethrown.
                output?.Dispose();
                directory.Dispose();
                throw;
            }
        }
    }
}
