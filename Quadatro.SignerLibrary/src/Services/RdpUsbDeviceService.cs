using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Quadatro.SignerLibrary.Models;
using Quadatro.SignerLibrary.Services;

namespace Quadatro.SignerLibrary.Services
{
    /// <summary>
    /// RDP session'larında USB cihaz yönlendirmesi tespiti için servis
    /// Mantık:
    /// 1. RDP session tespiti
    /// 2. USB cihaz enumeration (WMI)
    /// 3. USB cihaz filtreleme (kart okuyucu, akıllı kart okuyucu vb.)
    /// 4. USB üzerinden PKCS#11/PC-SC erişim denemesi
    /// </summary>
    public class RdpUsbDeviceService
    {
        private readonly ISimpleLogger<RdpUsbDeviceService> _logger;
        private readonly CertificateService _certificateService;
        public RdpUsbDeviceService(CertificateService certificateService = null, ISimpleLogger<RdpUsbDeviceService> logger = null)
        {
            _certificateService = certificateService;
            _logger = logger;
        }

        // Windows System Metrics sabitleri
        private const int SM_REMOTESESSION = 0x1000;

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int nIndex);

        /// <summary>
        /// RDP session tespiti
        /// SESSIONNAME environment variable ve system metric kontrolü
        /// </summary>
        /// <returns>RDP session ise true, değilse false</returns>
        public bool IsRdpSession()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return false;

            try
            {
                // Method 1: SESSIONNAME environment variable kontrolü
                string sessionName = Environment.GetEnvironmentVariable("SESSIONNAME");
                // Console sessions usually have SESSIONNAME "Console", and remote desktop sessions
                // start with "RDP". When the variable is missing, the check falls through to the
                // system metric.
                if (!string.IsNullOrEmpty(sessionName) && sessionName.StartsWith("RDP", StringComparison.OrdinalIgnoreCase))
                {
                    if (_logger != null)
                    {
                        _logger.LogInformation("RDP session tespit edildi: {SessionName}", sessionName);
                    }
                    return true;
                }

                // Method 2: System metric kontrolü (SM_REMOTESESSION)
                if (IsRemoteSession())
                {
                    if (_logger != null)
                    {
                        _logger.LogInformation("Remote session tespit edildi");
                    }
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogWarning(ex, "RDP session kontrolü sırasında hata");
                }
                return false;
            }
        }

        /// <summary>
        /// RDP USB cihaz yönlendirmesi tespiti
        /// RDP session'larında yerel USB cihazların yönlendirildiği cihazları tespit eder
        /// </summary>
        /// <returns>Tespit edilen RDP USB cihazları</returns>
        public async Task<List<DeviceInfo>> DetectRdpUsbDevicesAsync()
        {
            var devices = new List<DeviceInfo>();

            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return devices;

            // RDP session değilse RDP USB tespiti yapılmaz
            if (!IsRdpSession())
            {
                if (_logger != null)
                {
                    _logger.LogInformation("RDP session değil, USB cihaz tespiti atlanıyor");
                }
                return devices;
            }

            try
            {
                if (_logger != null)
                {
                    _logger.LogInformation("RDP USB cihaz tespiti başlatılıyor");
                }

                // Yöntem 1: Windows Management Instrumentation (WMI) ile USB cihaz enumeration
                var usbDevices = await GetUsbDevicesViaWmiAsync();
                
                foreach (var usbDevice in usbDevices)
                {
                    // USB cihaz filtreleme: Sadece kart okuyucu, akıllı kart okuyucu cihazları
                    if (IsSignatureDevice(usbDevice))
                    {
                        var deviceInfo = ConvertToDeviceInfo(usbDevice);
                        if (deviceInfo != null)
                        {
                            devices.Add(deviceInfo);
                        }
                    }
                }

                if (_logger != null)
                {
                    _logger.LogInformation("RDP USB cihaz tespiti tamamlandı: {Count} cihaz bulundu", devices.Count);
                }
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogError(ex, "RDP USB cihaz tespiti sırasında hata");
                }
            }

            return devices;
        }

        /// <summary>
        /// Windows Management Instrumentation (WMI) ile USB cihaz enumeration
        /// </summary>
        private Task<List<UsbDeviceInfo>> GetUsbDevicesViaWmiAsync()
        {
            return Task.Run(() =>
            {
                var devices = new List<UsbDeviceInfo>();

                try
                {
                    // WMI Query: Win32_PnPEntity - Plug and Play cihazları
                    using (var searcher = new System.Management.ManagementObjectSearcher(
                        "SELECT * FROM Win32_PnPEntity WHERE PNPClass = 'USB' OR Description LIKE '%USB%'"))
                    {
                        // The collection and each object hold COM resources, so both are disposed
                        // here rather than left to finalization.
                        using (var results = searcher.Get())
                        {
                            foreach (System.Management.ManagementObject obj in results)
                            {
                                try
                                {
                                    var device = new UsbDeviceInfo
                                    {
                                        Name = obj["Name"]?.ToString() ?? "",
                                        Description = obj["Description"]?.ToString() ?? "",
                                        DeviceID = obj["DeviceID"]?.ToString() ?? "",
                                        PNPDeviceID = obj["PNPDeviceID"]?.ToString() ?? "",
                                        Manufacturer = obj["Manufacturer"]?.ToString() ?? "",
                                        Status = obj["Status"]?.ToString() ?? ""
                                    };

                                    // Entities with no Name are dropped. IsSignatureDevice and the
                                    // naming logic depend on Name being present.
                                    if (!string.IsNullOrEmpty(device.Name))
                                    {
                                        devices.Add(device);
                                    }
                                }
                                catch
                                {
                                    // Bir cihaz işlenirken hata olursa devam et
                                }
                                finally
                                {
                                    obj.Dispose();
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (_logger != null)
                    {
                        _logger.LogWarning(ex, "WMI ile USB cihaz tespiti sırasında hata");
                    }
                }

                return devices;
            });
        }

        /// <summary>
        /// USB cihazın e-imza cihazı olup olmadığını kontrol eder
        /// Kart okuyucu, akıllı kart okuyucu, token cihazları
        /// </summary>
        private bool IsSignatureDevice(UsbDeviceInfo device)
        {
            // Both fields default to empty rather than null, so an empty check is enough here.
            if (string.IsNullOrEmpty(device.Name) && string.IsNullOrEmpty(device.Description))
                return false;

            // Name and Description are joined so a keyword in either one matches, for example
            // "Generic USB" + "Smart Card Reader".
            string searchText = (device.Name + " " + device.Description).ToUpperInvariant();

            // E-imza cihaz kategorileri
            string[] signatureKeywords = new[]
            {
                "SMART CARD", "SMARTCARD", "CARD READER", "TOKEN", "E-IMZA", "E-İMZA", "EIMZA",
                "DIGITAL SIGNATURE", "PKCS#11", "KAMUSM", "TUĞRA", "E-GÜVEN", "EGUVEN",
                "GEMALTO", "OBERTHUR", "SAFENET", "ETOKEN", "IDGO", "IDPRIME", "ID-ONE",
                "CERTIFICATE", "SERTIFIKA", "CRYPTO", "CRYPTOGRAPHIC"
            };

            // The comparison is already case-insensitive, and ToUpperInvariant above keeps a
            // lowercase i an I under any culture, so it does not change which keywords match. Matching is by substring, so "TOKEN" also matches "ETOKEN".
            return signatureKeywords.Any(keyword => searchText.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// USB cihaz bilgisini DeviceInfo'ya dönüştürür
        /// Sertifika okuma denemesi yapılır
        /// </summary>
        private DeviceInfo ConvertToDeviceInfo(UsbDeviceInfo usbDevice)
        {
            try
            {
                CertificateInfo certificateInfo = null;
                bool hasCertificate = false;

                // RDP USB cihaz sözde cihaz (pseudo device) olduğu için PC/SC erişimi mümkün değil
                // Ancak USB cihaz üzerinden sertifika okuma denemesi Windows Certificate Store'dan yapılabilir
                if (IsPcscCompatible(usbDevice) && _certificateService != null)
                {
                    try
                    {
                        // Windows Certificate Store'dan okuma (PC/SC reader adı kullanılarak)
                        certificateInfo = _certificateService.GetCertificateFromPcscReader(usbDevice.Name);
                        // Here any non-null result counts as a certificate. No Turkish ID number
                        // is required, unlike in PcscService.
                        if (certificateInfo != null)
                        {
                            hasCertificate = true;
                        }
                    }
                    catch
                    {
                        // Sertifika okuma hatası - cihaz bilgisi basit kalır
                    }
                }

                var deviceInfo = new DeviceInfo
                {
                    Name = certificateInfo?.Subject ?? 
                           (!string.IsNullOrEmpty(usbDevice.Name) ? usbDevice.Name : 
                            !string.IsNullOrEmpty(usbDevice.Description) ? usbDevice.Description : "USB Device"),
                    Type = "RDP USB",
                    Model = usbDevice.Manufacturer + " " + usbDevice.Name,
                    HasCertificate = hasCertificate,
                    SerialNumber = certificateInfo?.SerialNumber ?? ExtractSerialNumber(!string.IsNullOrEmpty(usbDevice.DeviceID) ? usbDevice.DeviceID : usbDevice.PNPDeviceID),
                    Certificate = certificateInfo,
                    SupportedHashAlgorithms = certificateInfo?.SupportedHashAlgorithms ?? new List<string> { "SHA-256", "SHA-384", "SHA-512" },
                    DefaultHashAlgorithm = certificateInfo?.DefaultHashAlgorithm ?? "SHA-256"
                };

                // Uyumluluğa göre cihaz tipini belirle
                if (IsPcscCompatible(usbDevice))
                {
                    deviceInfo.Type = "RDP USB (PC/SC)";
                }
                else if (IsPkcs11Compatible(usbDevice))
                {
                    deviceInfo.Type = "RDP USB (PKCS#11)";
                }

                return deviceInfo;
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogWarning(ex, "USB cihaz bilgisi dönüştürülürken hata");
                }
                return null;
            }
        }

        /// <summary>
        /// Device ID'den serial number çıkarır
        /// </summary>
        private string ExtractSerialNumber(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
                return null;

            // Device ID formatı genellikle: USB\VID_XXXX&PID_XXXX\serial
            var parts = deviceId.Split('\\');
            // For "USB\VID_1234&PID_5678\ABC123" this gives "ABC123". An ID with fewer than three
            // segments gives null.
            if (parts.Length >= 3)
            {
                return parts[2]; // Üçüncü kısım genellikle serial number
            }

            return null;
        }

        /// <summary>
        /// PC/SC uyumlu cihaz olup olmadığını kontrol eder
        /// </summary>
        private bool IsPcscCompatible(UsbDeviceInfo device)
        {
            string name = (device.Name + " " + device.Description).ToUpper();
            return name.IndexOf("SMART CARD", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("CARD READER", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("SCARD", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// PKCS#11 uyumlu cihaz olup olmadığını kontrol eder
        /// </summary>
        private bool IsPkcs11Compatible(UsbDeviceInfo device)
        {
            string name = (device.Name + " " + device.Description).ToUpper();
            return name.IndexOf("TOKEN", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("KAMUSM", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("TUĞRA", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("E-GÜVEN", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Remote session kontrolü (SM_REMOTESESSION)
        /// </summary>
        private bool IsRemoteSession()
        {
            try
            {
                // A nonzero SM_REMOTESESSION value means the process runs in a remote session.
                return GetSystemMetrics(SM_REMOTESESSION) != 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// USB cihaz bilgisi sınıfı
        /// </summary>
        private class UsbDeviceInfo
        {
            public string Name { get; set; }
            public string Description { get; set; }
            public string DeviceID { get; set; }
            public string PNPDeviceID { get; set; }
            public string Manufacturer { get; set; }
            public string Status { get; set; }

            /// <summary>
            /// Defaults to empty strings so that string concatenation and emptiness checks never
            /// see null.
            /// </summary>
            public UsbDeviceInfo()
            {
                Name = string.Empty;
                Description = string.Empty;
                DeviceID = string.Empty;
                PNPDeviceID = string.Empty;
                Manufacturer = string.Empty;
                Status = string.Empty;
            }
        }
    }
}
