/*
 * Offers PAdES PDF signing with the same inputs as CAdESSigner.SignFileAsync, but SignPDFAsync
 * throws NotSupportedException on every call, naming a separate backend service for PDF files.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Quadatro.SignerLibrary.Models;

namespace Quadatro.SignerLibrary.Services
{
    /// <summary>
    /// PAdES (PDF Advanced Electronic Signatures) imzalama
    /// </summary>
    public class PAdESSigner
    {
        private readonly ISignatureDeviceService _deviceService;
        private readonly CAdESSigner _cadesSigner;

        public PAdESSigner(ISignatureDeviceService deviceService, CAdESSigner cadesSigner)
        {
            _deviceService = deviceService;
            _cadesSigner = cadesSigner;
        }

        /// <summary>
        /// PDF dosyasını PAdES standardında imzalar
        /// </summary>
        public Task<byte[]> SignPDFAsync(byte[] pdfContent, DeviceInfo deviceInfo, string pin, SignRequest request)
        {
            // The exception is thrown directly rather than returned in a faulted Task, so it
            // surfaces at the call itself, before any await.
            throw new NotSupportedException("PAdES (PDF) imzalama .NET 4.5.1 Quadatro.SignerLibrary içinde desteklenmiyor. PDF dosyaları için .NET 6+ backend servisindeki PAdES implementasyonunu kullanın.");
        }
    }
}
