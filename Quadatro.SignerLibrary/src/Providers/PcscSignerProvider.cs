using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Quadatro.SignerLibrary.Core;
using Quadatro.SignerLibrary.Helper;
using Quadatro.SignerLibrary.Models;
using Quadatro.SignerLibrary.Services;

namespace Quadatro.SignerLibrary.Providers
{
    /// <summary>
    /// PC/SC tabanlı akıllı kart okuyucu provider'ı
    /// Bu provider, PKCS#11 sürücüsü olmayan akıllı kart okuyucular için kullanılır.
    /// </summary>
    public class PcscSignerProvider : ISignerProvider
    {
        private readonly ISimpleLogger<PcscSignerProvider> _logger;
        private readonly PcscService _pcscService;
        private readonly SmartCardSigner _smartCardSigner;
        private readonly CertificateService _certificateService;

        /// <summary>
        /// Provider ismi: "PCSC"
        /// </summary>
        public string ProviderName => "PCSC";

        /// <summary>
        /// PcscSignerProvider constructor'ı
        /// </summary>
        /// <param name="pcscService">PC/SC servisi</param>
        /// <param name="smartCardSigner">Akıllı kart imzalama servisi</param>
        /// <param name="certificateService">Sertifika servisi</param>
        /// <param name="logger">Logger (opsiyonel)</param>
        public PcscSignerProvider(
            PcscService pcscService,
            SmartCardSigner smartCardSigner,
            CertificateService certificateService,
            ISimpleLogger<PcscSignerProvider> logger = null)
        {
            _pcscService = pcscService;
            _smartCardSigner = smartCardSigner;
            _certificateService = certificateService;
            _logger = logger;
        }

        /// <summary>
        /// Provider'ın kullanılabilir olup olmadığını kontrol eder
        /// </summary>
        /// <returns>Windows'ta çalışıyorsa true</returns>
        public bool IsAvailable()
        {
            // Only the OS is checked here; whether a reader or card is present is decided later,
            // by detection and by the store lookup.
            return Environment.OSVersion.Platform == PlatformID.Win32NT;
        }

        /// <summary>
        /// PC/SC cihazlarını tespit eder
        /// </summary>
        /// <returns>Tespit edilen PC/SC cihazlarının listesi</returns>
        public async Task<List<DeviceInfo>> DetectDevicesAsync()
        {
            try
            {
                return await _pcscService.DetectPcscDevicesAsync();
            }
            catch (Exception ex)
            {
                // Detection failure is logged and returned as an empty list, so callers cannot
                // tell "no devices" from "detection failed".
                _logger?.LogWarning(ex, "PC/SC tespiti hatası: {Error}", ex.Message);
                return new List<DeviceInfo>();
            }
        }

        /// <summary>
        /// PC/SC kartında PIN'i doğrular
        /// </summary>
        /// <param name="device">PC/SC cihaz bilgileri</param>
        /// <param name="pin">PIN kodu</param>
        /// <returns>PIN doğru mu?</returns>
        public Task<bool> VerifyPinAsync(DeviceInfo device, string pin)
        {
            try
            {
                // PC/SC kartlarında PIN doğrulama, private key erişimi sırasında yapılır
                // Bu yüzden burada sadece private key'in erişilebilir olup olmadığını kontrol ediyoruz
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                try
                {
                    store.Open(OpenFlags.ReadOnly);
                    // Matches the certificate serial number against DeviceInfo.SerialNumber from
                    // the CurrentUser "My" store; the first match that has a private key is taken.
                    X509Certificate2 cert = store.Certificates.Find(X509FindType.FindBySerialNumber, device.SerialNumber, false)
                        .Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey);

                    if (cert == null)
                    {
                        _logger?.LogWarning("PC/SC sertifika bulunamadı veya private key erişilebilir değil");
                        return Task.FromResult(false);
                    }

                    // Private key'in erişilebilir olduğunu doğrula
                    var rsaKey = cert.PrivateKey as System.Security.Cryptography.RSACryptoServiceProvider;
                    if (rsaKey == null)
                    {
                        _logger?.LogWarning("PC/SC private key erişilebilir değil");
                        return Task.FromResult(false);
                    }

                    // PIN doğrulama imza sırasında yapılacak, burada sadece private key erişimini kontrol ediyoruz
                    _logger?.LogInformation("PC/SC private key erişilebilir (PIN doğrulama imza sırasında yapılacak)");
                    // The pin argument is never checked in this method, so true only means a
                    // matching certificate with an RSA CSP key exists.
                    return Task.FromResult(true);
                }
                finally
                {
                    // Close runs on every path, including the early false returns, so the store
                    // handle is always released.
                    store.Close();
                }
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "PC/SC PIN doğrulama hatası: {Error}", ex.Message);
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// PC/SC kartı ile imzalama yapar
        /// </summary>
        /// <param name="data">İmzalanacak veri</param>
        /// <param name="device">PC/SC cihaz bilgileri</param>
        /// <param name="pin">PIN kodu</param>
        /// <param name="hashAlg">Hash algoritması (SHA-256, SHA-512)</param>
        /// <returns>İmzalanmış veri</returns>
        public async Task<byte[]> SignAsync(byte[] data, DeviceInfo device, string pin, string hashAlg)
        {
            // Only the reader name is validated; data is hashed as given and the signer receives
            // the hash, not the raw data.
            if (string.IsNullOrEmpty(device.Reader))
            {
                throw new ArgumentException("Reader bilgisi gerekli");
            }

            // Hash hesapla
            byte[] hash;
            // Any value other than "SHA-384" or "SHA-512", including null or "SHA-256", falls
            // through to SHA-256.
            if (hashAlg == "SHA-384")
            {
                using (var sha384 = System.Security.Cryptography.SHA384.Create())
                {
                    hash = sha384.ComputeHash(data);
                }
            }
            else if (hashAlg == "SHA-512")
            {
                using (var sha512 = System.Security.Cryptography.SHA512.Create())
                {
                    hash = sha512.ComputeHash(data);
                }
            }
            else
            {
                using (var sha256 = System.Security.Cryptography.SHA256.Create())
                {
                    hash = sha256.ComputeHash(data);
                }
            }

            // Smart card service ile imzala
            return await _smartCardSigner.SignHashAsync(hash, device, pin);
        }

        /// <summary>
        /// PC/SC sertifikasını yükler
        /// </summary>
        public X509Certificate2 LoadCertificate(DeviceInfo deviceInfo)
        {
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                try
                {
                    store.Open(OpenFlags.ReadOnly);
                    // Same lookup as VerifyPinAsync; it returns null when nothing matches and also
                    // when the store throws.
                    return store.Certificates.Find(X509FindType.FindBySerialNumber, deviceInfo.SerialNumber, false)
                        .Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey);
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
                    _logger.LogError(ex, "PC/SC sertifika yükleme hatası: {Error}", ex.Message);
                }
                return null;
            }
        }
    }
}
