/*
 * Routes a signing request to one of four format-specific signers, chosen by the start of
 * request.SignatureFormat. SignFileAsync reads a file, signs its bytes and wraps the outcome in a
 * SignedDataResponse, turning signing errors into a failed response. SignDataAsync checks its
 * arguments and returns the signed bytes directly, letting errors propagate. Both end in
 * SignDataInternalAsync, which picks the signer. The logger is optional and every use of it is
 * null-checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Quadatro.SignerLibrary.Dto;
using Quadatro.SignerLibrary.Models;

namespace Quadatro.SignerLibrary.Services
{
    /// <summary>
    /// Gelişmiş İmza Servisi - Tüm formatları destekler
    /// XAdES, CAdES, PAdES imzaları tek noktadan yönetilir
    /// </summary>
    public class AdvancedSignatureService : IAdvancedSignatureService
    {
        private readonly ISignatureDeviceService _deviceService;
        private readonly XAdESSigner _xadesSigner;
        private readonly CAdESSigner _cadesSigner;
        private readonly PAdESSigner _padesSigner;
        private readonly ASiCSigner _asicSigner;
        private readonly ISimpleLogger<AdvancedSignatureService> _logger;

        /// <summary>
        /// No argument is null-checked; a missing signer fails only when a request for its format
        /// arrives.
        /// </summary>
        public AdvancedSignatureService(
            ISignatureDeviceService deviceService,
            XAdESSigner xadesSigner,
            CAdESSigner cadesSigner,
            PAdESSigner padesSigner,
            ASiCSigner asicSigner,
            ISimpleLogger<AdvancedSignatureService> logger = null)
        {
            _deviceService = deviceService;
            _xadesSigner = xadesSigner;
            _cadesSigner = cadesSigner;
            _padesSigner = padesSigner;
            _asicSigner = asicSigner;
            _logger = logger;
        }

        /// <summary>
        /// Desteklenen imza formatlarını listeler
        /// </summary>
        public Dictionary<string, object> GetSupportedFormats()
        {
            // Builds a fresh dictionary on every call. The profile names are descriptive only:
            // dispatch looks at the family prefix, so an unlisted profile such as "XAdES-Foo"
            // still reaches the XAdES signer.
            return new Dictionary<string, object>
            {
                {
                    "XAdES", new Dictionary<string, object>
                    {
                        { "profiles", new[] { "XAdES-BES", "XAdES-EPES", "XAdES-T", "XAdES-C", "XAdES-X", "XAdES-XL", "XAdES-A" } },
                        { "description", "XML Advanced Electronic Signatures" }
                    }
                },
                {
                    "CAdES", new Dictionary<string, object>
                    {
                        { "profiles", new[] { "CAdES-BES", "CAdES-EPES", "CAdES-T", "CAdES-C", "CAdES-X", "CAdES-XL", "CAdES-A" } },
                        { "description", "CMS Advanced Electronic Signatures" }
                    }
                },
                {
                    "PAdES", new Dictionary<string, object>
                    {
                        { "profiles", new[] { "PAdES-BES", "PAdES-EPES", "PAdES-T", "PAdES-LT", "PAdES-LTA" } },
                        { "description", "PDF Advanced Electronic Signatures" }
                    }
                },
                {
                    "ASiC", new Dictionary<string, object>
                    {
                        { "profiles", new[] { "ASiC-S", "ASiC-E" } },
                        { "description", "Associated Signature Container" }
                    }
                }
            };
        }

        /// <summary>
        /// Dosyayı gelişmiş imza formatında imzalar
        /// Format, request.SignatureFormat'tan alınır
        /// </summary>
        public async Task<SignedDataResponse> SignFileAsync(
            string filePath,
            DeviceInfo deviceInfo,
            string pin,
            SignRequest request)
        {
            // Dosya kontrolü
            if (string.IsNullOrEmpty(filePath))
            {
                // The path checks sit outside the try, so an empty path or missing file throws to
                // the caller instead of producing a failed response.
                throw new ArgumentException("Dosya yolu gerekli", nameof(filePath));
            }

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Dosya bulunamadı", filePath);
            }

            if (_logger != null)
            {
                // request is used here without a null check, so with a logger present a null
                // request throws before the try; without a logger it fails inside the try and
                // comes back as a failed response.
                _logger.LogInformation("Dosya imzalama başlatılıyor: {FilePath}, Format={Format}",
                    filePath, request.SignatureFormat);
            }

            // Everything from reading the file to signing is inside the try. The deviceInfo and
            // pin arguments are what get used; request.DeviceInfo and request.Pin are ignored on
            // this path.
            try
            {
                // Dosyayı oku
                byte[] fileContent = File.ReadAllBytes(filePath);

                // İmzala (format request'ten alınır)
                byte[] signedData = await SignDataInternalAsync(fileContent, deviceInfo, pin, request);

                return new SignedDataResponse
                {
                    Success = true,
                    SignedData = signedData,
                    OriginalFileName = Path.GetFileName(filePath),
                    SignatureFormat = request.SignatureFormat
                };
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogError(ex, "Dosya imzalama hatası: {Error}", ex.Message);
                }

                // Only the message reaches the caller; the exception itself goes to the log, if
                // one is set.
                return new SignedDataResponse
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Veriyi gelişmiş imza formatında imzalar
        /// </summary>
        public async Task<byte[]> SignDataAsync(byte[] data, SignRequest request)
        {
            // An empty array is rejected as well as null.
            if (data == null || data.Length == 0)
            {
                throw new ArgumentException("Veri gerekli", nameof(data));
            }

            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (request.DeviceInfo == null)
            {
                throw new ArgumentException("Cihaz bilgisi gerekli", nameof(request));
            }

            // Unlike SignFileAsync, the device and PIN come from the request, and exceptions from
            // signing are not caught.
            return await SignDataInternalAsync(data, request.DeviceInfo, request.Pin, request);
        }

        #region Private Methods

        /// <summary>
        /// Internal imzalama metodu - formatı belirler
        /// </summary>
        private async Task<byte[]> SignDataInternalAsync(
            byte[] data,
            DeviceInfo deviceInfo,
            string pin,
            SignRequest request)
        {
            // Only null falls back to XAdES-BES; an empty string matches no prefix and ends in
            // NotSupportedException.
            string format = request.SignatureFormat ?? "XAdES-BES";

            if (_logger != null)
            {
                _logger.LogInformation("İmzalama başlatılıyor: Format={Format}, Hash={Hash}",
                    format, request.HashAlgorithm);
            }

            // Formata göre doğru imzalayıcıyı seç
            if (format.StartsWith("XAdES", StringComparison.OrdinalIgnoreCase))
            {
                // Matching is by prefix without case, so "xades-t" and "XAdES-XL" both land here;
                // the full format string reaches the signer inside request.
                return await _xadesSigner.SignXMLAsync(data, deviceInfo, pin, request);
            }
            else if (format.StartsWith("CAdES", StringComparison.OrdinalIgnoreCase))
            {
                return await _cadesSigner.SignFileAsync(data, deviceInfo, pin, request);
            }
            else if (format.StartsWith("PAdES", StringComparison.OrdinalIgnoreCase))
            {
                return await _padesSigner.SignPDFAsync(data, deviceInfo, pin, request);
            }
            else if (format.StartsWith("ASiC", StringComparison.OrdinalIgnoreCase))
            {
                // Tek dosya için ASiC imzalama
                var files = new List<FileToSign>
                {
                    new FileToSign { Name = "document.bin", Content = data, MimeType = "application/octet-stream" }
                };
                // The data becomes a single-entry container under the fixed name document.bin with
                // a generic binary MIME type, whatever the original file was.
                return await _asicSigner.SignFilesAsync(files, deviceInfo, pin, request);
            }
            else
            {
                // Reached for any other value, including the SignRequest default "BASIC".
                throw new NotSupportedException($"İmza formatı desteklenmiyor: {format}");
            }
        }

        #endregion
    }
}
