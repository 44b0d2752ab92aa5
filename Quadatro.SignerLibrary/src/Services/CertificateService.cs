/*
 * Turns X.509 certificates into CertificateInfo records. It copies the certificate's basic fields,
 * then derives a Turkish ID number, a display name and a key type from the subject text and the
 * key, and finally fills the hash algorithm lists, whose default depends on the key type just set.
 * Lookups in the current user's personal store and in AtrDatabase produce the same record type.
 * Failures are absorbed: GetCertificateInfo and the store lookup log and return null, and each
 * extractor catches its own errors, so one unreadable field does not discard the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Quadatro.SignerLibrary.Helper;
using Quadatro.SignerLibrary.Models;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

namespace Quadatro.SignerLibrary.Services
{
    /// <summary>
    /// Sertifika servisi - sertifika okuma ve doğrulama
    /// </summary>
    public class CertificateService
    {
        /// <summary>
        /// Optional; every use is null-checked.
        /// </summary>
        private readonly ISimpleLogger<CertificateService> _logger;

        public CertificateService(ISimpleLogger<CertificateService> logger = null)
        {
            _logger = logger;
        }

        /// <summary>
        /// X509 sertifikadan CertificateInfo oluşturur
        /// </summary>
        public CertificateInfo GetCertificateInfo(X509Certificate2 cert)
        {
            // A null certificate gives null rather than an exception.
            if (cert == null) return null;

            try
            {
                var certInfo = new CertificateInfo
                {
                    Subject = cert.Subject,
                    Issuer = cert.Issuer,
                    SerialNumber = cert.SerialNumber,
                    Thumbprint = cert.Thumbprint,
                    ValidFrom = cert.NotBefore,
                    ValidTo = cert.NotAfter,
                    RawData = cert.RawData,
                    HasPrivateKey = cert.HasPrivateKey
                };

                // DetermineKeyType must run before SetSupportedHashAlgorithms, which reads KeyType
                // to pick the default hash.
                certInfo.TurkishIdNumber = ExtractTurkishIdNumber(cert);
                certInfo.FullName = ExtractFullName(cert.Subject);
                certInfo.KeyType = DetermineKeyType(cert);
                SetSupportedHashAlgorithms(certInfo);

                return certInfo;
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogError(ex, "Sertifika bilgisi çıkarma hatası: {Error}", ex.Message);
                }
                // Any exception while reading the certificate is logged and yields null, the same
                // result as a null certificate.
                return null;
            }
        }

        /// <summary>
        /// PC/SC reader'dan doğrudan sertifika okur (async)
        /// </summary>
        public Task<CertificateInfo> ReadCertificateFromPcscCardAsync(string readerName)
        {
            return Task.FromResult<CertificateInfo>(null);
        }

        /// <summary>
        /// PC/SC reader'dan doğrudan sertifika okur
        /// </summary>
        public CertificateInfo GetCertificateFromPcscReader(string readerName)
        {
            // Scans the current user's personal store for certificates with a private key and
            // returns the info of the first, in store order, from which an ID number could be
            // extracted; returns null if none qualifies or if opening the store fails.
            try
            {
                // CurrentUser certificate store'dan sertifikaları tara
                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                try
                {
                    store.Open(OpenFlags.ReadOnly);
                    
                    var certificates = store.Certificates.Cast<X509Certificate2>()
                        .Where(c => c.HasPrivateKey).ToList();

                    foreach (var cert in certificates)
                    {
                        var certInfo = GetCertificateInfo(cert);
                        // Certificates whose info could not be built or that carry no ID number
                        // are skipped.
                        if (certInfo != null && !string.IsNullOrEmpty(certInfo.TurkishIdNumber))
                        {
                            return certInfo; // İlk geçerli sertifikayı döndür
                        }
                    }
                }
                finally
                {
                    store.Close();
                }

                return null;
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogWarning(ex, "PC/SC reader'dan sertifika okuma hatası: {Error}", ex.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// ATR'dan bilinen kart tipleri için sertifika çıkarır
        /// </summary>
        public CertificateInfo GetCertificateInfoFromATR(string atr)
        {
            // AtrDatabase kullanarak bilinen kart tiplerini detect et
            var cardInfo = AtrDatabase.GetCardInfoByATR(atr);
            // Unknown ATRs give null. The record describes the card type only: Subject and Issuer
            // hold the card name and manufacturer, and a card listing no algorithms gets the same
            // three-hash list used for certificates, with SHA-256 as default in every case.
            if (cardInfo == null)
                return null;

            // Kart bilgilerinden CertificateInfo oluştur
            return new CertificateInfo
            {
                Subject = cardInfo.Name,
                Issuer = cardInfo.Manufacturer,
                SupportedHashAlgorithms = (cardInfo.SupportedAlgorithms == null || cardInfo.SupportedAlgorithms.Length == 0)
                    ? new List<string> { "SHA-256", "SHA-384", "SHA-512" }
                    : cardInfo.SupportedAlgorithms.ToList(),
                DefaultHashAlgorithm = "SHA-256"
            };
        }

        /// <summary>
        /// Türkiye TC Kimlik Numarası çıkar
        /// </summary>
        private string ExtractTurkishIdNumber(X509Certificate2 cert)
        {
            try
            {
                string subject = cert.Subject;

                // SERIALNUMBER alanında TC Kimlik numarası ara
                var match = Regex.Match(subject, @"SERIALNUMBER=(\d{11})", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }

                // Subject DN alanlarında ara
                match = Regex.Match(subject, @"2\.5\.4\.5=(\d{11})");
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }

                // CN alanında TC numarası olup olmadığını kontrol et
                match = Regex.Match(subject, @"CN=.*?(\d{11})");
                if (match.Success)
                {
                    var possibleTcNo = match.Groups[1].Value;
                    if (IsValidTurkishId(possibleTcNo))
                    {
                        return possibleTcNo;
                    }
                }

                // Extensions'da ara
                foreach (var extension in cert.Extensions)
                {
                    // Format(false) renders the extension as single-line text, and only the first
                    // 11-digit run in it is checked.
                    if (extension.Oid.Value == "2.5.29.17") // Subject Alternative Name
                    {
                        string extensionData = extension.Format(false);
                        match = Regex.Match(extensionData, @"(\d{11})");
                        if (match.Success && IsValidTurkishId(match.Groups[1].Value))
                        {
                            return match.Groups[1].Value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogWarning(ex, "TC Kimlik çıkarma hatası");
                }
            }

            // Also reached when no source matched or an exception was caught, so null covers both
            // cases.
            return null;
        }

        /// <summary>
        /// TC Kimlik numarasını doğrular
        /// </summary>
        private bool IsValidTurkishId(string tcNo)
        {
            // Checks the ID checksum. The sum of digits 1, 3, 5, 7 and 9 (odd) and of digits 2, 4,
            // 6 and 8 (even) give digit 10 as (7 × odd − even) mod 10 and digit 11 as the sum of
            // the first ten digits mod 10. A leading zero is rejected.
            if (string.IsNullOrEmpty(tcNo) || tcNo.Length != 11)
                return false;

            if (tcNo[0] == '0')
                return false;

            if (!long.TryParse(tcNo, out long tcNoLong))
                return false;

            int[] digits = tcNo.Select(c => int.Parse(c.ToString())).ToArray();

            int oddSum = digits[0] + digits[2] + digits[4] + digits[6] + digits[8];
            int evenSum = digits[1] + digits[3] + digits[5] + digits[7];

            int digit10 = ((oddSum * 7) - evenSum) % 10;
            // C# % keeps the sign of the left operand, so a negative result is moved into 0..9;
            // e.g. odd 1 and even 20 give 7 − 20 = −13, −13 % 10 = −3, corrected to 7.
            if (digit10 < 0)
                digit10 += 10;

            int digit11 = (oddSum + evenSum + digits[9]) % 10;

            // Example: odd sum 1 and even sum 0 require digit 10 to be 7 and digit 11 to be (1 + 0
            // + 7) % 10 = 8.
            return digits[9] == digit10 && digits[10] == digit11;
        }

        /// <summary>
        /// İsim çıkar
        /// </summary>
        private string ExtractFullName(string subject)
        {
            // The name is the first CN value up to the next comma, with any 11-digit run removed
            // and whitespace collapsed: "CN=Given Surname 12345678901, ..." yields "Given
            // Surname". If that leaves nothing, the G= and SN= values are joined instead.
            try
            {
                // CN alanından isim çıkar
                var match = Regex.Match(subject, @"CN=([^,]+)");
                if (match.Success)
                {
                    var fullName = match.Groups[1].Value.Trim();
                    
                    // TC Kimlik numarasını kaldır
                    fullName = Regex.Replace(fullName, @"\s*\d{11}\s*", " ").Trim();
                    fullName = Regex.Replace(fullName, @"\s+", " "); // Çoklu boşlukları tek boşluğa indir
                    
                    if (!string.IsNullOrEmpty(fullName))
                    {
                        return fullName;
                    }
                }

                // Alternatif olarak G (given name) ve SN (surname) alanlarını birleştir
                var givenMatch = Regex.Match(subject, @"G=([^,]+)", RegexOptions.IgnoreCase);
                var snMatch = Regex.Match(subject, @"SN=([^,]+)", RegexOptions.IgnoreCase);
                
                // Both parts must be present; otherwise, or after an exception, null is returned.
                if (givenMatch.Success && snMatch.Success)
                {
                    return $"{givenMatch.Groups[1].Value.Trim()} {snMatch.Groups[1].Value.Trim()}";
                }
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogWarning(ex, "İsim çıkarma hatası");
                }
            }

            return null;
        }

        /// <summary>
        /// Kart tipini belirle
        /// </summary>
        private string DetermineKeyType(X509Certificate2 cert)
        {
            // The key type comes from the friendly name of the public key's algorithm OID. RSA
            // keys get a size suffix such as "RSA-2048" only when the key object is an
            // RSACryptoServiceProvider, otherwise plain "RSA". Any name containing "EC" gives
            // "ECDSA", and anything else, or any exception, gives "Unknown".
            try
            {
                var publicKey = cert.PublicKey;
                var keyAlgorithmName = publicKey.Oid.FriendlyName;

                if (keyAlgorithmName != null)
                {
                    if (keyAlgorithmName.IndexOf("RSA", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (publicKey.Key is RSACryptoServiceProvider rsaKey)
                        {
                            return $"RSA-{rsaKey.KeySize}";
                        }
                        return "RSA";
                    }
                    else if (keyAlgorithmName.IndexOf("EC", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             keyAlgorithmName.IndexOf("ECDSA", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return "ECDSA";
                    }
                }

                return "Unknown";
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Desteklenen hash algoritmalarını ayarla
        /// </summary>
        private void SetSupportedHashAlgorithms(CertificateInfo certInfo)
        {
            // Every certificate gets the same three-hash list and only the default varies: "ECDSA"
            // starts with "EC", so ECC certificates default to SHA-384, while "RSA…", "Unknown" or
            // a null KeyType keep SHA-256.
            certInfo.SupportedHashAlgorithms = new List<string> { "SHA-256", "SHA-384", "SHA-512" };
            certInfo.DefaultHashAlgorithm = "SHA-256";

            // ECC kartlar için SHA-384 default
            if (certInfo.KeyType != null && certInfo.KeyType.StartsWith("EC"))
            {
                certInfo.DefaultHashAlgorithm = "SHA-384";
            }
        }
    }
}
