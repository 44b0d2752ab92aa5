/*
 * Finds certificates that have private keys in the current user's personal Windows store, reports
 * them as signing devices, and signs data with their RSA keys. Certificate objects are not kept
 * between calls, so the PIN check, signing and loading each find the certificate again from the
 * DeviceInfo that detection produced. This search tries the personal store first and then a store
 * named "SmartCard". Within a store it matches by thumbprint, then by serial number as given or
 * with its characters reversed, and finally by a substring of the subject. Each public method
 * opens and closes its own store handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Quadatro.SignerLibrary.Core;
using Quadatro.SignerLibrary.Models;
using Quadatro.SignerLibrary.Services;

namespace Quadatro.SignerLibrary.Providers
{
    /// <summary>
    /// Windows CNG (Cryptography Next Generation) provider
    /// Akıllı kartlar ve modern smart card'lar için
    /// </summary>
    public class CngSignerProvider : ISignerProvider
    {
        /// <summary>
        /// Optional. Every log call checks it for null first, so the provider works without a
        /// logger.
        /// </summary>
        private readonly Services.ISimpleLogger<CngSignerProvider> _logger;
        /// <summary>
        /// Used only during detection, to build the CertificateInfo attached to each device,
        /// including its hash algorithm lists.
        /// </summary>
        private readonly CertificateService _certificateService;

        /// <summary>
        /// Same string as the Type set on every device this provider detects.
        /// </summary>
        public string ProviderName => "WindowsCNG";

        public CngSignerProvider(
            CertificateService certificateService,
            Services.ISimpleLogger<CngSignerProvider> logger = null)
        {
            _certificateService = certificateService;
            _logger = logger;
        }

        /// <summary>
        /// Checks only the operating system family, not whether any certificate or card is present.
        /// </summary>
        public bool IsAvailable()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT;
        }

        public Task<List<DeviceInfo>> DetectDevicesAsync()
        {
            // Stays empty if the store cannot be read: the catch below logs and swallows the
            // error, so the caller gets an empty list rather than an exception.
            var devices = new List<DeviceInfo>();

            try
            {
                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                try
                {
                    store.Open(OpenFlags.ReadOnly);
                    foreach (X509Certificate2 cert in store.Certificates)
                    {
                        // Sadece private key'i olan sertifikaları al (imzalama için)
                        if (cert.HasPrivateKey)
                        {
                            // May be null, in which case the device falls back to SHA-256 as its
                            // only and default hash algorithm.
                            var certInfo = _certificateService.GetCertificateInfo(cert);
                            // Name holds the full distinguished name and SerialNumber the store's
                            // serial string, and FindCertificateInStore later uses both to find
                            // this certificate again.
                            devices.Add(new DeviceInfo
                            {
                                Name = cert.SubjectName.Name,
                                Type = "WindowsCNG",
                                Model = "Windows Certificate Store",
                                HasCertificate = true,
                                Certificate = certInfo,
                                SerialNumber = cert.SerialNumber,
                                SupportedHashAlgorithms = certInfo != null ? certInfo.SupportedHashAlgorithms : new List<string> { "SHA-256" },
                                DefaultHashAlgorithm = certInfo != null ? certInfo.DefaultHashAlgorithm : "SHA-256"
                            });
                        }
                    }
                }
                finally
                {
                    // Runs before the catch, so the store is closed even when enumeration throws.
                    store.Close();
                }
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogWarning(ex, "Windows CNG tespiti hatası: {Error}", ex.Message);
                }
            }

            // The work is synchronous, so the returned task is already complete.
            return Task.FromResult(devices);
        }

        /// <summary>
        /// The pin argument is not used here. The result depends only on whether the certificate is
        /// found and whether its RSA private key, from a CSP or a CNG provider, can be opened.
        /// </summary>
        public Task<bool> VerifyPinAsync(DeviceInfo device, string pin)
        {
            try
            {
                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                try
                {
                    store.Open(OpenFlags.ReadOnly);
                    // Searches this store first and then falls back to the "SmartCard" store.
                    var cert = FindCertificate(device, store);
                    
                    if (cert == null)
                    {
                        if (_logger != null)
                        {
                            _logger.LogWarning("CNG sertifika bulunamadı");
                        }
                        return Task.FromResult(false);
                    }

                    // CNG'de PIN doğrulaması imza sırasında yapılır
                    // Burada sadece sertifikanın erişilebilir olduğunu kontrol ediyoruz
                    var rsaProvider = cert.GetRSAPrivateKey();
                    // Non-RSA keys make this null, and the method then reports false.
                    if (rsaProvider != null)
                    {
                        // Private key erişilebilir, PIN doğrulaması imza sırasında yapılacak
                        if (_logger != null)
                        {
                            _logger.LogInformation("CNG private key erişilebilir (PIN doğrulama imza sırasında yapılacak)");
                        }
                        // True means only that an RSA private key object was obtained; no PIN was
                        // presented.
                        return Task.FromResult(true);
                    }

                    if (_logger != null)
                    {
                        _logger.LogWarning("CNG private key erişilebilir değil");
                    }
                    return Task.FromResult(false);
                }
                finally
                {
                    store.Close();
                }
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogError(ex, "CNG PIN doğrulama hatası: {Error}", ex.Message);
                }
                // Any exception, including one from opening the store, is reported as false rather
                // than thrown.
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Unlike the other methods, nothing here catches exceptions, so a missing certificate or
        /// key, or a signing failure, reaches the caller.
        /// </summary>
        public Task<byte[]> SignAsync(byte[] data, DeviceInfo device, string pin, string hashAlg)
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                var cert = FindCertificate(device, store);
                if (cert == null)
                    throw new Exception("Sertifika bulunamadı");

                // Hash hesapla
                byte[] hash;
                HashAlgorithmName hashName;
                // The comparison is exact and case-sensitive: "SHA-384" and "SHA-512" select those
                // digests, and any other value, including null, "sha-384" or "SHA384", falls
                // through to SHA-256.
                if (hashAlg == "SHA-384") 
                {
                    using (var sha384 = SHA384.Create())
                    {
                        hash = sha384.ComputeHash(data);
                    }
                    hashName = HashAlgorithmName.SHA384;
                }
                else if (hashAlg == "SHA-512") 
                {
                    using (var sha512 = SHA512.Create())
                    {
                        hash = sha512.ComputeHash(data);
                    }
                    hashName = HashAlgorithmName.SHA512;
                }
                else 
                {
                    using (var sha256 = SHA256.Create())
                    {
                        hash = sha256.ComputeHash(data);
                    }
                    hashName = HashAlgorithmName.SHA256;
                }
                
                // Signing needs the certificate's RSA key, held by a CSP or a CNG key storage
                // provider. The pin argument is not passed to the key here.
                var rsaKey = cert.GetRSAPrivateKey();
                if (rsaKey == null)
                    throw new Exception("RSA private key bulunamadı");
                // SignHash receives the already computed digest together with its algorithm, so
                // the digest and the algorithm must always come from the same branch above.
                byte[] signature = rsaKey.SignHash(hash, hashName, RSASignaturePadding.Pkcs1);
                // The result is the raw PKCS#1 v1.5 signature, with no container around it; its
                // length equals the key size, e.g. 256 bytes for a 2048-bit key.
                return Task.FromResult(signature);
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Sertifikayı Windows Certificate Store'dan yükle
        /// </summary>
        public X509Certificate2 LoadCertificate(DeviceInfo deviceInfo)
        {
            try
            {
                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                try
                {
                    store.Open(OpenFlags.ReadOnly);
                    // Returns null both when no certificate matches and, through the catch, when
                    // the store cannot be opened.
                    return FindCertificate(deviceInfo, store);
                }
                finally
                {
                    store.Close();
                }
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogError(ex, "CNG sertifika yükleme hatası: {Error}", ex.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// A null store skips straight to the "SmartCard" store.
        /// </summary>
        private X509Certificate2 FindCertificate(DeviceInfo deviceInfo, X509Store store)
        {
            if (store != null)
            {
                // Önce normal store'dan ara
                var cert = FindCertificateInStore(deviceInfo, store);
                if (cert != null)
                    return cert;
            }

            // SmartCard store'unu kontrol et (akıllı kart için)
            try
            {
                // If this store cannot be opened or read, the empty catch below ignores the error
                // and the method returns null.
                var smartCardStore = new X509Store("SmartCard", StoreLocation.CurrentUser);
                try
                {
                    smartCardStore.Open(OpenFlags.ReadOnly);
                    var cert = FindCertificateInStore(deviceInfo, smartCardStore);
                    if (cert != null)
                        return cert;
                }
                finally
                {
                    smartCardStore.Close();
                }
            }
            catch
            {
                // SmartCards store açılamazsa sessizce devam et
            }

            // Null when neither store has a matching certificate.
            return null;
        }

        private X509Certificate2 FindCertificateInStore(DeviceInfo deviceInfo, X509Store currentStore)
        {
            // Only certificates with private keys are considered, so a matching certificate
            // without one is never returned.
            var certificates = currentStore.Certificates
                .Cast<X509Certificate2>()
                .Where(c => c.HasPrivateKey)
                .ToList();

            // Thumbprint ile ara
            if (deviceInfo.Certificate != null && !string.IsNullOrEmpty(deviceInfo.Certificate.Thumbprint))
            {
                // Thumbprints are compared without regard to case, so "ab12…" matches "AB12…".
                var certByThumbprint = certificates.FirstOrDefault(c =>
                    !string.IsNullOrEmpty(c.Thumbprint) &&
                    c.Thumbprint.Equals(deviceInfo.Certificate.Thumbprint, StringComparison.OrdinalIgnoreCase));
                if (certByThumbprint != null)
                {
                    if (_logger != null)
                    {
                        _logger.LogDebug("Sertifika thumbprint ile bulundu: {Thumbprint}", deviceInfo.Certificate.Thumbprint);
                    }
                    return certByThumbprint;
                }
            }

            // Serial number ile ara
            if (!string.IsNullOrEmpty(deviceInfo.SerialNumber))
            {
                // Both serials are normalized before comparing, so "0a:1b-2c" matches "0A1B2C".
                var certBySerial = certificates.FirstOrDefault(c =>
                    !string.IsNullOrEmpty(c.SerialNumber) &&
                    NormalizeSerialNumber(c.SerialNumber).Equals(NormalizeSerialNumber(deviceInfo.SerialNumber), StringComparison.OrdinalIgnoreCase));
                
                // Ters çevrilmiş serial number kontrolü
                if (certBySerial == null)
                {
                    // Reverse flips single characters, not byte pairs: "0A1B2C" becomes "C2B1A0".
                    var normalizedDeviceSerial = NormalizeSerialNumber(deviceInfo.SerialNumber);
                    // A serial made only of spaces, dashes or colons normalizes to "" and skips
                    // the reversed search.
                    if (normalizedDeviceSerial.Length > 0)
                    {
                        var reversedSerial = new string(normalizedDeviceSerial.Reverse().ToArray());
                        certBySerial = certificates.FirstOrDefault(c =>
                            !string.IsNullOrEmpty(c.SerialNumber) &&
                            NormalizeSerialNumber(c.SerialNumber).Equals(reversedSerial, StringComparison.OrdinalIgnoreCase));
                        if (certBySerial != null)
                        {
                            if (_logger != null)
                            {
                                _logger.LogDebug("Sertifika serial number ile bulundu (reverse): {Serial}", deviceInfo.SerialNumber);
                            }
                            return certBySerial;
                        }
                    }
                }
                
                // Only a direct match reaches here, because a reversed match has already returned.
                if (certBySerial != null)
                {
                    if (_logger != null)
                    {
                        _logger.LogDebug("Sertifika serial number ile bulundu: {Serial}", deviceInfo.SerialNumber);
                    }
                    return certBySerial;
                }
            }

            // Subject ile ara (fallback)
            if (!string.IsNullOrEmpty(deviceInfo.Name))
            {
                // The match is a case-insensitive substring test, and the first matching
                // certificate in store order wins, so a short Name can select any of several
                // certificates.
                var certBySubject = certificates.FirstOrDefault(c =>
                    !string.IsNullOrEmpty(c.Subject) &&
                    c.Subject.IndexOf(deviceInfo.Name, StringComparison.OrdinalIgnoreCase) >= 0);
                if (certBySubject != null)
                {
                    if (_logger != null)
                    {
                        _logger.LogDebug("Sertifika subject ile bulundu: {Subject}", deviceInfo.Name);
                    }
                    return certBySubject;
                }
            }

            return null;
        }

        /// <summary>
        /// Example: " 0a:1b-2c " becomes "0A1B2C"; null or empty input gives "".
        /// </summary>
        private string NormalizeSerialNumber(string serial)
        {
            if (string.IsNullOrEmpty(serial))
                return string.Empty;
            return serial.Trim().Replace(" ", "").Replace("-", "").Replace(":", "").ToUpperInvariant();
        }
    }
}
