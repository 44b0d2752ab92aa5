using System;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography.Xml;
using System.IO;
using Quadatro.SignerLibrary.Helper;
using Quadatro.SignerLibrary.Models;

namespace Quadatro.SignerLibrary.Services
{
    /// <summary>
    /// XAdES (XML Advanced Electronic Signature) XmlDsig Enveloping imzalama servisi
    /// <Object> üzerine imza (Reference URI="#tbsObject")
    /// </summary>
    public class XAdESSigner
    {
        private readonly ISignatureDeviceService _deviceService;
        private readonly ISimpleLogger<XAdESSigner> _logger;

        // XAdES namespace'leri
        private const string DS_NS = CryptoConstants.XmlDsigUris.DsNamespace;
        private const string XADES_NS = CryptoConstants.XmlDsigUris.XadesV132Namespace;

        /// <summary>
        /// Constructor
        /// </summary>
        public XAdESSigner(
            ISignatureDeviceService deviceService = null, 
            ISimpleLogger<XAdESSigner> logger = null,
            CertificateService certificateService = null)
        {
            // The logger may be null; every log call below checks it first.
            _logger = logger;
            
            // When no device service is supplied, a default one is built on a CertificateService
            // that can also be supplied.
            if (deviceService == null)
            {
                var certService = certificateService ?? new CertificateService(null);
                _deviceService = new SignatureDeviceService(null, certService);
            }
            else
            {
                _deviceService = deviceService;
            }
        }

        /// <summary>
        /// XAdES ENVELOPING imzalama
        /// Imza: <Signature> → <Object Id="tbsObject"> → Content (Base64)
        /// </summary>
        public async Task<byte[]> SignXmlEnvelopingAsync(byte[] xmlContent, DeviceInfo deviceInfo, string pin, SignRequest request)
        {
            if (xmlContent == null || xmlContent.Length == 0)
                throw new ArgumentException("XML içeriği boş olamaz", nameof(xmlContent));
            
            if (_logger != null)
            {
                _logger.LogInformation("XAdES ENVELOPING imzalama başlatılıyor");
            }

            try
            {
                // 1. Sertifika al ve validate et
                var cert = await GetCertificateAsync(deviceInfo, pin);
                if (cert == null)
                    throw new CryptographicException("Sertifika alınamadı");
                
                // Only the validity period is checked; an expired or not-yet-valid certificate
                // stops the signing before the card is used.
                ValidateCertificate(cert);

                // 2. Sertifika tipini tespit et (RSA mı ECC mi?)
                bool isECC = CertificateHelper.IsEccCertificate(cert);
                int eccKeySize = isECC ? CertificateHelper.GetEccKeySize(cert) : 0;
                
                // 3. Auto-select SHA size (SHA256 vs SHA384) and algorithms based on cert type
                bool useSha384 = CertificateHelper.IsSha384Preferred(cert, isECC, eccKeySize);
                string hashAlgorithmName = useSha384 ? "SHA-384" : "SHA-256";
                string digestMethodUri = useSha384 
                    ? CryptoConstants.XmlDsigUris.DigestSha384
                    : CryptoConstants.XmlDsigUris.DigestSha256;
                
                // SignatureMethod'u da sertifika tipine ve hash boyutuna göre belirle
                string signatureMethodUri;
                if (isECC)
                {
                    signatureMethodUri = useSha384 
                        ? CryptoConstants.XmlDsigUris.EcdsaSha384
                        : CryptoConstants.XmlDsigUris.EcdsaSha256;
                }
                else
                {
                    signatureMethodUri = useSha384
                        ? CryptoConstants.XmlDsigUris.RsaSha384
                        : CryptoConstants.XmlDsigUris.RsaSha256;
                }
                
                Console.WriteLine("Sertifika tipi: {0}, KeySize: {1}", isECC ? "ECC" : "RSA", eccKeySize);
                Console.WriteLine("Hash algoritması: {0}", hashAlgorithmName);
                Console.WriteLine("SignatureMethod: {0}", signatureMethodUri);

                // 4. ID'ler
                string signatureId = "TT-XAdES";
                string tbsObjectId = "tbsObject";
                string signedPropertiesId = "SignedProperties";

                // 5. Orijinal XML'i Base64'e çevir (tbsObject içine gömülecek)
                string base64Content = Convert.ToBase64String(xmlContent);

                // 6. tbsObject hash'ini hesapla (C14N normalize edilmiş)
                // tbsObject tam yapısı:
                // <ds:Object xmlns:ds="..." Id="tbsObject" Encoding="http://www.w3.org/2000/09/xmldsig#base64">BASE64</ds:Object>
                string tbsObjectForHash = $@"<ds:Object xmlns:ds=""{DS_NS}"" Id=""{tbsObjectId}"" Encoding=""http://www.w3.org/2000/09/xmldsig#base64"">{base64Content}</ds:Object>";
                string tbsObjectDigest = ComputeC14NHash(tbsObjectForHash, useSha384);
                Console.WriteLine("tbsObject DigestValue: {0}", tbsObjectDigest);

                // 7. Sertifika hash'ini hesapla (SHA256 veya SHA384)
                string certDigest = useSha384 
                    ? ComputeSha384Base64(cert.RawData) 
                    : ComputeSha256Base64(cert.RawData);

                // 8. IssuerName formatı düzelt (virgülden sonra boşluk yok)
                string issuerName = FormatIssuerName(cert.IssuerName.Name);

                // 9. SerialNumber decimal
                string serialNumber = GetSerialNumberAsDecimal(cert);

                // 10. SigningTime
                string signingTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

                // 11. SignedProperties hash'ini hesapla (digest için önce böyle formatıyla hesaplanır)
                string signedPropertiesForHash = $@"<xades:SignedProperties xmlns:ds=""{DS_NS}"" xmlns:xades=""{XADES_NS}"" Id=""{signedPropertiesId}""><xades:SignedSignatureProperties><xades:SigningTime>{signingTime}</xades:SigningTime><xades:SigningCertificate><xades:Cert><xades:CertDigest><ds:DigestMethod Algorithm=""{digestMethodUri}"" /><ds:DigestValue>{certDigest}</ds:DigestValue></xades:CertDigest><xades:IssuerSerial><ds:X509IssuerName>{EscapeXml(issuerName)}</ds:X509IssuerName><ds:X509SerialNumber>{serialNumber}</ds:X509SerialNumber></xades:IssuerSerial></xades:Cert></xades:SigningCertificate></xades:SignedSignatureProperties></xades:SignedProperties>";
                string signedPropertiesDigest = ComputeC14NHash(signedPropertiesForHash, useSha384);
                Console.WriteLine("SignedProperties DigestValue: {0}", signedPropertiesDigest);

                // 12. SignedInfo (imzalanacak) - tüm namespace'ler orijinal değer (ds:)
                string signedInfoXml = $@"<ds:SignedInfo xmlns:ds=""{DS_NS}""><ds:CanonicalizationMethod Algorithm=""http://www.w3.org/TR/2001/REC-xml-c14n-20010315"" /><ds:SignatureMethod Algorithm=""{signatureMethodUri}"" /><ds:Reference Id=""Reference-Id-{tbsObjectId}"" URI=""#{tbsObjectId}""><ds:DigestMethod Algorithm=""{digestMethodUri}"" /><ds:DigestValue>{tbsObjectDigest}</ds:DigestValue></ds:Reference><ds:Reference Id=""Reference-Id-{signedPropertiesId}"" Type=""http://uri.etsi.org/01903#SignedProperties"" URI=""#{signedPropertiesId}""><ds:DigestMethod Algorithm=""{digestMethodUri}"" /><ds:DigestValue>{signedPropertiesDigest}</ds:DigestValue></ds:Reference></ds:SignedInfo>";
                
                // 13. SignedInfo canonicalize et (C14N)
                string signedInfoC14N = Canonicalize(signedInfoXml);
                Console.WriteLine("SignedInfo C14N boyutu: {0}", signedInfoC14N.Length);

                // 14. SignedInfo'ya imza at
                byte[] signatureValue = await SignDataAsync(
                    Encoding.UTF8.GetBytes(signedInfoC14N),
                    deviceInfo,
                    pin,
                    cert,
                    useSha384,
                    isECC
                );

                // 15. Final XML oluştur (gerçek namespace prefix'leriyle)
                string signedXml = BuildFinalXml(
                    signatureId,
                    signedInfoXml,
                    signatureValue,
                    cert,
                    signedPropertiesId,
                    signingTime,
                    certDigest,
                    issuerName,
                    serialNumber,
                    tbsObjectId,
                    base64Content,
                    digestMethodUri
                );

                var result = Encoding.UTF8.GetBytes($@"<?xml version=""1.0"" encoding=""utf-8""?>{signedXml}");

                if (_logger != null)
                {
                    _logger.LogInformation("XAdES ENVELOPING imzalama başarılı: Boyut={Size}", result.Length);
                }

                return result;
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogError(ex, "XAdES ENVELOPING imzalama hatası: {Error}", ex.Message);
                }
                throw;
            }
        }

        /// <summary>
        /// Final Signature XML oluştur
        /// gerçek ds: ve xades: namespace prefix'leri kullanılır
        /// </summary>
        private string BuildFinalXml(
            string signatureId,
            string signedInfoXml,
            byte[] signatureValue,
            X509Certificate2 cert,
            string signedPropertiesId,
            string signingTime,
            string certDigest,
            string issuerName,
            string serialNumber,
            string tbsObjectId,
            string base64Content,
            string digestMethodUri)
        {
            string signatureValueBase64 = Convert.ToBase64String(signatureValue);
            string certBase64 = Convert.ToBase64String(cert.RawData);

            // SignedInfo'daki xmlns:ds kaldırılıp <ds:Signature> altında çağrılacak (çift xmlns önlemek için)
            string signedInfoWithoutNs = signedInfoXml.Replace($" xmlns:ds=\"{DS_NS}\"", "");

            var sb = new StringBuilder();
            
            // Signature başlangıcı
            sb.Append($@"<ds:Signature xmlns:ds=""{DS_NS}"" Id=""{signatureId}"">");
            
            // SignedInfo
            sb.Append(signedInfoWithoutNs);
            
            // SignatureValue
            sb.Append($@"<ds:SignatureValue Id=""SignatureValue_{Guid.NewGuid()}"">{FormatBase64(signatureValueBase64)}</ds:SignatureValue>");
            
            // KeyInfo
            sb.Append($@"<ds:KeyInfo><ds:X509Data><ds:X509Certificate>{FormatBase64(certBase64)}</ds:X509Certificate></ds:X509Data></ds:KeyInfo>");
            
            // Object 1 - QualifyingInfos (XAdES QualifyingProperties)
            sb.Append($@"<ds:Object Id=""QualifyingInfos"">");
            sb.Append($@"<xades:QualifyingProperties xmlns:xades=""{XADES_NS}"" Target=""#{signatureId}"">");
            // No namespace is declared here; ds and xades are inherited from the enclosing
            // elements, which matches the namespace context assumed when the digest was computed.
            sb.Append($@"<xades:SignedProperties Id=""{signedPropertiesId}"">");
            sb.Append("<xades:SignedSignatureProperties>");
            sb.Append($@"<xades:SigningTime>{signingTime}</xades:SigningTime>");
            sb.Append("<xades:SigningCertificate><xades:Cert><xades:CertDigest>");
            sb.Append($@"<ds:DigestMethod Algorithm=""{digestMethodUri}"" />");
            sb.Append($@"<ds:DigestValue>{certDigest}</ds:DigestValue>");
            sb.Append("</xades:CertDigest><xades:IssuerSerial>");
            sb.Append($@"<ds:X509IssuerName>{EscapeXml(issuerName)}</ds:X509IssuerName>");
            sb.Append($@"<ds:X509SerialNumber>{serialNumber}</ds:X509SerialNumber>");
            sb.Append("</xades:IssuerSerial></xades:Cert></xades:SigningCertificate>");
            sb.Append("</xades:SignedSignatureProperties></xades:SignedProperties>");
            sb.Append("</xades:QualifyingProperties></ds:Object>");
            
            // Object 2 - tbsObject (Encoding base64)
            sb.Append($@"<ds:Object Id=""{tbsObjectId}"" Encoding=""http://www.w3.org/2000/09/xmldsig#base64"">{base64Content}</ds:Object>");
            
            sb.Append("</ds:Signature>");
            return sb.ToString();
        }

        /// <summary>
        /// IssuerName formatını düzelt - virgülden sonra boşluk kaldırılır
        /// </summary>
        private string FormatIssuerName(string issuerName)
        {
            // This only removes ", " sequences; a comma that is inside a quoted attribute value is
            // changed too.
            return issuerName.Replace(", ", ",");
        }

        /// <summary>
        /// Seri numarasını hexadecimal -> decimal çevir
        /// </summary>
        private string GetSerialNumberAsDecimal(X509Certificate2 cert)
        {
            // Windows/PKCS#11 sertifikalarda SerialNumber Hex formatındadır
            string hexSerial = cert.SerialNumber;
            // BigInteger ile decimal'e çevir
            return BigInteger.Parse(hexSerial, System.Globalization.NumberStyles.HexNumber).ToString();
        }

        /// <summary>
        /// SHA256 ile base64 hash hesapla (certificate digest için)
        /// </summary>
        private string ComputeSha256Base64(byte[] data)
        {
            using (var sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(data);
                return Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// SHA384 ile base64 hash hesapla (certificate digest için)
        /// </summary>
        private string ComputeSha384Base64(byte[] data)
        {
            using (var sha384 = SHA384.Create())
            {
                byte[] hash = sha384.ComputeHash(data);
                return Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// C14N normalize edilmiş XML'in hash'ini hesapla (SHA256 veya SHA384)
        /// </summary>
        private string ComputeC14NHash(string xml, bool useSha384)
        {
            // C14N normalize et
            string normalized = Canonicalize(xml);
            byte[] data = Encoding.UTF8.GetBytes(normalized);
            
            // Hash hesapla
            if (useSha384)
            {
                using (var sha384 = SHA384.Create())
                {
                    byte[] hash = sha384.ComputeHash(data);
                    return Convert.ToBase64String(hash);
                }
            }
            else
            {
                using (var sha256 = SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(data);
                    return Convert.ToBase64String(hash);
                }
            }
        }

        /// <summary>
        /// XML Canonicalize (C14N 1.0) - XmlDocument manuel olarak okunarak
        /// </summary>
        private string Canonicalize(string xml)
        {
            var doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(xml);

            var transform = new XmlDsigC14NTransform();
            // The output is inclusive C14N 1.0 without comments, which matches the
            // CanonicalizationMethod URI written into SignedInfo.
            transform.LoadInput(doc);

            using (var stream = (Stream)transform.GetOutput(typeof(Stream)))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Base64 string'i satır uzunluğuna göre böl (.NET XmlDocument formatı uyumu)
        /// </summary>
        private string FormatBase64(string base64)
        {
            var sb = new StringBuilder();
            // The value is split into lines of 76 characters joined by "\n", so a 344-character
            // value becomes lines of 76, 76, 76, 76 and 40 characters.
            for (int i = 0; i < base64.Length; i += 76)
            {
                if (i > 0) sb.Append("\n");
                sb.Append(base64.Substring(i, Math.Min(76, base64.Length - i)));
            }
            return sb.ToString();
        }

        /// <summary>
        /// XML escape
        /// </summary>
        private string EscapeXml(string text)
        {
            return text.Replace("&", "&amp;")
                       .Replace("<", "&lt;")
                       .Replace(">", "&gt;")
                       .Replace("\"", "&quot;")
                       .Replace("'", "&apos;");
        }

        /// <summary>
        /// Genel dispatcher metodu: sertifika tipine (RSA/ECC) ve hash boyutuna (SHA256/384) göre PKCS#11 veya Windows sertifika deposu ile imzalar
        /// </summary>
        private async Task<byte[]> SignDataAsync(byte[] data, DeviceInfo deviceInfo, string pin, X509Certificate2 cert, bool useSha384, bool isECC)
        {
            // ECC anahtarları ile İşletim Sistemi üzerinden imzalama desteklenmediği için PKCS#11 şartı:
            if (deviceInfo.Type != "PKCS#11" && isECC)
            {
                throw new NotSupportedException("Windows CNG üzerinden ECC anahtarlarla imzalama şu an desteklenmiyor. Lütfen kartın PKCS#11 sürücüsünü (akisp11.dll vb.) kullanarak imzalama yapın.");
            }

            // 1. Veriyi hash'le (SHA256 veya SHA384)
            Console.WriteLine("İmzalanacak veri boyutu: {0} byte", data.Length);
            byte[] hash;
            if (useSha384)
            {
                using (var sha384 = SHA384.Create())
                {
                    hash = sha384.ComputeHash(data);
                }
            }
            else
            {
                using (var sha256 = SHA256.Create())
                {
                    hash = sha256.ComputeHash(data);
                }
            }
            // This logs only the first 32 hex characters, which is 16 bytes of the hash.
            Console.WriteLine("Hash ({0}): {1}...", useSha384 ? "SHA384" : "SHA256", BitConverter.ToString(hash).Replace("-", "").Substring(0, 32));

            if (deviceInfo.Type == "PKCS#11")
            {
                byte[] dataToSign;
                string pkcs11Mechanism = "RAW";

                if (isECC)
                {
                    // ECC için Hash doğrudan gönderilir
                    dataToSign = hash;
                }
                else
                {
                    // RSA için DigestInfo (RSASSA-PKCS1-v1_5) sarmalaması yapılır
                    dataToSign = CreateDigestInfo(hash, useSha384 ? "SHA384" : "SHA256");
                }

                // PKCS#11 cihazı RAW mekanizmasını kullanır (ECC'de hash prefix'siz, RSA'de DigestInfo prefix'li gönderilir)
                byte[] rawSignature = await _deviceService.SignDataAsync(dataToSign, deviceInfo, pin, pkcs11Mechanism);
                Console.WriteLine("PKCS#11 RAW imza boyutu: {0} byte", rawSignature.Length);
                
                // XML imzasında ECDSA değeri ham r || s olarak yazılır, DER'e çevrilmez; RSA
                // imzası da olduğu gibi döner.
                return rawSignature;
            }
            else
            {
                // Windows sertifika deposu (RSA kullanılır, ECC zaten üstteki if bloğuyla engellendi)
                // The RSA key may be held by a CSP or by a CNG key storage provider.
                var rsa = cert.GetRSAPrivateKey();
                if (rsa == null)
                    throw new CryptographicException("RSA private key alınamadı");

                return rsa.SignHash(hash, useSha384 ? HashAlgorithmName.SHA384 : HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        /// <summary>
        /// Hash'i ASN.1 DigestInfo formatına çevir
        /// </summary>
        private byte[] CreateDigestInfo(byte[] hash, string hashAlgorithm)
        {
            byte[] digestInfoPrefix;

            // Any name other than "SHA384" gets the SHA-256 prefix, so the hash length must match
            // the name that is passed.
            if (hashAlgorithm == "SHA384")
            {
                digestInfoPrefix = new byte[] {
                    0x30, 0x41, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86,
                    0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02, 0x05,
                    0x00, 0x04, 0x30
                };
            }
            else
            {
                digestInfoPrefix = new byte[] {
                    0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86,
                    0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05,
                    0x00, 0x04, 0x20
                };
            }

            byte[] result = new byte[digestInfoPrefix.Length + hash.Length];
            Buffer.BlockCopy(digestInfoPrefix, 0, result, 0, digestInfoPrefix.Length);
            Buffer.BlockCopy(hash, 0, result, digestInfoPrefix.Length, hash.Length);

            return result;
        }

        /// <summary>
        /// Sertifika validasyonu
        /// </summary>
        private void ValidateCertificate(X509Certificate2 cert)
        {
            // Local time is compared with the certificate's bounds; NotBefore and NotAfter are
            // also local-time values.
            if (DateTime.Now < cert.NotBefore)
                throw new CryptographicException($"Sertifika henüz geçerli değil: {cert.NotBefore:yyyy-MM-dd}");
            
            if (DateTime.Now > cert.NotAfter)
                throw new CryptographicException($"Sertifika süresi dolmuş: {cert.NotAfter:yyyy-MM-dd}");
        }

        /// <summary>
        /// Sertifika al (cihaz tipine göre)
        /// </summary>
        private Task<X509Certificate2> GetCertificateAsync(DeviceInfo deviceInfo, string pin)
        {
            // For WindowsCNG the certificate is found by an exact match on the subject name
            // against deviceInfo.Name; the first one that has a private key wins.
            if (deviceInfo.Type == "WindowsCNG")
            {
                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                try
                {
                    store.Open(OpenFlags.ReadOnly);
                    var cert = store.Certificates.Cast<X509Certificate2>()
                        .FirstOrDefault(c => c.SubjectName.Name == deviceInfo.Name && c.HasPrivateKey);
                    return Task.FromResult(cert);
                }
                finally
                {
                    store.Close();
                }
            }
            else if (deviceInfo.Certificate != null && deviceInfo.Certificate.RawData != null)
            {
                // Other device types carry the certificate in raw DER form, or a PKCS#12 file that
                // opens with the PIN; with none present, null is returned and the caller throws.
                return Task.FromResult(new X509Certificate2(deviceInfo.Certificate.RawData, pin));
            }
            return Task.FromResult<X509Certificate2>(null);
        }

        /// <summary>
        /// Eski XAdESSigner metodu (geriye dönük uyumluluk için — artık XmlDsig kullanıyor)
        /// </summary>
        public async Task<byte[]> SignXMLAsync(byte[] xmlContent, DeviceInfo deviceInfo, string pin, SignRequest request)
        {
            return await SignXmlEnvelopingAsync(xmlContent, deviceInfo, pin, request);
        }
    }
}
