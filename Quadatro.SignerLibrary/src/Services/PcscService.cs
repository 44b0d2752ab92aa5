/*
 * Finds smart cards through the Windows PC/SC API in winscard.dll. DetectPcscDevicesAsync opens
 * one system-scope context and passes it to ListReadersAsync, which returns the reader names. It
 * then passes the same context to GetCardInfoAsync, which connects to each reader, reads the
 * card's ATR and builds a DeviceInfo from the certificate service and the ATR lookup. The context
 * is released only after every reader has been handled. Errors at each stage are swallowed, so
 * callers get an empty or partial list instead of an exception; on non-Windows platforms the list
 * is always empty.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Quadatro.SignerLibrary.Models;

namespace Quadatro.SignerLibrary.Services
{
    /// <summary>
    /// PC/SC API tabanlı akıllı kart okuyucu servisi
    /// winscard.dll kullanarak Windows Smart Card API erişimi sağlar
    /// </summary>
    public class PcscService
    {
        /// <summary>
        /// May be null; then no certificate store lookup happens and HasCertificate comes only from
        /// the ATR-based card info.
        /// </summary>
        private readonly CertificateService _certificateService;
        private readonly ISimpleLogger<PcscService> _logger;
        public PcscService(CertificateService certificateService = null, ISimpleLogger<PcscService> logger = null)
        {
            _certificateService = certificateService;
            _logger = logger;
        }

        // PC/SC API sabitleri
        private const uint SCARD_SCOPE_SYSTEM = 2;
        /// <summary>
        /// Shared mode lets other applications keep using the card while this service is connected.
        /// </summary>
        private const uint SCARD_SHARE_SHARED = 2;
        /// <summary>
        /// T0 and T1 are OR-ed together in SCardConnectA so the reader may negotiate either
        /// protocol.
        /// </summary>
        private const uint SCARD_PROTOCOL_T0 = 1;
        private const uint SCARD_PROTOCOL_T1 = 2;
        /// <summary>
        /// Passed to every SCardDisconnect so disconnecting leaves the card as it is, without a
        /// reset or eject.
        /// </summary>
        private const uint SCARD_LEAVE_CARD = 0;
        /// <summary>
        /// ListReadersAsync does not treat this code as a failure; it goes on to the readerSize
        /// check instead of returning early.
        /// </summary>
        private const int SCARD_E_NO_READERS_AVAILABLE = unchecked((int)0x8010002E);

        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        private static extern int SCardEstablishContext(
            uint dwScope,
            IntPtr pvReserved1,
            IntPtr pvReserved2,
            out IntPtr phContext);

        [DllImport("winscard.dll")]
        private static extern int SCardReleaseContext(IntPtr hContext);

        /// <summary>
        /// The reader buffer is an IntPtr so the returned multi-string can be parsed by hand;
        /// calling with IntPtr.Zero only reports the needed length in pcchReaders.
        /// </summary>
        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        private static extern int SCardListReadersA(
            IntPtr hContext,
            string mszGroups,
            IntPtr mszReaders,
            ref int pcchReaders);

        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        private static extern int SCardConnectA(
            IntPtr hContext,
            string szReader,
            uint dwShareMode,
            uint dwPreferredProtocols,
            out IntPtr phCard,
            out uint pdwActiveProtocol);

        [DllImport("winscard.dll")]
        private static extern int SCardDisconnect(IntPtr hCard, uint dwDisposition);

        /// <summary>
        /// The StringBuilder and byte array are filled in place; each ref length carries the buffer
        /// capacity in and the actual length out.
        /// </summary>
        [DllImport("winscard.dll", CharSet = CharSet.Ansi)]
        private static extern int SCardStatusA(
            IntPtr hCard,
            StringBuilder szReaderName,
            ref int pcchReaderLen,
            out uint pdwState,
            out uint pdwProtocol,
            byte[] pbAtr,
            ref int pcbAtrLen);

        /// <summary>
        /// PC/SC cihazlarını tespit eder (API kullanarak)
        /// </summary>
        public async Task<List<DeviceInfo>> DetectPcscDevicesAsync()
        {
            var devices = new List<DeviceInfo>();

            // winscard.dll exists only on Windows, so other platforms return the empty list
            // without calling P/Invoke.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return devices;

            IntPtr context;
            try
            {
                // Any nonzero result, such as when the smart card service is not running, ends
                // detection with an empty list.
                int result = SCardEstablishContext(SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out context);
                if (result != 0)
                    return devices;

                // The inner try/finally releases the context even if reader enumeration throws;
                // the outer catch then swallows that exception.
                try
                {
                    var readers = await ListReadersAsync(context);
                    foreach (var readerName in readers)
                    {
                        // Each reader has its own catch, so one failing reader does not drop the
                        // devices already found on others.
                        try
                        {
                            var device = await GetCardInfoAsync(context, readerName);
                            if (device != null)
                                devices.Add(device);
                        }
                        catch
                        {
                            // Reader erişim hatası
                        }
                    }
                }
                finally
                {
                    // The release must wait until every GetCardInfoAsync call has finished, since
                    // they all use this context.
                    SCardReleaseContext(context);
                }
            }
            catch
            {
                // PC/SC API hatası
            }

            return devices;
        }

        /// <summary>
        /// Reader listesini alır
        /// </summary>
        private Task<List<string>> ListReadersAsync(IntPtr context)
        {
            return Task.Run(() =>
            {
                var readers = new List<string>();
                int readerSize = 0;

                // First call with no buffer, only to learn the total length of the reader list;
                // with the ANSI entry point, characters and bytes are the same count.
                int result = SCardListReadersA(context, null, IntPtr.Zero, ref readerSize);
                if (result != 0 && result != SCARD_E_NO_READERS_AVAILABLE)
                    return readers;

                if (readerSize == 0)
                    return readers;

                // readerSize counts ANSI characters, one byte each, so it can be used directly as
                // the byte size of the allocation.
                IntPtr readerBuffer = Marshal.AllocHGlobal(readerSize);
                try
                {
                    result = SCardListReadersA(context, null, readerBuffer, ref readerSize);
                    if (result == 0)
                    {
                        int offset = 0;
                        // The buffer holds NUL-separated names ending in an extra NUL. For
                        // "A\0BC\0\0" with readerSize 6, offset 0 yields "A" and moves to 2,
                        // offset 2 yields "BC" and moves to 5, then 5 < 5 fails and the loop
                        // stops.
                        while (offset < readerSize - 1)
                        {
                            string readerName = Marshal.PtrToStringAnsi(readerBuffer + offset);
                            // An empty string means the final terminator was reached.
                            if (string.IsNullOrEmpty(readerName))
                                break;
                            readers.Add(readerName);
                            offset += readerName.Length + 1;
                        }
                    }
                }
                finally
                {
                    // Freed in finally so the unmanaged buffer does not leak if parsing throws.
                    Marshal.FreeHGlobal(readerBuffer);
                }

                return readers;
            });
        }

        /// <summary>
        /// Kart bilgilerini alır
        /// </summary>
        private Task<DeviceInfo> GetCardInfoAsync(IntPtr context, string readerName)
        {
            return Task.Run(() =>
            {
                // Starts as Zero so the outer catch can tell whether a connection handle was ever
                // obtained.
                IntPtr cardHandle = IntPtr.Zero;

                try
                {
                    // Kart bağlantısı kur
                    int result = SCardConnectA(
                        context,
                        readerName,
                        SCARD_SHARE_SHARED,
                        SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1,
                        out cardHandle,
                        out uint activeProtocol);

                    // A failed connect, for example an empty reader, yields null, which
                    // DetectPcscDevicesAsync skips.
                    if (result != 0)
                        return null;   // Connect failed, no resource to dispose

                    try
                    {
                        // ATR (Answer To Reset) bilgisini al
                        byte[] atrBuffer = new byte[33]; // Maksimum ATR boyutu
                        // 33 goes in as the capacity, and SCardStatusA writes back the actual ATR
                        // length.
                        int atrLen = atrBuffer.Length;

                        StringBuilder readerNameBuilder = new StringBuilder(256);
                        int readerNameLen = readerNameBuilder.Capacity;

                        result = SCardStatusA(
                            cardHandle,
                            readerNameBuilder,
                            ref readerNameLen,
                            out uint cardState,
                            out uint protocol,
                            atrBuffer,
                            ref atrLen);

                        string atr = null;
                        if (result == 0 && atrLen > 0)
                        {
                            // BitConverter gives dash-separated pairs such as "3B-7F"; removing
                            // the dashes yields "3B7F". atr stays null if the status call fails or
                            // returns no bytes.
                            atr = BitConverter.ToString(atrBuffer, 0, atrLen).Replace("-", "").ToUpper();
                        }

                        // ATR'ye göre kart bilgisini al
                        var cardInfo = AtrDatabase.GetCardInfoByATR(atr);

                        // PC/SC ile sertifika okuma denemesi
                        CertificateInfo certificateInfo = null;
                        // Becomes true either when the store returns a certificate with a
                        // TurkishIdNumber, or from the ATR card info's HasCertificate flag.
                        bool hasCertificate = false;

                        // 1. Önce Windows Certificate Store'dan okumayı dene (en güvenilir)
                        System.Console.WriteLine($"[PC/SC] Reader: {readerName}, ATR: {atr}");
                        System.Console.WriteLine($"[PC/SC] Sertifika okuma başlatılıyor...");
                        try
                        {
                            // Certificate Store'dan okuma (tüm Windows sürümlerinde çalışır)
                            System.Console.WriteLine($"[PC/SC] Windows Certificate Store'dan sertifika aranıyor...");
                            if (_certificateService != null)
                            {
                                certificateInfo = _certificateService.GetCertificateFromPcscReader(readerName);
                                
                                // A store certificate without a TurkishIdNumber counts as not
                                // found and is replaced by the ATR-based info.
                                if (certificateInfo != null && !string.IsNullOrEmpty(certificateInfo.TurkishIdNumber))
                                {
                                    hasCertificate = true;
                                    System.Console.WriteLine($"[PC/SC] ✓ Sertifika bulundu (Windows Certificate Store)!");
                                    System.Console.WriteLine($"[PC/SC] Subject: {certificateInfo.Subject}");
                                    System.Console.WriteLine($"[PC/SC] TC Kimlik: {certificateInfo.TurkishIdNumber ?? "BULUNAMADI"}");
                                    System.Console.WriteLine($"[PC/SC] İsim: {certificateInfo.FullName ?? "BULUNAMADI"}");
                                }
                                else
                                {
                                    System.Console.WriteLine($"[PC/SC] Windows Certificate Store'da gerçek e-imza sertifikası bulunamadı");
                                    System.Console.WriteLine($"[PC/SC] ATR'ye göre varsayılan bilgi kullanılıyor");
                                    // ATR'den kart bilgilerini al (fallback)
                                    certificateInfo = _certificateService.GetCertificateInfoFromATR(atr);
                                    // certificateInfo now comes from the ATR, but hasCertificate
                                    // is still decided by the AtrDatabase entry alone.
                                    hasCertificate = cardInfo != null && cardInfo.HasCertificate;
                                }
                            }
                            else
                            {
                                hasCertificate = cardInfo != null && cardInfo.HasCertificate;
                            }
                        }
                        catch (Exception certEx)
                        {
                            // Any exception from the store lookup falls back in the same way as
                            // the not-found branch.
                            System.Console.WriteLine($"[PC/SC] Sertifika okuma hatası: {certEx.Message}");
                            // Sertifika okuma hatası - ATR tabanlı fallback
                            if (_certificateService != null)
                            {
                                certificateInfo = _certificateService.GetCertificateInfoFromATR(atr);
                            }
                            hasCertificate = cardInfo != null && cardInfo.HasCertificate;
                        }

                        // Name prefers the certificate subject, then the ATR card name, then
                        // "Smart Card". Type is always "PKCS#11" here, and hash algorithms default
                        // to SHA-256/384/512 when no certificate supplies them.
                        return new DeviceInfo
                        {
                            Name = certificateInfo?.Subject ?? cardInfo?.Name ?? "Smart Card",
                            Type = "PKCS#11",
                            Model = cardInfo?.Model ?? "Smart Card Reader",
                            HasCertificate = hasCertificate,
                            SerialNumber = certificateInfo?.SerialNumber,
                            Atr = atr,
                            Reader = readerName,
                            Certificate = certificateInfo,
                            SupportedHashAlgorithms = certificateInfo?.SupportedHashAlgorithms ?? new List<string> { "SHA-256", "SHA-384", "SHA-512" },
                            DefaultHashAlgorithm = certificateInfo?.DefaultHashAlgorithm ?? "SHA-256"
                        };
                    }
                    finally
                    {
                        // Runs after the DeviceInfo is built, so the card is released on both the
                        // return and the exception paths of the inner block.
                        SCardDisconnect(cardHandle, SCARD_LEAVE_CARD);
                    }
                }
                catch
                {
                    // Any exception makes this reader yield null. The disconnect here has its own
                    // catch so cleanup cannot throw a second exception.
                    if (cardHandle != IntPtr.Zero)
                    {
                        try { SCardDisconnect(cardHandle, SCARD_LEAVE_CARD); } catch { }
                    }
                    return null;
                }
            });
        }
    }
}
