/*
 * Builds a fixed set of certificate, device, provider and format-signing components and exposes
 * one entry point for each signature format. The constructor creates a single CertificateService
 * and passes it to the device service, to all three providers (CNG, PKCS#11, PC/SC) and to the
 * XAdES signer. The providers are registered with a SignerProviderManager, which handles device
 * detection and PIN checks. One CAdES signer is built first and then shared with the PAdES and
 * ASiC signers; all four format signers also go to the AdvancedSignatureService. Each signing
 * method validates its arguments, fills in a default SignRequest when none is given, logs, hands
 * the work to one component, and logs and rethrows any failure. VerifyPinAsync instead turns
 * failures into false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Quadatro.SignerLibrary.Core;
using Quadatro.SignerLibrary.Models;
using Quadatro.SignerLibrary.Providers;
using Quadatro.SignerLibrary.Services;

namespace Quadatro.SignerLibrary
{
    /// <summary>
    /// QUADATRO Signer - Ana servis sınıfı v2.0
    /// Multi-Provider ve Multi-Format Imzalama Servisi
    /// </summary>
    public class QuadatroSignerService : IDisposable
    {
        /// <summary>
        /// Optional; every use is guarded by a null check. The inner components are built without
        /// it.
        /// </summary>
        private readonly ISimpleLogger<QuadatroSignerService> _logger;
        private readonly CertificateService _certificateService;
        private readonly SignatureDeviceService _deviceService;
        private readonly SignerProviderManager _providerManager;
        private readonly AdvancedSignatureService _advancedSignatureService;
        private readonly XAdESSigner _xadesSigner;
        private readonly CAdESSigner _cadesSigner;
        private readonly PAdESSigner _padesSigner;
        private readonly ASiCSigner _asicSigner;
        /// <summary>
        /// Set by Dispose(bool) so that later Dispose calls do nothing.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// QuadatroSignerService constructor
        /// Tüm provider'ları ve servisleri initialize eder
        /// </summary>
        public QuadatroSignerService(ISimpleLogger<QuadatroSignerService> logger = null)
        {
            _logger = logger;
            
            // Temel servisleri oluştur
            _certificateService = new CertificateService(null);
            // The device service is given the same CertificateService instance as the providers
            // below, so all of them share one instance.
            _deviceService = new SignatureDeviceService(null, _certificateService);
            
            // Provider'ları oluştur
            var cngProvider = new CngSignerProvider(_certificateService, null);
            // Like the CNG provider, which takes its logger as the second argument, this one is
            // built with null there.
            var pkcs11Provider = new Pkcs11SignerProvider(_certificateService, null);
            var pcscProvider = new PcscSignerProvider(
                new PcscService(_certificateService, null),
                new SmartCardSigner(null),
                _certificateService,
                null);
            
            // Provider Manager'ı oluştur
            var providers = new List<ISignerProvider>
            {
                cngProvider,
                pkcs11Provider,
                pcscProvider
            };
            // Only DetectDevicesAsync and VerifyPinAsync go through this manager. The signing
            // methods call the device service or the format signers directly.
            _providerManager = new SignerProviderManager(providers, null);
            
            // Format imzalayıcıları oluştur
            _cadesSigner = new CAdESSigner(_deviceService, null);
            _xadesSigner = new XAdESSigner(_deviceService, null, _certificateService);
            _padesSigner = new PAdESSigner(_deviceService, _cadesSigner);
            _asicSigner = new ASiCSigner(_deviceService, _cadesSigner, null);
            
            // Advanced Signature Service oluştur
            _advancedSignatureService = new AdvancedSignatureService(
                _deviceService,
                _xadesSigner,
                _cadesSigner,
                _padesSigner,
                _asicSigner,
                null);
            
            // Logs only when a logger was supplied, as does every log call in this class.
            if (_logger != null)
            {
                _logger.LogInformation("QuadatroSignerService başlatıldı");
            }
        }

        /// <summary>
        /// Tüm desteklenen kaynaklardaki cihazları tespit eder
        /// </summary>
        public async Task<List<DeviceInfo>> DetectDevicesAsync()
        {
            if (_logger != null)
            {
                _logger.LogInformation("Cihaz tespiti başlatılıyor...");
            }
            
            try
            {
                // The count logged below is the total across all providers returned by the
                // manager.
                var devices = await _providerManager.DetectAllAsync();
                
                if (_logger != null)
                {
                    _logger.LogInformation("Cihaz tespiti tamamlandı: {Count} cihaz bulundu", devices.Count);
                }
                
                return devices;
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogError(ex, "Cihaz tespiti hatası: {Error}", ex.Message);
                }
                // A plain throw keeps the original stack trace after logging.
                throw;
            }
        }

        /// <summary>
        /// Kullanılabilir cihazları filtreleyerek getirir (DetectDevicesAsync ile eşdeğer)
        /// Bu metod DetectDevicesAsync'in alias'ı olarak çalışır
        /// </summary>
        public async Task<List<DeviceInfo>> GetAvailableDevicesAsync(
            bool includeWindowsCng = true, 
            bool includePkcs11 = true, 
            bool includePcsc = true)
        {
            // Passes straight through to DetectDevicesAsync, so it returns the same list and
            // throws the same errors.
            return await DetectDevicesAsync();
        }

        /// <summary>
        /// PIN doğrulama
        /// </summary>
        public async Task<bool> VerifyPinAsync(DeviceInfo device, string pin)
        {
            // A null device or an empty PIN throws here, before the try, so these reach the caller
            // as exceptions, while every later failure becomes false.
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            if (string.IsNullOrEmpty(pin))
                throw new ArgumentException("PIN kodu gerekli", nameof(pin));

            if (_logger != null)
            {
                _logger.LogInformation("PIN doğrulaması başlatılıyor: Cihaz={Device}", device.Name);
            }

            try
            {
                // Provider'ı bul ve PIN doğrula
                var provider = _providerManager.GetProviderForDevice(device);
                // Null when the manager has no provider for this device; this is reported as
                // false, not thrown.
                if (provider == null)
                {
                    if (_logger != null)
                    {
                        _logger.LogWarning("Cihaz için provider bulunamadı: {DeviceType}", device.Type);
                    }
                    return false;
                }

                // The meaning of true depends on the provider. For a CNG device, for example, it
                // only means the RSA private key could be opened.
                return await provider.VerifyPinAsync(device, pin);
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogError(ex, "PIN doğrulama hatası: {Error}", ex.Message);
                }
                // Any exception from the manager or the provider is logged and turned into false.
                return false;
            }
        }

        /// <summary>
        /// RAW/PKCS#7 imzalama (byte dizisi)
        /// </summary>
        public async Task<byte[]> SignDataAsync(
            byte[] data, 
            DeviceInfo device, 
            string pin, 
            SignRequest request)
        {
            // An empty array is rejected just like null, and all checks run before anything is
            // logged.
            if (data == null || data.Length == 0)
                throw new ArgumentException("Veri boş olamaz", nameof(data));
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            if (string.IsNullOrEmpty(pin))
                throw new ArgumentException("PIN kodu gerekli", nameof(pin));

            if (_logger != null)
            {
                _logger.LogInformation("Ham veri imzalama başlatılıyor: Cihaz={Device}, Boyut={Size} byte", 
                    device.Name, data.Length);
            }

            try
            {
                // Only HashAlgorithm is read from the request below, so the default just sets
                // SHA-256; SignatureFormat is not passed on.
                if (request == null)
                {
                    request = new SignRequest 
                    { 
                        SignatureFormat = "RAW",
                        HashAlgorithm = "SHA-256"
                    };
                }

                // The device service receives only the hash name string, so the request's other
                // settings have no effect on this path.
                return await _deviceService.SignDataAsync(data, device, pin, request.HashAlgorithm);
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogError(ex, "Ham veri imzalama hatası: {Error}", ex.Message);
                }
                throw;
            }
        }
        
        /// <summary>
        /// Dosyayı imzalar (RAW/PKCS#7 format)
        /// </summary>
        public async Task<SignedDataResponse> SignFileAsync(
            string filePath, 
            DeviceInfo device, 
            string pin, 
            SignRequest request)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("Dosya yolu boş olamaz", nameof(filePath));
            // The file is checked for existence before the device and PIN, so a missing file is
            // reported first.
            if (!System.IO.File.Exists(filePath))
                throw new System.IO.FileNotFoundException("Dosya bulunamadı", filePath);
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            if (string.IsNullOrEmpty(pin))
                throw new ArgumentException("PIN kodu gerekli", nameof(pin));

            if (_logger != null)
            {
                _logger.LogInformation("Dosya imzalama başlatılıyor: Dosya={File}, Cihaz={Device}", 
                    filePath, device.Name);
            }

            try
            {
                // The default here is CAdES-BES, unlike the "RAW" default in SignDataAsync.
                if (request == null)
                {
                    request = new SignRequest 
                    { 
                        SignatureFormat = "CAdES-BES",
                        HashAlgorithm = "SHA-256"
                    };
                }

                // Goes through the advanced service, which receives the full request including its
                // SignatureFormat.
                var signedData = await _advancedSignatureService.SignFileAsync(filePath, device, pin, request);
                // Success and ErrorMessage are copied from the inner result, so a failure reported
                // without an exception comes back as Success false rather than being thrown.
                // OriginalFileName keeps only the name part, e.g. "C:\docs\a.pdf" gives "a.pdf",
                // and SignatureFormat echoes the request, "CAdES-BES" by default.
                return new SignedDataResponse
                {
                    Success = signedData.Success,
                    ErrorMessage = signedData.ErrorMessage,
                    SignedData = signedData.SignedData,
                    OriginalFileName = System.IO.Path.GetFileName(filePath),
                    SignatureFormat = request.SignatureFormat
                };
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogError(ex, "Dosya imzalama hatası: {Error}", ex.Message);
                }
                throw;
            }
        }

        /// <summary>
        /// XAdES formatında XML imzalama
        /// </summary>
        public async Task<byte[]> SignXAdESAsync(
            byte[] xmlContent, 
            DeviceInfo device, 
            string pin, 
            SignRequest request)
        {
            if (xmlContent == null || xmlContent.Length == 0)
                throw new ArgumentException("XML içeriği boş olamaz", nameof(xmlContent));
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            if (string.IsNullOrEmpty(pin))
                throw new ArgumentException("PIN kodu gerekli", nameof(pin));

            if (_logger != null)
            {
                _logger.LogInformation("XAdES imzalama başlatılıyor: Cihaz={Device}", device.Name);
            }

            try
            {
                if (request == null)
                {
                    request = new SignRequest 
                    { 
                        SignatureFormat = "XAdES-BES",
                        HashAlgorithm = "SHA-256"
                    };
                }

                // Passes the XML bytes through unchanged; any parsing or encoding handling belongs
                // to the XAdES signer.
                return await _xadesSigner.SignXMLAsync(xmlContent, device, pin, request);
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogError(ex, "XAdES imzalama hatası: {Error}", ex.Message);
                }
                throw;
            }
        }

        /// <summary>
        /// XAdES ENVELOPING formatında string XML imzalama
        /// XML dokümanını imzalar ve aynı dokümanın içine Signature elementini gömer
        /// </summary>
        /// <param name="xmlString">İmzalanacak XML string (string olarak gelmeli, validation için)</param>
        /// <param name="device">İmzalama cihazı</param>
        /// <param name="pin">Cihaz PIN kodu</param>
        /// <param name="hashAlgorithm">Hash algoritması (SHA-256, SHA-384, SHA-512)</param>
        /// <param name="signatureFormat">İmza formatı (XAdES-BES, XAdES-T, vb.)</param>
        /// <returns>Hem XML'in kendisini hem de Signature elementini içeren XML string</returns>
        public async Task<string> XadesEnvelopingAsync(
            string xmlString,
            DeviceInfo device,
            string pin,
            string hashAlgorithm = "SHA-256",
            string signatureFormat = "XAdES-BES")
        {
            // This method takes separate hash and format strings instead of a SignRequest, with
            // defaults of SHA-256 and XAdES-BES.
            if (string.IsNullOrEmpty(xmlString))
                throw new ArgumentException("XML içeriği boş olamaz", nameof(xmlString));
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            if (string.IsNullOrEmpty(pin))
                throw new ArgumentException("PIN kodu gerekli", nameof(pin));

            if (_logger != null)
            {
                _logger.LogInformation("XAdES ENVELOPING imzalama başlatılıyor: Format={Format}, Hash={Hash}", 
                    signatureFormat, hashAlgorithm);
            }

            // The XML text is encoded as UTF-8 for the signer, and the signed bytes are decoded as
            // UTF-8 on return. The request built here carries the device and PIN as well as the
            // separate arguments, and IncludeTimestamp is always false whatever signatureFormat
            // is, e.g. "XAdES-T".
            try
            {
                // String'i byte array'e çevir (imzalama için)
                byte[] xmlBytes = System.Text.Encoding.UTF8.GetBytes(xmlString);

                // SignRequest oluştur
                var request = new SignRequest
                {
                    DeviceInfo = device,
                    Pin = pin,
                    HashAlgorithm = hashAlgorithm,
                    SignatureFormat = signatureFormat,
                    // Zaman damgası gerektirmeyen formatlar için
                    IncludeTimestamp = false,
                    TimestampServer = null,
                    // Diğer seçenekler varsayılan değerlerle kalır
                };

                // XAdES ENVELOPING imzalama
                byte[] signedBytes = await _xadesSigner.SignXmlEnvelopingAsync(xmlBytes, device, pin, request);

                // Sonucu string'e çevir ve döndür
                return System.Text.Encoding.UTF8.GetString(signedBytes);
            }
            catch (Exception ex)
            {
                // Errors from encoding, from the signer or from decoding are all logged and
                // rethrown.
                if (_logger != null)
                {
                    _logger.LogError(ex, "XAdES ENVELOPING imzalama hatası: {Error}", ex.Message);
                }
                throw;
            }
        }

        /// <summary>
        /// CAdES formatında dosya imzalama
        /// </summary>
        public async Task<byte[]> SignCAdESAsync(
            byte[] content, 
            DeviceInfo device, 
            string pin, 
            SignRequest request)
        {
            if (content == null || content.Length == 0)
                throw new ArgumentException("İçerik boş olamaz", nameof(content));
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            if (string.IsNullOrEmpty(pin))
                throw new ArgumentException("PIN kodu gerekli", nameof(pin));

            if (_logger != null)
            {
                _logger.LogInformation("CAdES imzalama başlatılıyor: Cihaz={Device}", device.Name);
            }

            try
            {
                // Default request for CAdES-BES with SHA-256, matching the default in
                // SignFileAsync.
                if (request == null)
                {
                    request = new SignRequest 
                    { 
                        SignatureFormat = "CAdES-BES",
                        HashAlgorithm = "SHA-256"
                    };
                }

                // The whole content is passed in one array, so its full size is held in memory.
                return await _cadesSigner.SignFileAsync(content, device, pin, request);
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogError(ex, "CAdES imzalama hatası: {Error}", ex.Message);
                }
                throw;
            }
        }

        /// <summary>
        /// PAdES formatında PDF imzalama
        /// </summary>
        public async Task<byte[]> SignPAdESAsync(
            byte[] pdfContent, 
            DeviceInfo device, 
            string pin, 
            SignRequest request)
        {
            if (pdfContent == null || pdfContent.Length == 0)
                throw new ArgumentException("PDF içeriği boş olamaz", nameof(pdfContent));
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            if (string.IsNullOrEmpty(pin))
                throw new ArgumentException("PIN kodu gerekli", nameof(pin));

            if (_logger != null)
            {
                _logger.LogInformation("PAdES imzalama başlatılıyor: Cihaz={Device}", device.Name);
            }

            try
            {
                if (request == null)
                {
                    // Default request for PAdES-BES with SHA-256; the PAdES signer was built with
                    // the shared CAdES signer.
                    request = new SignRequest 
                    { 
                        SignatureFormat = "PAdES-BES",
                        HashAlgorithm = "SHA-256"
                    };
                }

                // Passes the PDF bytes through; the result is the signed document returned by the
                // PAdES signer.
                return await _padesSigner.SignPDFAsync(pdfContent, device, pin, request);
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogError(ex, "PAdES imzalama hatası: {Error}", ex.Message);
                }
                throw;
            }
        }

        /// <summary>
        /// ASiC-E formatında dosya imzalama
        /// </summary>
        public async Task<byte[]> SignASiCAsync(
            List<FileToSign> files, 
            DeviceInfo device, 
            string pin, 
            SignRequest request)
        {
            // Only the list itself is checked here; null or empty entries inside it are left to
            // the ASiC signer.
            if (files == null || files.Count == 0)
                throw new ArgumentException("Dosya listesi boş olamaz", nameof(files));
            if (device == null)
                throw new ArgumentNullException(nameof(device));
            if (string.IsNullOrEmpty(pin))
                throw new ArgumentException("PIN kodu gerekli", nameof(pin));

            if (_logger != null)
            {
                _logger.LogInformation("ASiC imzalama başlatılıyor: Cihaz={Device}, Dosya Sayısı={Count}", 
                    device.Name, files.Count);
            }

            try
            {
                // Default request for ASiC-E with SHA-256.
                if (request == null)
                {
                    request = new SignRequest 
                    { 
                        SignatureFormat = "ASiC-E",
                        HashAlgorithm = "SHA-256"
                    };
                }

                // All files are signed in one call, and the signer's result is returned unchanged.
                return await _asicSigner.SignFilesAsync(files, device, pin, request);
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogError(ex, "ASiC imzalama hatası: {Error}", ex.Message);
                }
                throw;
            }
        }

        /// <summary>
        /// Desteklenen imza formatlarını döndürür
        /// </summary>
        public Dictionary<string, object> GetSupportedFormats()
        {
            // Comes directly from the advanced service, so it reflects the signers it was built
            // with.
            return _advancedSignatureService.GetSupportedFormats();
        }

        /// <summary>
        /// QUADATRO Signer versiyonunu döndürür
        /// </summary>
        public string GetVersion()
        {
            // A fixed string, also used by GetInfo.
            return "2.0.0";
        }

        /// <summary>
        /// Library bilgilerini döndürür
        /// </summary>
        public Dictionary<string, object> GetInfo()
        {
            // Every value is a literal except Version. SupportedFormats and SupportedDevices are
            // fixed arrays and do not depend on GetSupportedFormats or on what detection finds.
            return new Dictionary<string, object>
            {
                { "Name", "QUADATRO Signer" },
                { "Version", GetVersion() },
                { "Author", "Deniz Yazar" },
                { "License", "AGPL-3.0" },
                { "Framework", ".NET Framework 4.5.1" },
                { "SupportedFormats", new[] { "XAdES", "CAdES", "PAdES", "ASiC" } },
                { "SupportedDevices", new[] { "Windows CNG", "PKCS#11", "PC/SC" } }
            };
        }

        /// <summary>
        /// Kaynakları temizler
        /// </summary>
        public void Dispose()
        {
            // Dispose(true) does the work, and the finalizer call is then suppressed.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Kaynakları serbest bırakır
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // After the first call, later calls do nothing. With disposing true the only work is a
            // log entry, and the flag is set either way.
            if (!_disposed)
            {
                if (disposing)
                {
                    // Yönetilen kaynakları serbest bırak
                    if (_logger != null)
                    {
                        _logger.LogInformation("QuadatroSignerService dispose ediliyor");
                    }
                }
                _disposed = true;
            }
        }
    }
}
