/*
 * Produces an attached CAdES-BES signature. The file is hashed, and a set of signed attributes
 * carrying that hash, the signing time and a reference to the signer certificate is DER-encoded.
 * The device signs the hash of those exact bytes, and everything is wrapped in a CMS SignedData
 * ContentInfo that also embeds the file and the certificate. The certificate's key type (ECC or
 * RSA) and CertificateHelper's preference select SHA-256 or SHA-384 once, and that flag is passed
 * to every later step so digests, certificate reference, signature and algorithm identifiers
 * agree. ECC keys can be used only through PKCS#11 devices.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Quadatro.SignerLibrary.Helper;
using Quadatro.SignerLibrary.Models;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using IssuerAndSerialNumber = Org.BouncyCastle.Asn1.Cms.IssuerAndSerialNumber;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Quadatro.SignerLibrary.Services
{
    /// <summary>
    /// PKCS#12 ve HSM kartları ile CAdES-BES imzalama işlemi yapar
    /// </summary>
    public class CAdESSigner
    {
        /// <summary>
        /// Used only on the PKCS#11 path of SignHashAsync; other devices sign through the private
        /// key attached to the certificate.
        /// </summary>
        private readonly ISignatureDeviceService _deviceService;
        /// <summary>
        /// Optional; every log call is null-checked, so the signer works without a logger.
        /// </summary>
        private readonly ISimpleLogger<CAdESSigner> _logger;

        /// <summary>
        /// The device service is stored without a null check and is first dereferenced only when a
        /// PKCS#11 device signs.
        /// </summary>
        public CAdESSigner(ISignatureDeviceService deviceService, ISimpleLogger<CAdESSigner> logger = null)
        {
            _deviceService = deviceService;
            _logger = logger;
        }

        /// <summary>
        /// Dosyayı CAdES-BES formatında imzalar
        /// </summary>
        public async Task<byte[]> SignFileAsync(byte[] fileContent, DeviceInfo deviceInfo, string pin, SignRequest request)
        {
            // Parameter validation
            if (fileContent == null || fileContent.Length == 0)
                throw new ArgumentException("Dosya içeriği boş olamaz", nameof(fileContent));
            
            // These checks run before the try block, so argument errors reach the caller without
            // being logged by the catch below.
            if (deviceInfo == null)
                throw new ArgumentNullException(nameof(deviceInfo));
                
            if (string.IsNullOrEmpty(pin))
                throw new ArgumentException("PIN kodu gerekli", nameof(pin));
            if (_logger != null)
            {
                _logger.LogInformation("CAdES-BES imzalama başlatılıyor: Dosya boyutu={Size} bytes",
                    fileContent.Length);
            }

            // Any failure from here on is logged and rethrown unchanged, so callers still see the
            // original exception type.
            try
            {
                // Get certificate from device (await the Task result)
                X509Certificate2 cert = await GetCertificateAsync(deviceInfo, pin);
                // GetCertificateAsync yields null when no store certificate matches the device
                // name or the DeviceInfo holds no raw certificate data.
                if (cert == null)
                    throw new CryptographicException("Sertifika alınamadı");

                // Validate certificate
                ValidateCertificate(cert);

                // 1. Kartın tipini belirle (ECC veya RSA)
                bool isECC = CertificateHelper.IsEccCertificate(cert);
                // For RSA certificates the size stays 0; it is only an input to the hash choice
                // and a value for logging.
                int eccKeySize = isECC ? CertificateHelper.GetEccKeySize(cert) : 0;
                
                // Hangi hash algoritmasını kullanacağımızı belirle
                bool useSha384 = CertificateHelper.IsSha384Preferred(cert, isECC, eccKeySize);
                // The label is used only for logging; every later step branches on useSha384
                // itself.
                string hashAlgorithmName = useSha384 ? "SHA-384" : "SHA-256";

                if (_logger != null)
                {
                    _logger.LogInformation("Kart tipi: {Type}, IsECC: {IsECC}, KeySize: {KeySize}, Hash: {Hash}",
                        isECC ? "ECC" : "RSA", isECC, eccKeySize, hashAlgorithmName);
                }

                // 2. Content hash hesapla
                byte[] contentHash = ComputeHash(fileContent, useSha384);

                // 3. Signed attributes oluştur
                var bcCert = DotNetUtilities.FromX509Certificate(cert);
                // The signed attributes contain the current time, so they are encoded once here
                // and these same bytes are both hashed for signing and embedded in the SignerInfo;
                // encoding them a second time could produce bytes the signature does not cover.
                byte[] signedAttrsBytes = CreateSignedAttributesBytes(contentHash, useSha384, bcCert);

                // Signed attributes hash'i imzala
                byte[] attrsHash = ComputeHash(signedAttrsBytes, useSha384);
                // When signed attributes are present, CMS signs the digest of their DER SET
                // encoding, not the file; the file hash reaches the signature only through the
                // messageDigest attribute.
                byte[] signature = await SignHashAsync(attrsHash, deviceInfo, pin, cert, useSha384, isECC);

                // 5. CMS yapısını oluştur
                byte[] cmsData = BuildCmsSignedData(fileContent, bcCert, signature, signedAttrsBytes, useSha384, isECC);

                if (_logger != null)
                {
                    _logger.LogInformation("CAdES-BES imzalama başarılı: {Size} bytes", cmsData.Length);
                }

                return cmsData;
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogError(ex, "CAdES imzalama hatası: {Error}", ex.Message);
                }
                // A bare throw keeps the original stack trace after logging.
                throw;
            }
        }

        /// <summary>
        /// Hash'i HSM/Kart ile imzalar
        /// </summary>
        private async Task<byte[]> SignHashAsync(byte[] hash, DeviceInfo deviceInfo, string pin, X509Certificate2 cert, bool useSha384, bool isECC)
        {
            // ECC keys outside PKCS#11 are rejected before any device access, because the
            // non-PKCS#11 branch below can only obtain an RSA key.
            if (deviceInfo.Type != "PKCS#11" && isECC)
            {
                throw new NotSupportedException("Windows CNG üzerinden ECC anahtarlarla imzalama desteklenmiyor. PKCS#11 sürücüsünü kullanın.");
            }

            // PKCS#11 ile imzalama
            if (deviceInfo.Type == "PKCS#11")
            {
                byte[] dataToSign;
                // Both key types are sent in "RAW" mode, so any structure the signature scheme
                // needs around the hash is prepared here rather than by the device service.
                if (isECC)
                {
                    // ECC kartlar için ham hash gönderilir
                    dataToSign = hash;
                }
                else
                {
                    // RSA kartlar için DigestInfo hazırlanır
                    dataToSign = CreateDigestInfo(hash, useSha384 ? "SHA384" : "SHA256");
                }

                byte[] rawSignature = await _deviceService.SignDataAsync(dataToSign, deviceInfo, pin, "RAW");
                
                // The raw result is treated as r followed by s in equal halves; CMS carries ECDSA
                // signatures as a DER SEQUENCE of two INTEGERs, so it is re-encoded, while RSA
                // results are embedded as returned.
                if (isECC)
                {
                    // Raw ECC signature -> DER ECC signature
                    return ConvertEccRawToDer(rawSignature);
                }

                return rawSignature;
            }
            else
            {
                // PKCS#12 ile imzalama
                // The RSA key may be held by a CSP or by a CNG key storage provider.
                RSA rsa = cert.GetRSAPrivateKey();
                // GetRSAPrivateKey yields null when the certificate carries no RSA private key.
                if (rsa == null)
                    throw new CryptographicException("RSA private key alınamadı");

                // SignHash takes the digest algorithm and builds the PKCS#1 DigestInfo itself, so
                // the hash is not wrapped here as it is for PKCS#11.
                return rsa.SignHash(hash, useSha384 ? HashAlgorithmName.SHA384 : HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }


        /// <summary>
        /// Hash hesaplar
        /// </summary>
        private byte[] ComputeHash(byte[] data, bool useSha384)
        {
            // Only two digests exist here: useSha384 false always means SHA-256. Each call creates
            // and disposes its own hash object.
            if (useSha384)
            {
                using (var sha = SHA384.Create())
                {
                    return sha.ComputeHash(data);
                }
            }
            else
            {
                using (var sha = SHA256.Create())
                {
                    return sha.ComputeHash(data);
                }
            }
        }

        /// <summary>
        /// Signed attributes oluşturur
        /// </summary>
        private byte[] CreateSignedAttributesBytes(byte[] contentHash, bool useSha384, X509Certificate cert)
        {
            // Builds four signed attributes: content type data (matching the encapsulated
            // content), the file's message digest, the signing time and signing-certificate-v2.
            // Returns the DER encoding of the SET holding them, which is exactly the input to the
            // signature hash.
            Asn1EncodableVector attributes = new Asn1EncodableVector();

            // Content-Type attribute
            attributes.Add(new Attribute(
                PkcsObjectIdentifiers.Pkcs9AtContentType,
                new DerSet(PkcsObjectIdentifiers.Data)));

            // Message-Digest attribute
            attributes.Add(new Attribute(
                PkcsObjectIdentifiers.Pkcs9AtMessageDigest,
                new DerSet(new DerOctetString(contentHash))));

            // Signing-Time attribute
            attributes.Add(new Attribute(
                PkcsObjectIdentifiers.Pkcs9AtSigningTime,
                new DerSet(new DerUtcTime(DateTime.UtcNow))));

            // The certificate is hashed over its full DER encoding with the same algorithm as the
            // content, which the ESSCertIDv2 built below must declare explicitly for SHA-384 and
            // by default for SHA-256.
            byte[] certHash = ComputeHash(cert.GetEncoded(), useSha384);

            // ESS-Signing-Certificate-V2 attribute
            var signingCertAttr = BuildSigningCertificateAttribute(certHash, cert, useSha384);
            attributes.Add(signingCertAttr);

            DerSet signedAttrs = new DerSet(attributes);
            return signedAttrs.GetEncoded();
        }

        /// <summary>
        /// ESS-Signing-Certificate-V2 attribute oluşturur
        /// </summary>
        private Attribute BuildSigningCertificateAttribute(byte[] certHash, X509Certificate cert, bool useSha384)
        {
            // Besides the hash, the certificate is identified by its issuer name, as a single
            // directory-name GeneralName, and its serial number.
            DerOctetString certHashOctet = new DerOctetString(certHash);
            IssuerSerial issuerSerial = new IssuerSerial(
                new GeneralNames(new GeneralName(cert.IssuerDN)),
                new DerInteger(cert.SerialNumber));

            Asn1Encodable essCert;
            DerObjectIdentifier oid;

            // With SHA-384 the V2 form must name the hash algorithm explicitly; with SHA-256, the
            // V2 default, the ESSCertIDv2 leaves it out and holds only the hash and issuer/serial.
            if (useSha384)
            {
                AlgorithmIdentifier sha384Algid = new AlgorithmIdentifier(
                    new DerObjectIdentifier(CryptoConstants.Oids.HashOidSha384));

                essCert = new DerSequence(sha384Algid, certHashOctet, issuerSerial);
                oid = PkcsObjectIdentifiers.IdAASigningCertificateV2;
            }
            else
            {
                essCert = new DerSequence(certHashOctet, issuerSerial);
                oid = PkcsObjectIdentifiers.IdAASigningCertificateV2;
            }

            // The ESSCertIDv2 is placed in the certs SEQUENCE OF, which is wrapped in the
            // SigningCertificateV2 SEQUENCE with no policies field; the attribute value is a SET
            // holding that single structure.
            DerSequence certs = new DerSequence(new DerSequence(essCert));
            return new Attribute(oid, new DerSet(certs));
        }

        /// <summary>
        /// CMS SignedData yapısı oluşturur
        /// </summary>
        private byte[] BuildCmsSignedData(
            byte[] content,
            X509Certificate cert,
            byte[] signature,
            byte[] signedAttrsBytes,
            bool useSha384,
            bool isECC)
        {
            // This identifier is used both in the SignedData digestAlgorithms set and in the
            // SignerInfo, and must match the hash used for contentHash and attrsHash.
            DerObjectIdentifier digestAlgOid = useSha384 ?
                new DerObjectIdentifier(CryptoConstants.Oids.HashOidSha384) :
                new DerObjectIdentifier(CryptoConstants.Oids.HashOidSha256);

            string sigOidStr;
            // Key type and hash together select one of four signature algorithm identifiers from
            // CryptoConstants; the choice must agree with how SignHashAsync produced the
            // signature.
            if (isECC)
            {
                sigOidStr = useSha384 ? CryptoConstants.Oids.SigAlgorithmEcdsaSha384 : CryptoConstants.Oids.SigAlgorithmEcdsaSha256;
            }
            else
            {
                sigOidStr = useSha384 ? CryptoConstants.Oids.SigAlgorithmRsaSha384 : CryptoConstants.Oids.SigAlgorithmRsaSha256;
            }

            DerObjectIdentifier signatureAlgOid = new DerObjectIdentifier(sigOidStr);
            DerObjectIdentifier dataOid = PkcsObjectIdentifiers.Data;

            DerOctetString contentOctet = new DerOctetString(content);
            // The file bytes are embedded as an explicit [0] OCTET STRING under the data type, so
            // the signature is attached and a verifier needs no separate file.
            DerSequence encapsulatedContent = new DerSequence(dataOid, new DerTaggedObject(0, contentOctet));

            DerSet digestAlgSet = new DerSet(new AlgorithmIdentifier(digestAlgOid));

            // The certificate is re-parsed from its DER encoding so that it can be placed as an
            // ASN.1 object in the certificates field.
            DerSequence certSeq = new DerSequence(Asn1Object.FromByteArray(cert.GetEncoded()));
            // SignerInfo version 1 goes with identifying the signer by issuer and serial number,
            // as the next line does.
            DerInteger version = new DerInteger(1);

            IssuerAndSerialNumber signerIdentifier = new IssuerAndSerialNumber(cert.IssuerDN, cert.SerialNumber);

            AlgorithmIdentifier digestAlgId = new AlgorithmIdentifier(digestAlgOid);
            // The attribute bytes are parsed back into a SET and given implicit [0], the context
            // tag CMS uses for signedAttrs; the content is unchanged, and a verifier restores the
            // SET tag to rebuild the signed input.
            DerTaggedObject signedAttrs = new DerTaggedObject(false, 0, Asn1Set.GetInstance(signedAttrsBytes));
            AlgorithmIdentifier signatureAlgId = new AlgorithmIdentifier(signatureAlgOid);
            DerOctetString signatureOctet = new DerOctetString(signature);
            // Field order follows the CMS SignerInfo: version, sid, digestAlgorithm, signedAttrs,
            // signatureAlgorithm, signature; no unsigned attributes are added.
            DerSequence signerInfo = new DerSequence(version, signerIdentifier, digestAlgId, signedAttrs, signatureAlgId, signatureOctet);
            DerSet signerInfos = new DerSet(signerInfo);

            // SignedData version 1 fits plain data content, X.509 certificates only and a version
            // 1 SignerInfo.
            DerInteger vers = new DerInteger(1);
            // The certificates field is implicit [0] over certSeq, so it holds the certificate
            // itself.
            DerSequence signedData = new DerSequence(vers, digestAlgSet, encapsulatedContent, new DerTaggedObject(false, 0, certSeq), signerInfos);
            DerObjectIdentifier contentType = PkcsObjectIdentifiers.SignedData;
            // The ContentInfo pairs the signedData type with SignedData under explicit [0]; its
            // DER encoding is the value SignFileAsync returns.
            DerSequence contentInfo = new DerSequence(contentType, new DerTaggedObject(0, signedData));

            return contentInfo.GetEncoded();
        }

        /// <summary>
        /// Builds the DigestInfo for the PKCS#11 RSA path by placing a fixed prefix for the named
        /// algorithm in front of the hash. The hash must come from the named algorithm;
        /// SignHashAsync ensures this by deriving both from useSha384.
        /// </summary>
        private byte[] CreateDigestInfo(byte[] hash, string hashAlgorithm)
        {
            byte[] prefix;
            // Only the exact string "SHA384" selects the first prefix; any other value, "SHA-384"
            // included, falls to the second.
            if (hashAlgorithm == "SHA384")
            {
                prefix = new byte[] { 0x30, 0x41, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02, 0x05, 0x00, 0x04, 0x30 };
            }
            else
            {
                prefix = new byte[] { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };
            }

            // The result is prefix then hash; for example a 32-byte digest behind the 19-byte
            // prefix gives 51 bytes.
            byte[] digestInfo = new byte[prefix.Length + hash.Length];
            Buffer.BlockCopy(prefix, 0, digestInfo, 0, prefix.Length);
            Buffer.BlockCopy(hash, 0, digestInfo, prefix.Length, hash.Length);
            return digestInfo;
        }

        /// <summary>
        /// Splits a raw signature into two equal halves and wraps their INTEGER encodings in a DER
        /// SEQUENCE. For 64 raw bytes each half is 32 bytes; if both start with a set top bit, each
        /// encodes to 35 bytes, the sequence content is 70 and the output 72 bytes.
        /// </summary>
        private byte[] ConvertEccRawToDer(byte[] rawSignature)
        {
            int halfLength = rawSignature.Length / 2;
            byte[] r = new byte[halfLength];
            byte[] s = new byte[halfLength];
            Buffer.BlockCopy(rawSignature, 0, r, 0, halfLength);
            Buffer.BlockCopy(rawSignature, halfLength, s, 0, halfLength);

            byte[] encR = EncodeInteger(r);
            byte[] encS = EncodeInteger(s);

            // The content length decides the length form: with 48-byte halves, both padded, 51 +
            // 51 = 102 still fits in one byte, while 66-byte halves can exceed 127 and need the
            // 0x81 form.
            int seqLength = encR.Length + encS.Length;
            byte[] seqLengthBytes = GetLengthBytes(seqLength);

            // The buffer is tag byte plus length bytes plus content, and the copies below fill it
            // in that order with no gaps.
            byte[] der = new byte[1 + seqLengthBytes.Length + seqLength];
            int offset = 0;
            der[offset++] = 0x30;
            Buffer.BlockCopy(seqLengthBytes, 0, der, offset, seqLengthBytes.Length);
            offset += seqLengthBytes.Length;
            Buffer.BlockCopy(encR, 0, der, offset, encR.Length);
            offset += encR.Length;
            Buffer.BlockCopy(encS, 0, der, offset, encS.Length);

            return der;
        }

        /// <summary>
        /// Encodes an unsigned big-endian value as a DER INTEGER: leading zero bytes are removed
        /// for a minimal encoding, and one 0x00 is put back when the first remaining byte has its
        /// top bit set, since DER integers are signed and would otherwise read as negative.
        /// </summary>
        private byte[] EncodeInteger(byte[] value)
        {
            int offset = 0;
            while (offset < value.Length && value[offset] == 0) offset++;
            // An all-zero value still needs one content byte, so it becomes INTEGER 0.
            if (offset == value.Length) return new byte[] { 0x02, 0x01, 0x00 };

            byte[] trimmed = new byte[value.Length - offset];
            Buffer.BlockCopy(value, offset, trimmed, 0, trimmed.Length);

            // Example: 32 bytes starting 00 9A trim to 31 bytes starting 9A; its top bit is set,
            // so the content is 32 bytes and the output begins 02 20 00 9A, followed by the other
            // 30 bytes.
            bool needsPadding = (trimmed[0] & 0x80) != 0;
            int contentLength = trimmed.Length + (needsPadding ? 1 : 0);
            byte[] lengthBytes = GetLengthBytes(contentLength);

            byte[] encoded = new byte[1 + lengthBytes.Length + contentLength];
            int pos = 0;
            encoded[pos++] = 0x02;
            Buffer.BlockCopy(lengthBytes, 0, encoded, pos, lengthBytes.Length);
            pos += lengthBytes.Length;
            if (needsPadding) encoded[pos++] = 0x00;
            Buffer.BlockCopy(trimmed, 0, encoded, pos, trimmed.Length);

            return encoded;
        }

        /// <summary>
        /// Writes a DER length: below 128 as one byte, otherwise 0x81 or 0x82 followed by one or
        /// two length bytes; for example, 200 gives 81 C8 and 300 gives 82 01 2C.
        /// </summary>
        private byte[] GetLengthBytes(int length)
        {
            if (length < 0x80) return new byte[] { (byte)length };
            if (length < 0x100) return new byte[] { 0x81, (byte)length };
            return new byte[] { 0x82, (byte)(length >> 8), (byte)(length & 0xFF) };
        }

        /// <summary>
        /// Sertifikayı doğrular
        /// </summary>
        private void ValidateCertificate(X509Certificate2 cert)
        {
            // NotBefore and NotAfter are reported in local time, so they are compared with
            // DateTime.Now.
            if (DateTime.Now < cert.NotBefore)
                throw new CryptographicException($"Sertifika henüz geçerli değil: {cert.NotBefore:yyyy-MM-dd}");

            if (DateTime.Now > cert.NotAfter)
                throw new CryptographicException($"Sertifika süresi dolmuş: {cert.NotAfter:yyyy-MM-dd}");
        }

        /// <summary>
        /// Device'tan sertifika alır
        /// </summary>
        private Task<X509Certificate2> GetCertificateAsync(DeviceInfo deviceInfo, string pin)
        {
            // For "WindowsCNG", the certificate is the first one in the current user's personal
            // store whose subject distinguished name equals deviceInfo.Name exactly and that has a
            // private key; null if none matches.
            if (deviceInfo.Type == "WindowsCNG")
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                try
                {
                    store.Open(OpenFlags.ReadOnly);
                    X509Certificate2 cert = store.Certificates.Cast<X509Certificate2>()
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
                // Other device types rely on the certificate already read into DeviceInfo; absent
                // raw data yields null. A PKCS#12 file opens with the PIN and brings its private key.
                return Task.FromResult(new X509Certificate2(deviceInfo.Certificate.RawData, pin));
            }
            // Reached when a non-Windows device carries no certificate or raw data; SignFileAsync
            // turns this null into a CryptographicException.
            return Task.FromResult<X509Certificate2>(null);
        }
    }
}
