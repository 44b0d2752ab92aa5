/*
 * Signs with keys held on PKCS#11 tokens. DetectDevicesAsync loads each library path from
 * Pkcs11PathConfiguration, turns every slot with a token present into a DeviceInfo and picks one
 * certificate per slot. VerifyPinAsync, SignAsync and SignRawAsync instead work through one
 * cached, logged-in session: GetOrCreateSession keys it on library path, slot id and a SHA-256
 * hash of the PIN, and FindPrivateKey caches the chosen key handle for the life of that session.
 * All cache fields are guarded by _sessionLock, and the cached session is only ever dropped
 * through DisposeSessionInternal, which resets every field together. RSA data is signed with
 * CKM_RSA_PKCS as given; an ECC certificate routes SignRawAsync to CKM_ECDSA over a raw hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Quadatro.SignerLibrary.Core;
using Quadatro.SignerLibrary.Helper;
using Quadatro.SignerLibrary.Models;
using Quadatro.SignerLibrary.Services;

namespace Quadatro.SignerLibrary.Providers
{
    /// <summary>
    /// PKCS#11 tabanlı USB dongle signer provider
    /// </summary>
    public class Pkcs11SignerProvider : ISignerProvider, IDisposable
    {
        /// <summary>
        /// Used only by GetCertificateInfoFromSlot to turn a token certificate into a
        /// CertificateInfo.
        /// </summary>
        private readonly CertificateService _certificateService;
        /// <summary>
        /// Optional; every use is null-guarded, while LogToFile writes its trace whether or not a
        /// logger is set.
        /// </summary>
        private readonly ISimpleLogger<Pkcs11SignerProvider> _logger;

        // Cached session ve library - performans için
        private IPkcs11Library _cachedLibrary;
        /// <summary>
        /// Non-null only after a successful Login, so GetOrCreateSession's cache check can rely on
        /// it together with the key fields below.
        /// </summary>
        private ISession _cachedSession;
        /// <summary>
        /// Valid only for the current _cachedSession; GetOrCreateSession and DisposeSessionInternal
        /// both null it whenever the session changes.
        /// </summary>
        private IObjectHandle _cachedPrivateKey;
        private string _cachedLibPath;
        /// <summary>
        /// Reset to 0 on dispose; that cannot cause a false cache hit because the cache check also
        /// requires _cachedSession to be non-null.
        /// </summary>
        private int _cachedSlotId;
        /// <summary>
        /// Base64 SHA-256 of the PIN from ComputePinHash, compared so that a different PIN forces a
        /// new session and a new Login.
        /// </summary>
        private string _cachedPinHash;
        /// <summary>
        /// Set true only after Login succeeds and false in DisposeSessionInternal; it is the last
        /// condition of the cache check.
        /// </summary>
        private bool _isLoggedIn;
        /// <summary>
        /// Set by Dispose so that a second Dispose call returns early.
        /// </summary>
        private bool _disposed;

        public string ProviderName => "PKCS#11";

        /// <summary>
        /// Session cache thread-safe erişim için lock
        /// </summary>
        private readonly object _sessionLock = new object();

        /// <summary>
        /// The certificate service is needed at detection time; the logger may be null.
        /// </summary>
        public Pkcs11SignerProvider(CertificateService certificateService, ISimpleLogger<Pkcs11SignerProvider> logger = null)
        {
            _certificateService = certificateService;
            _logger = logger;
        }

        /// <summary>
        /// Availability is reported unconditionally; a library that fails to load shows up later,
        /// as a logged warning in DetectDevicesAsync or as an exception from GetOrCreateSession.
        /// </summary>
        public bool IsAvailable()
        {
            return true;
        }

        /// <summary>
        /// Kütüphane yükler - ÖNCE OsLocking ile dene (PIN cache için), sonra NoLocking'e fallback
        /// </summary>
        private IPkcs11Library LoadLibraryWithFallback(Pkcs11InteropFactories factory, string libPath)
        {
            // The first attempt loads the library as AppType.MultiThreaded; only an exception
            // whose message contains CKR_ARGUMENTS_BAD leads to a second load as SingleThreaded.
            try
            {
                // ÖNCE OsLocking ile dene - PIN cache için gerekli
                return factory.Pkcs11LibraryFactory.LoadPkcs11Library(factory, libPath, AppType.MultiThreaded);
            }
            catch (Exception ex)
            {
                // CKR_ARGUMENTS_BAD hatası sadece token'lı cihazlarda olur
                if (ex.Message.Contains("CKR_ARGUMENTS_BAD"))
                {
                    // Token yokken veya bazı kütüphanelerde NoLocking gerekli olabilir
                    return factory.Pkcs11LibraryFactory.LoadPkcs11Library(factory, libPath, AppType.SingleThreaded);
                }
                // Any other load failure is rethrown with its original stack, so callers see the
                // library's own error.
                throw;
            }
        }

        /// <summary>
        /// Cache'lenmiş session döndürür veya yeni session açar
        /// </summary>
        private ISession GetOrCreateSession(string libPath, int slotId, string pin)
        {
            // Monitor locks are reentrant, so SignAsync and SignWithECC can hold _sessionLock and
            // still call in here on the same thread.
            lock (_sessionLock)
            {
                // The hash is computed before any token access, so a null PIN fails here with
                // ArgumentNullException from Encoding.GetBytes.
                string pinHash = ComputePinHash(pin);

                // Aynı ayarlarla session varsa ve hala logged in ise cache'den dön
                if (_cachedSession != null &&
                    _cachedLibPath == libPath &&
                    _cachedSlotId == slotId &&
                    _cachedPinHash == pinHash &&
                    _isLoggedIn)
                {
                    // A hit performs no new Login, so a repeated call with the same PIN succeeds
                    // without the token checking the PIN again.
                    LogToFile("Session cache HIT - mevcut session kullanılıyor");
                    return _cachedSession;
                }

                // Yeni session gerekiyor - eski session'ı temizle
                LogToFile("Session cache MISS - yeni session açılıyor");
                // The old session is logged out and closed before the new library is loaded, so at
                // most one cached session exists at any time.
                DisposeSessionInternal();

                // Yeni session aç
                var factories = new Pkcs11InteropFactories();
                // Each miss loads the library again through a fresh factory set; the previous
                // instance was already disposed above.
                var library = LoadLibraryWithFallback(factories, libPath);

                // Only slots that currently hold a token are listed; a removed token therefore
                // ends in the "Slot bulunamadı" exception rather than in a stale handle.
                var slots = library.GetSlotList(SlotsType.WithTokenPresent);
                // SlotId is cast to int to match DeviceInfo.Slot, which DetectDevicesAsync filled
                // with the same cast.
                var slot = slots.FirstOrDefault(s => (int)s.SlotId == slotId);
                if (slot == null)
                {
                    // The freshly loaded library is disposed before throwing, because it has not
                    // been stored in the cache yet.
                    library.Dispose();
                    throw new Exception("Slot bulunamadı");
                }

                // A read-write session is opened; the login made on it is what FindPrivateKey and
                // Sign rely on for private objects.
                var session = slot.OpenSession(SessionType.ReadWrite);
                // A wrong PIN throws from Login; the session and library are not cached yet, so
                // they are closed here, and the fields keep the reset values from
                // DisposeSessionInternal.
                try
                {
                    try
                    {
                        session.Login(CKU.CKU_USER, pin);
                    }
                    catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
                    {
                        // The token's login belongs to the whole process, so another provider
                        // instance may hold it; logging out and in again still checks this PIN.
                        session.Logout();
                        session.Login(CKU.CKU_USER, pin);
                    }
                }
                catch
                {
                    session.Dispose();
                    library.Dispose();
                    throw;
                }

                // Cache'e kaydet
                _cachedLibrary = library;
                // These fields are written only after Login has succeeded, so a cached session is
                // always a logged-in one for exactly this path, slot and PIN hash.
                _cachedSession = session;
                _cachedLibPath = libPath;
                _cachedSlotId = slotId;
                _cachedPinHash = pinHash;
                _isLoggedIn = true;
                _cachedPrivateKey = null; // Private key cache'i temizle

                // The private key handle is looked up lazily by FindPrivateKey on the first
                // signature made on this session.
                LogToFile("Yeni session açıldı ve login yapıldı");
                return session;
            }
        }

        /// <summary>
        /// PIN'in SHA-256 özetini döndürür (session cache karşılaştırması için)
        /// </summary>
        private static string ComputePinHash(string pin)
        {
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                // SHA-256 gives 32 bytes, which Base64 encodes as a 44-character string; the same
                // PIN therefore always yields the same string for the comparison.
                return Convert.ToBase64String(sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(pin)));
            }
        }

        /// <summary>
        /// Session bozulduğunda recovery mekanizması - session'ı yeniden açar
        /// </summary>
        private ISession RecoverSession(string libPath, int slotId, string pin)
        {
            // Used only on the signing retry paths, after a Pkcs11Exception other than a wrong
            // PIN.
            LogToFile("Session recovery - hata sonrası yeniden açılıyor");
            lock (_sessionLock)
            {
                // Clearing the cache first guarantees that the following GetOrCreateSession misses
                // and opens a new library, session and login.
                DisposeSessionInternal();
            }
            return GetOrCreateSession(libPath, slotId, pin);
        }

        /// <summary>
        /// Private key bulur ve cache'ler
        /// </summary>
        private IObjectHandle FindPrivateKey(ISession session, DeviceInfo device, bool forceRefresh = false)
        {
            // The lock guards only the cache read here; SignAsync and SignWithECC already hold it
            // for the whole search.
            lock (_sessionLock)
            {
                // Cache'de varsa ve refresh gerekmiyorsa dön
                if (_cachedPrivateKey != null && !forceRefresh)
                {
                    LogToFile("Private key cache HIT");
                    return _cachedPrivateKey;
                }
            }

            // Only the object class is matched, so after login every private key on the token is a
            // candidate.
            var findTemplate = new List<IObjectAttribute>
            {
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY)
            };

            var privateKeyHandles = session.FindAllObjects(findTemplate);
            // A token without any private key object fails signing here, before a mechanism is
            // created.
            if (privateKeyHandles.Count == 0)
                throw new Exception("Private key bulunamadı");

            IObjectHandle selectedKey = null;
            byte[] targetId = null;

            // ID ile eşleştirme
            if (device?.Certificate != null && !string.IsNullOrEmpty(device.Certificate.Pkcs11IdHex))
            {
                try
                {
                    // Two hex characters make each byte, e.g. "0A1B" gives 4/2 = 2 bytes {0x0A,
                    // 0x1B}; GetCertificateInfoFromSlot builds this string from CKA_ID the same
                    // way in reverse.
                    targetId = Enumerable.Range(0, device.Certificate.Pkcs11IdHex.Length / 2)
                        .Select(i => Convert.ToByte(device.Certificate.Pkcs11IdHex.Substring(i * 2, 2), 16))
                        .ToArray();
                }
                catch
                {
                    // A character that is not hex makes Convert.ToByte throw; the ID is then
                    // dropped and the first key is used.
                    targetId = null;
                }
            }

            // Keys are matched on CKA_ID, the attribute that pairs a certificate object with its
            // private key on the token.
            if (targetId != null)
            {
                foreach (var keyHandle in privateKeyHandles)
                {
                    try
                    {
                        // A key whose ID cannot be read is skipped by the empty catch instead of
                        // ending the search.
                        var keyIdAttrs = session.GetAttributeValue(keyHandle, new List<CKA> { CKA.CKA_ID });
                        var keyIdBytes = keyIdAttrs.Count > 0 ? keyIdAttrs[0].GetValueAsByteArray() : null;
                        // Only an exact byte-for-byte match selects a key; the loop stops at the
                        // first one.
                        if (keyIdBytes != null && keyIdBytes.SequenceEqual(targetId))
                        {
                            selectedKey = keyHandle;
                            break;
                        }
                    }
                    catch { }
                }
            }

            // ID eşleşmezse ilk key'i al
            if (selectedKey == null)
                selectedKey = privateKeyHandles[0];

            // Cache'le
            lock (_sessionLock)
            {
                // The handle is cached without the device, and stays valid only while the same
                // session is kept.
                _cachedPrivateKey = selectedKey;
            }

            LogToFile("Private key bulundu ve cache'lendi");
            return selectedKey;
        }

        /// <summary>
        /// Session ve library'yi kapatır (lock olmadan çağrılır)
        /// </summary>
        private void DisposeSessionInternal()
        {
            // Logout and close are each wrapped separately so that a broken session still gets
            // closed and the library still gets disposed.
            if (_cachedSession != null)
            {
                try { _cachedSession.Logout(); } catch { }
                try { _cachedSession.CloseSession(); } catch { }
                _cachedSession = null;
            }

            // The library is disposed after its session, since the session belongs to it.
            if (_cachedLibrary != null)
            {
                try { _cachedLibrary.Dispose(); } catch { }
                _cachedLibrary = null;
            }

            // Resetting every key field makes the next GetOrCreateSession call a guaranteed miss.
            _isLoggedIn = false;
            _cachedPrivateKey = null;
            _cachedLibPath = null;
            _cachedSlotId = 0;
            _cachedPinHash = null;
        }

        /// <summary>
        /// Provider dispose edildiğinde session temizliği
        /// </summary>
        public void Dispose()
        {
            // The flag is read before the lock, and the cache is cleared under it, so a signature
            // holding the lock finishes before teardown starts.
            if (_disposed) return;

            lock (_sessionLock)
            {
                DisposeSessionInternal();
                _disposed = true;
            }

            LogToFile("Pkcs11SignerProvider dispose edildi - session cache temizlendi");
        }

        /// <summary>
        /// Runs synchronously and returns a completed task; each library is loaded, enumerated and
        /// disposed within one iteration.
        /// </summary>
        public Task<List<DeviceInfo>> DetectDevicesAsync()
        {
            var devices = new List<DeviceInfo>();
            var libraries = GetCommonPkcs11Paths();

            foreach (var libraryPath in libraries)
            {
                // A listed path that does not exist on disk is skipped without a log entry.
                if (!System.IO.File.Exists(libraryPath)) continue;

                try
                {
                    var factories = new Pkcs11InteropFactories();
                    // Detection loads its own library instance, independent of the cached signing
                    // session.
                    var library = LoadLibraryWithFallback(factories, libraryPath);
                    using (library)
                    {
                        // Every slot with a token present becomes one DeviceInfo, even when no
                        // certificate is found on it.
                        var slots = library.GetSlotList(SlotsType.WithTokenPresent);
                        foreach (var slot in slots)
                        {
                            var slotInfo = slot.GetSlotInfo();
                            var tokenInfo = slot.GetTokenInfo();
                            // Reads certificates through a read-only session without login, so
                            // only public certificate objects are seen.
                            var certInfo = GetCertificateInfoFromSlot(slot);

                            // Name, model and serial are trimmed because PKCS#11 pads these
                            // fixed-size fields with spaces.
                            devices.Add(new DeviceInfo
                            {
                                Name = tokenInfo.Label?.Trim() ?? "Unknown Token",
                                Type = "PKCS#11",
                                Model = slotInfo.ManufacturerId?.Trim() ?? "Unknown",
                                Slot = (int)slot.SlotId,
                                Library = libraryPath,
                                HasCertificate = certInfo != null,
                                SerialNumber = tokenInfo.SerialNumber?.Trim() ?? "",
                                Certificate = certInfo,
                                SupportedHashAlgorithms = new List<string> { "SHA-256", "SHA-384", "SHA-512" },
                                DefaultHashAlgorithm = "SHA-256"
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // One failing library only loses its own devices; the loop goes on with the
                    // next path.
                    if (_logger != null)
                    {
                        _logger.LogWarning(ex, "PKCS#11 kütüphane yükleme hatası: {Path}", libraryPath);
                    }
                }
            }

            return Task.FromResult(devices);
        }

        /// <summary>
        /// True means a Login succeeded, or that a cached session with the same path, slot and PIN
        /// hash already existed.
        /// </summary>
        public Task<bool> VerifyPinAsync(DeviceInfo device, string pin)
        {
            try
            {
                // Session'ı aç (cache'den veya yeni) - PIN yanlışsa Login exception atacak
                GetOrCreateSession(device.Library, device.Slot, pin);
                // The opened session stays cached, so a following SignAsync with the same PIN
                // reuses it.
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogWarning(ex, "PKCS#11 PIN doğrulama hatası: {Error}", ex.Message);
                }

                // Hata durumunda session'ı temizle
                lock (_sessionLock)
                {
                    // Any failure, including a wrong PIN, drops the cached session as well, so the
                    // next call starts with a new login.
                    DisposeSessionInternal();
                }

                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// hashAlg plays no part here; data is signed exactly as received.
        /// </summary>
        public Task<byte[]> SignAsync(byte[] data, DeviceInfo device, string pin, string hashAlg)
        {
            // The cached session is shared, so one thread at a time takes it from login to
            // signature; another can neither sign on it at once nor dispose it meanwhile.
            lock (_sessionLock)
            {
                try
                {
                    // A different PIN than the cached one logs in again here, and a wrong PIN
                    // throws from Login.
                    var session = GetOrCreateSession(device.Library, device.Slot, pin);
                    // Without forceRefresh the handle cached for this session is reused.
                    var privateKeyHandle = FindPrivateKey(session, device);

                    // Varsayılan RSA mekanizması - DigestInfo'lu veri için
                    // NOT: Kütüphane zaten DigestInfo encoding yapıyor!
                    // KamuSM'nin PKCS#11'de SHA384_RSA_PKCS mekanizması yok,
                    // bu yüzden varsayılan CKM_RSA_PKCS kullanıyoruz
                    var mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS);
                    // CKM_RSA_PKCS applies PKCS#1 v1.5 padding to the input but no hashing, so
                    // data must already be the complete DigestInfo.
                    byte[] signature = session.Sign(mechanism, privateKeyHandle, data);

                    // The result is a completed task; the work is done synchronously under the
                    // lock.
                    return Task.FromResult(signature);
                }
                catch (Pkcs11Exception ex) when (ex.RV != CKR.CKR_PIN_INCORRECT)
                {
                    // CKR_DEVICE_ERROR, CKR_SESSION_CLOSED, CKR_SESSION_HANDLE_INVALID gibi hatalarda recovery dene
                    LogToFile($"SignAsync PKCS#11 hatası, session recovery deneniyor: {ex.Message}");

                    try
                    {
                        // Only a Pkcs11Exception other than a wrong PIN triggers one retry on a new
                        // session with a forced key lookup, so a wrong PIN is tried on the token once;
                        // other exceptions and a second failure are rethrown.
                        var session = RecoverSession(device.Library, device.Slot, pin);
                        var privateKeyHandle = FindPrivateKey(session, device, forceRefresh: true);
                        var mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS);
                        byte[] signature = session.Sign(mechanism, privateKeyHandle, data);

                        LogToFile("Session recovery başarılı - imzalama tamamlandı");
                        return Task.FromResult(signature);
                    }
                    catch (Exception recoveryEx)
                    {
                        LogToFile($"Session recovery başarısız: {recoveryEx.Message}");
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// ECC versus RSA is decided only from the certificate bytes in DeviceInfo, without a token
        /// call; mode is passed on to SignAsync as hashAlg.
        /// </summary>
        public Task<byte[]> SignRawAsync(byte[] data, DeviceInfo device, string pin, string mode)
        {
            // ECC sertifika kontrolü - Certificate.RawData'dan bak (hızlı, token'a gitmiyor)
            bool isEccCert = false;
            try
            {
                // Without RawData the certificate is taken to be RSA and the data goes to
                // SignAsync.
                if (device?.Certificate?.RawData != null)
                {
                    // A parse failure here is caught below and also leaves isEccCert false, which
                    // sends the data down the RSA path.
                    var cert = new X509Certificate2(device.Certificate.RawData);
                    string keyAlgorithm = cert.GetKeyAlgorithm();
                    isEccCert = CertificateHelper.IsEccCertificate(cert);
                    LogToFile($"SignRawAsync - KeyAlgorithm OID={keyAlgorithm}, isECC={isEccCert}");
                }
                else
                {
                    LogToFile("SignRawAsync - device.Certificate.RawData NULL, varsayılan RSA kabul ediliyor");
                }
            }
            catch (Exception certEx)
            {
                LogToFile($"SignRawAsync - ECC tespitinde hata: {certEx.Message}");
            }

            // ECC sertifikası ise özel ECC imzalama
            if (isEccCert)
            {
                // ECC signing runs synchronously and its result is wrapped in a completed task.
                var eccSignature = SignWithECC(data, device, pin);
                return Task.FromResult(eccSignature);
            }

            // RSA için normal imzalama
            return SignAsync(data, device, pin, mode);
        }

        /// <summary>
        /// Applies the same cached-session and single-retry rules as SignAsync, but with CKM_ECDSA
        /// over a raw hash.
        /// </summary>
        private byte[] SignWithECC(byte[] data, DeviceInfo device, string pin)
        {
            // One thread at a time uses the shared cached session, as in SignAsync.
            lock (_sessionLock)
            {
                LogToFile("═══════════════════════════════════════");
                LogToFile("KAMUSM ECC İMZA İŞLEMİ BAŞLADI");
                LogToFile("═══════════════════════════════════════");
                // A null data throws here, before any token access; the lock is released as the
                // exception leaves.
                LogToFile($"Veri boyutu: {data.Length} byte");

                try
                {
                    // Cache'lenmiş session kullan (RecoverSession kendi içinde açabilir, çift açma yok)
                    var session = GetOrCreateSession(device.Library, device.Slot, pin);

                    // A Pkcs11Exception from this attempt, other than a wrong-PIN Login, leads to
                    // exactly one retry through RecoverSession.
                    return SignWithECCInternal(session, data, device);
                }
                catch (Pkcs11Exception ex) when (ex.RV != CKR.CKR_PIN_INCORRECT)
                {
                    // CKR_DEVICE_ERROR, CKR_SESSION_CLOSED gibi hatalarda recovery dene
                    LogToFile($"SignWithECC PKCS#11 hatası, session recovery deneniyor: {ex.Message}");

                    try
                    {
                        var session = RecoverSession(device.Library, device.Slot, pin);
                        var sig = SignWithECCInternal(session, data, device);
                        LogToFile("Session recovery başarılı - ECC imzalama tamamlandı");
                        return sig;
                    }
                    catch (Exception recoveryEx)
                    {
                        LogToFile($"Session recovery başarısız: {recoveryEx.Message}");
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// ECC imzalama - verilen session ile
        /// </summary>
        private byte[] SignWithECCInternal(ISession session, byte[] data, DeviceInfo device)
        {
            // Private key'i bul (cache veya yeni)
            var privateKeyHandle = FindPrivateKey(session, device);

            // İmzalanacak RAW hash'i hazırla
            byte[] hashToSign = ExtractRawHash(data);

            // The length is 32, 48 or 64 bytes depending on which case ExtractRawHash took.
            LogToFile($"RAW hash hazırlandı: {hashToSign.Length} byte");

            // Writes the input and the prepared hash to files in the application base directory; a
            // write failure is only logged and does not stop signing.
            SaveDebugData("input_data.bin", data);
            SaveDebugData("raw_hash.bin", hashToSign);

            // IMZALA - CKM_ECDSA (0x1041)
            var mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_ECDSA);
            LogToFile($"Mekanizma: CKM_ECDSA");

            // CKM_ECDSA signs the given bytes without hashing them and, per PKCS#11, returns r and
            // s concatenated rather than DER-encoded.
            byte[] signature = session.Sign(mechanism, privateKeyHandle, hashToSign);

            LogToFile("ECC İMZA BAŞARILI!");
            LogToFile($"İmza boyutu: {signature.Length} byte");
            SaveDebugData("ecc_signature.bin", signature);

            return signature;
        }

        /// <summary>
        /// Uses its own library load and read-only session without login, independent of the
        /// signing cache; every failure is logged and ends in null.
        /// </summary>
        public X509Certificate2 LoadCertificate(DeviceInfo deviceInfo)
        {
            try
            {
                var factories = new Pkcs11InteropFactories();
                var library = LoadLibraryWithFallback(factories, deviceInfo.Library);

                using (library)
                {
                    var slots = library.GetSlotList(SlotsType.WithTokenPresent);
                    var slot = slots.FirstOrDefault(s => (int)s.SlotId == deviceInfo.Slot);
                    // A slot whose token is gone, or an unknown slot id, returns null rather than
                    // throwing.
                    if (slot == null) return null;

                    using (var session = slot.OpenSession(SessionType.ReadOnly))
                    {
                        // Token'ın sertifikaları
                        var searchTemplate = new List<IObjectAttribute>
                        {
                            session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)
                        };

                        // Unlike GetCertificateInfoFromSlot, this does not filter on CKC_X_509 and
                        // applies no digital-signature preference.
                        var certObjects = session.FindAllObjects(searchTemplate);
                        if (certObjects.Count == 0) return null;

                        // The first certificate object found is the one returned.
                        var valueAttributes = session.GetAttributeValue(certObjects[0], new List<CKA> { CKA.CKA_VALUE });
                        if (valueAttributes.Count > 0 && valueAttributes[0].GetValueAsByteArray() != null)
                        {
                            return new X509Certificate2(valueAttributes[0].GetValueAsByteArray());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.LogError(ex, "PKCS#11 sertifika yükleme hatası");
                }
            }
            // Reached on an error, or when the value attribute is missing or null.
            return null;
        }

        /// <summary>
        /// Prefers the first X.509 certificate whose key usage includes digital signature;
        /// otherwise falls back to the first one with readable bytes, and returns null when there
        /// is none or on any error.
        /// </summary>
        private CertificateInfo GetCertificateInfoFromSlot(ISlot slot)
        {
            try
            {
                using (var session = slot.OpenSession(SessionType.ReadOnly))
                {
                    var searchTemplate = new List<IObjectAttribute>
                    {
                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)
                    };

                    var certObjects = session.FindAllObjects(searchTemplate);
                    if (certObjects.Count == 0) return null;

                    CertificateInfo bestAlternative = null;

                    foreach (var certHandle in certObjects)
                    {
                        // The attributes are requested in the order VALUE, ID, LABEL, and the
                        // indexes below depend on that order.
                        var attributes = session.GetAttributeValue(certHandle, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID, CKA.CKA_LABEL });
                        var certData = attributes[0].GetValueAsByteArray();
                        // An empty certificate value is skipped and never becomes the fallback.
                        if (certData == null || certData.Length == 0) continue;

                        byte[] certId = attributes.Count > 1 ? attributes[1].GetValueAsByteArray() : null;
                        string certLabel = attributes.Count > 2 ? attributes[2].GetValueAsString() : null;

                        var cert = new X509Certificate2(certData);
                        var info = _certificateService.GetCertificateInfo(cert);
                        // BitConverter gives "0A-1B", and removing the dashes gives "0A1B", the
                        // form FindPrivateKey parses back into bytes.
                        info.Pkcs11IdHex = certId != null && certId.Length > 0 ? BitConverter.ToString(certId).Replace("-", "") : string.Empty;
                        info.Pkcs11Label = certLabel?.Trim() ?? string.Empty;

                        // Returning here means certificates listed later are never examined.
                        if (HasDigitalSignatureKeyUsage(cert))
                        {
                            return info;
                        }

                        // Only the first usable certificate is kept as the fallback.
                        if (bestAlternative == null)
                        {
                            bestAlternative = info;
                        }
                    }

                    return bestAlternative;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Only the first KeyUsage extension is examined; a certificate that has none counts as
        /// having no digital-signature usage.
        /// </summary>
        private static bool HasDigitalSignatureKeyUsage(X509Certificate2 cert)
        {
            foreach (var ext in cert.Extensions)
            {
                if (ext is X509KeyUsageExtension keyUsage)
                {
                    return keyUsage.KeyUsages.HasFlag(X509KeyUsageFlags.DigitalSignature);
                }
            }
            return false;
        }

        /// <summary>
        /// Veriyi imzalamadan önce hazırlar
        /// DigestInfo 51 byte ise (SHA-256) veya 67 byte ise (SHA-384) sadece hash kısmını al
        /// Diğer veriler için veriyi olduğu gibi gönder (Java ile tam uyumlu)
        /// </summary>
        private byte[] ExtractRawHash(byte[] data)
        {
            // DigestInfo 51 byte ise (SHA-256) sadece hash kısmını al
            if (data.Length == 51)
            {
                // 51 = 19-byte SHA-256 DigestInfo prefix + 32-byte hash, so bytes 19 to 50 are
                // copied.
                var hash = new byte[32];
                Buffer.BlockCopy(data, 19, hash, 0, 32);
                LogToFile($"51 byte DigestInfo'dan SHA-256 hash çıkarıldı");
                return hash;
            }

            // DigestInfo 67 byte ise (SHA-384) sadece hash kısmını al
            if (data.Length == 67)
            {
                // 67 = 19-byte SHA-384 DigestInfo prefix + 48-byte hash, so bytes 19 to 66 are
                // copied.
                var hash = new byte[48];
                Buffer.BlockCopy(data, 19, hash, 0, 48);
                LogToFile($"67 byte DigestInfo'dan SHA-384 hash çıkarıldı");
                return hash;
            }

            // 32, 48 veya 64 byte ise zaten raw hash (olduğu gibi gönder)
            if (data.Length == 32 || data.Length == 48 || data.Length == 64)
            {
                // Lengths matching SHA-256, SHA-384 and SHA-512 outputs are treated as hashes
                // already and passed through.
                LogToFile($"Veri zaten RAW hash");
                return data;
            }

            // Hiçbiri değilse SHA-384 ile hash'le
            using (var sha384 = System.Security.Cryptography.SHA384.Create())
            {
                // Any other length, e.g. 100 bytes, is hashed here into 48 bytes.
                var hash = sha384.ComputeHash(data);
                LogToFile($"Büyük veri SHA-384 ile hash'lendi");
                return hash;
            }
        }

        /// <summary>
        /// Each call overwrites the named file in the application base directory, so only the most
        /// recent signature's data is kept.
        /// </summary>
        private void SaveDebugData(string filename, byte[] data)
        {
            try
            {
                string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filename);
                System.IO.File.WriteAllBytes(path, data);
                LogToFile($"DEBUG: {filename} kaydedildi ({data.Length} byte)");
            }
            catch (Exception ex)
            {
                LogToFile($"DEBUG HATA: {filename} kaydedilemedi - {ex.Message}");
            }
        }

        /// <summary>
        /// Every path returned is still checked with File.Exists by DetectDevicesAsync.
        /// </summary>
        private List<string> GetCommonPkcs11Paths()
        {
            // Merkezi path configuration'dan al (sadece mevcut olanlar)
            return Pkcs11PathConfiguration.GetAvailablePaths();
        }

        /// <summary>
        /// Every failure to append is swallowed, so logging can never break signing or detection.
        /// </summary>
        private static void LogToFile(string message)
        {
            try
            {
                string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pkcs11_debug.log");
                // Each entry is one line, prefixed with the local time to millisecond precision.
                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}{Environment.NewLine}";
                System.IO.File.AppendAllText(path, line);
            }
            catch { }
        }
    }
}
