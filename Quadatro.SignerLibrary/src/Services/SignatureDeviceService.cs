using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using Quadatro.SignerLibrary.Models;

namespace Quadatro.SignerLibrary.Services
{
    /// <summary>
    /// İmza cihazı servisi
    /// </summary>
    public class SignatureDeviceService : ISignatureDeviceService
    {
        private readonly ISimpleLogger<SignatureDeviceService> _logger;
        private readonly CertificateService _certificateService;
        private readonly PcscService _pcscService;
        private readonly SmartCardSigner _smartCardSigner;
        private readonly Providers.CngSignerProvider _cngProvider;
        private readonly Providers.Pkcs11SignerProvider _pkcs11Provider;
        private readonly Providers.PcscSignerProvider _pcscProvider;

        public SignatureDeviceService(ISimpleLogger<SignatureDeviceService> logger, CertificateService certificateService)
        {
            _logger = logger;
            _certificateService = certificateService;
            _pcscService = new PcscService(certificateService);
            _smartCardSigner = new SmartCardSigner();
            _cngProvider = new Providers.CngSignerProvider(certificateService);
            _pkcs11Provider = new Providers.Pkcs11SignerProvider(certificateService);
            _pcscProvider = new Providers.PcscSignerProvider(_pcscService, _smartCardSigner, certificateService);
        }

        /// <summary>
        /// Tüm cihazları tespit eder
        /// </summary>
        public async Task<List<DeviceInfo>> DetectDevicesAsync(
            bool includeWindowsCng = true,
            bool includePkcs11 = true,
            bool includePcsc = true)
        {
            var devices = new List<DeviceInfo>();

            if (_logger != null)
            {
                _logger.LogInformation("Cihaz tespiti başlatılıyor: CNG={Cng}, PKCS11={Pkcs11}, PCSC={Pcsc}",
                    includeWindowsCng, includePkcs11, includePcsc);
            }

            var tasks = new List<Task<List<DeviceInfo>>>();

            // IsAvailable is checked before each provider's detection is started, so unavailable
            // back-ends add no task.
            if (includeWindowsCng && _cngProvider.IsAvailable())
            {
                tasks.Add(_cngProvider.DetectDevicesAsync());
            }

            if (includePkcs11 && _pkcs11Provider.IsAvailable())
            {
                tasks.Add(_pkcs11Provider.DetectDevicesAsync());
            }

            if (includePcsc && _pcscProvider.IsAvailable())
            {
                tasks.Add(_pcscProvider.DetectDevicesAsync());
            }

            // All providers run concurrently. If any task faults, WhenAll rethrows and none of the
            // results are returned.
            var results = await Task.WhenAll(tasks);
            foreach (var result in results)
            {
                devices.AddRange(result);
            }

            // Devices are treated as duplicates when Name, Type and SerialNumber all match, and
            // the first one kept follows the provider order CNG, PKCS#11, PC/SC. A null serial
            // becomes an empty segment in the key.
            var uniqueDevices = devices.GroupBy(d => $"{d.Name}_{d.Type}_{d.SerialNumber}")
                                       .Select(g => g.First())
                                       .ToList();

            if (_logger != null)
            {
                _logger.LogInformation("Cihaz tespiti tamamlandı: {Count} cihaz bulundu", uniqueDevices.Count);
            }

            return uniqueDevices;
        }

        /// <summary>
        /// Veri imzalar
        /// </summary>
        public async Task<byte[]> SignDataAsync(byte[] data, DeviceInfo deviceInfo, string pin, string hashAlgorithm)
        {
            if (_logger != null)
            {
                _logger.LogInformation("Veri imzalama başlatılıyor: Cihaz={Device}, Hash={Hash}, Mode={Mode}",
                    deviceInfo.Name, hashAlgorithm, hashAlgorithm);
            }

            // RAW mode için özel kontrol: hashAlgorithm "RAW" ise zaten DigestInfo gönderilmiş olmalı
            if (hashAlgorithm == "RAW")
            {
                // RAW mode: data zaten DigestInfo içeriyor, direkt RSA imzala
                return await SignRawAsync(data, deviceInfo, pin);
            }

            // Normal mode: Device tipine göre imzala
            // Not: Cihaz tipine göre imzalama metodları zaten RSA private key kullanıyor
            // SignRawAsync() sadece PKCS#11 için, diğerleri normal imzalama yapıyor
            if (deviceInfo.Type == "WindowsCNG")
            {
                // CNG cihazları için CngSignerProvider kullan
                // CNG provider içinde zaten RSA private key imzalama yapılıyor
                return await _cngProvider.SignAsync(data, deviceInfo, pin, hashAlgorithm);
            }
            else if (deviceInfo.Type == "PKCS#11")
            {
                return await _pkcs11Provider.SignAsync(data, deviceInfo, pin, hashAlgorithm);
            }
            else if (deviceInfo.Type == "PCSC")
            {
                return await _pcscProvider.SignAsync(data, deviceInfo, pin, hashAlgorithm);
            }

            throw new NotSupportedException($"Cihaz tipi desteklenmiyor: {deviceInfo.Type}");
        }

        /// <summary>
        /// RAW mode imzalama (path document için)
        /// RSASSA-PKCS1-v1_5 padding kullanarak imzalar
        /// </summary>
        private async Task<byte[]> SignRawAsync(byte[] digestInfo, DeviceInfo deviceInfo, string pin)
        {
            if (_logger != null)
            {
                _logger.LogInformation("RAW imzalama başlatılıyor: DigestInfo boyutu={Size}", digestInfo.Length);
            }

            // Sadece PKCS#11 RAW imzalamayı destekler
            if (deviceInfo.Type == "PKCS#11")
            {
                return await _pkcs11Provider.SignRawAsync(digestInfo, deviceInfo, pin, "RAW");
            }
            
            // Diğer cihaz tipleri için normal imzalama
            if (_logger != null)
            {
                _logger.LogWarning("RAW imzalama sadece PKCS#11 için destekleniyor, normal imzalama yapılacak");
            }
            // PC/SC and CNG keys sign the hash that the DigestInfo carries, with its algorithm, so
            // the key builds the same DigestInfo again and the signature matches the document.
            var info = DigestInfo.GetInstance(Asn1Sequence.GetInstance(digestInfo));
            if (deviceInfo.Type == "PCSC")
            {
                return await _smartCardSigner.SignHashAsync(info.GetDigest(), deviceInfo, pin);
            }
            if (deviceInfo.Type == "WindowsCNG")
            {
                var hashName = new HashAlgorithmName(DigestUtilities.GetAlgorithmName(info.AlgorithmID.Algorithm).Replace("-", ""));
                return _cngProvider.LoadCertificate(deviceInfo).GetRSAPrivateKey().SignHash(info.GetDigest(), hashName, RSASignaturePadding.Pkcs1);
            }
            // Any other type is refused by SignDataAsync; passing "SHA-256" instead of "RAW" is
            // what keeps this from recursing.
            return await SignDataAsync(digestInfo, deviceInfo, pin, "SHA-256");
        }

        /// <summary>
        /// PIN doğrular
        /// </summary>
        public async Task<bool> VerifyPinAsync(DeviceInfo deviceInfo, string pin)
        {
            if (_logger != null)
            {
                _logger.LogInformation("PIN doğrulama başlatılıyor: Cihaz={Device}", deviceInfo.Name);
            }

            if (deviceInfo.Type == "WindowsCNG")
            {
                return await _cngProvider.VerifyPinAsync(deviceInfo, pin);
            }
            else if (deviceInfo.Type == "PKCS#11")
            {
                return await _pkcs11Provider.VerifyPinAsync(deviceInfo, pin);
            }
            else if (deviceInfo.Type == "PCSC")
            {
                return await _pcscProvider.VerifyPinAsync(deviceInfo, pin);
            }

            // An unknown type returns false instead of throwing, unlike SignDataAsync.
            if (_logger != null)
            {
                _logger.LogWarning("Bilinmeyen cihaz tipi: {Type}", deviceInfo.Type);
            }

            return false;
        }
    }
}
