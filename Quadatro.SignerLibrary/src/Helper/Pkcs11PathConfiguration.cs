/*
 * Builds, once per process, the list of PKCS#11 library files present on this machine, in priority
 * order. A fixed list of known vendor and generic DLL paths comes first, and a 64-bit process
 * drops its 32-bit locations. A disk scan of Program Files (and Program Files (x86) in a 32-bit
 * process) then appends copies of known DLL names, found in PKCS#11-named subfolders or, failing
 * that, anywhere under the base folder. Only paths that exist at scan time are kept, without
 * duplicates. The result is cached in a static field guarded by a lock until ClearCache resets it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Quadatro.SignerLibrary.Helper
{
    /// <summary>
    /// PKCS#11 kütüphane yolları yapılandırması
    /// Tüm PKCS#11 uyumlu imza cihazları desteklenir
    /// </summary>
    public static class Pkcs11PathConfiguration
    {
        // Cache for found PKCS#11 paths to avoid repetitive disk scanning
        private static List<string> _cachedPaths = null;
        /// <summary>
        /// Guards building and resetting the cache; callers that find a list already cached return
        /// it without taking this lock.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Sistemdeki mevcut PKCS#11 kütüphanelerinin tam yollarını döndürür
        /// Türkiye ve dünya genelindeki tüm üreticilerin cihazları desteklenir
        /// Tüm üreticilerin tüm DLL isim varyasyonları dahil edilmiştir
        /// </summary>
        public static List<string> GetAvailablePaths()
        {
            // Fast path: every call after a build returns the same List instance, so a caller that
            // changes it changes what later callers get. An empty result is cached too, so a
            // library installed later stays unseen until ClearCache.
            if (_cachedPaths != null) return _cachedPaths;

            // Only one thread builds the list; any other caller blocks here until that build is
            // stored.
            lock (_lock)
            {
                // Checked again under the lock because another thread may have built the list
                // while this one waited; without it the disk scan would run again and replace the
                // earlier result.
                if (_cachedPaths != null) return _cachedPaths;

                // The fixed candidates go in first and the scan only appends, so they keep
                // priority. Distinct keeps the first occurrence of each path, so this order
                // survives into the cache.
                var paths = new List<string>();

            // Hardcoded yaygın yollar (En olası olduğundan başlıyoruz)
            paths.AddRange(new[]
            {
                // === TÜRKİYE YASAL SAĞLAYICILARI === (Öncelikli)
                
                // E-Tugra (E-Tuğra)
                @"C:\Windows\System32\eTPKCS11.dll",
                @"C:\Windows\SysWOW64\eTPKCS11.dll",
                @"C:\Program Files\E-Tugra\eTPKCS11.dll",
                @"C:\Program Files\E-Tugra\x64\eTPKCS11.dll",
                @"C:\Program Files (x86)\E-Tugra\eTPKCS11.dll",
                @"C:\Program Files (x86)\E-Tugra\x86\eTPKCS11.dll",
                
                // Akis Certificate (PKCS#11)
                @"C:\Windows\System32\akisp11.dll",
                @"C:\Windows\SysWOW64\akisp11.dll",
                @"C:\Windows\System32\aetpkss1.dll",
                @"C:\Windows\SysWOW64\aetpkss1.dll",
                @"C:\Program Files\Akis\akisp11.dll",
                @"C:\Program Files\Akis\aetpkss1.dll",
                @"C:\Program Files\Akis\x64\akisp11.dll",
                @"C:\Program Files\Akis\x64\aetpkss1.dll",
                @"C:\Program Files (x86)\Akis\akisp11.dll",
                @"C:\Program Files (x86)\Akis\aetpkss1.dll",
                @"C:\Program Files (x86)\Akis\x86\akisp11.dll",
                @"C:\Program Files (x86)\Akis\x86\aetpkss1.dll",
                
                // Kamusm (Kamu Sertifikasyon Merkezi)
                @"C:\Windows\System32\kamusm.dll",
                @"C:\Windows\SysWOW64\kamusm.dll",
                @"C:\Windows\System32\tspkcs11.dll",
                @"C:\Windows\SysWOW64\tspkcs11.dll",
                @"C:\Program Files\Kamusm\kamusm.dll",
                @"C:\Program Files\Kamusm\x64\kamusm.dll",
                @"C:\Program Files\Kamusm\PKCS11\kamusm.dll",
                @"C:\Program Files\Kamusm\PKCS11\x64\kamusm.dll",
                @"C:\Program Files (x86)\Kamusm\kamusm.dll",
                @"C:\Program Files (x86)\Kamusm\x86\kamusm.dll",
                @"C:\Program Files (x86)\Kamusm\PKCS11\kamusm.dll",
                @"C:\Program Files (x86)\Kamusm\PKCS11\x86\kamusm.dll",
                @"C:\Program Files\TUBITAK\UEKAE\Kamusm\tspkcs11.dll",
                @"C:\Program Files (x86)\TUBITAK\UEKAE\Kamusm\tspkcs11.dll",
                @"C:\TUBITAK\UEKAE\Kamusm\tspkcs11.dll",
                
                // TurkTrust (Sadece PKCS#11)
                @"C:\Windows\System32\sadede_ttksp.dll",
                @"C:\Windows\SysWOW64\sadede_ttksp.dll",
                @"C:\Windows\System32\TurkTrustSP.dll",
                @"C:\Windows\SysWOW64\TurkTrustSP.dll",
                @"C:\Program Files\TurkTrust\sadede_ttksp.dll",
                @"C:\Program Files\TurkTrust\TurkTrustSP.dll",
                @"C:\Program Files\TurkTrust\x64\sadede_ttksp.dll",
                @"C:\Program Files\TurkTrust\x64\TurkTrustSP.dll",
                @"C:\Program Files (x86)\TurkTrust\sadede_ttksp.dll",
                @"C:\Program Files (x86)\TurkTrust\TurkTrustSP.dll",
                @"C:\Program Files (x86)\TurkTrust\x86\sadede_ttksp.dll",
                @"C:\Program Files (x86)\TurkTrust\x86\TurkTrustSP.dll",
                
                // Turkcell Akıllı Kart
                @"C:\Windows\System32\ep11cmapi.dll",
                @"C:\Windows\SysWOW64\ep11cmapi.dll",
                @"C:\Program Files\Turkcell\ep11cmapi.dll",
                @"C:\Program Files (x86)\Turkcell\ep11cmapi.dll",
                
                // E-Güven (Sadece PKCS#11)
                @"C:\Windows\System32\eguven11.dll",
                @"C:\Windows\SysWOW64\eguven11.dll",
                @"C:\Program Files\E-Guven\eguven11.dll",
                @"C:\Program Files (x86)\E-Guven\eguven11.dll",

                // === ULUSLARARASI SAĞLAYICILAR ===

                // SafeNet / eToken
                @"C:\Windows\System32\eToken.dll",
                @"C:\Windows\SysWOW64\eToken.dll",
                @"C:\Program Files\SafeNet\Authentication\SAC\x64\eTPKCS11.dll",
                @"C:\Program Files\SafeNet\Authentication\SAC\x86\eTPKCS11.dll",
                @"C:\Program Files (x86)\SafeNet\Authentication\SAC\x64\eTPKCS11.dll",
                @"C:\Program Files (x86)\SafeNet\Authentication\SAC\x86\eTPKCS11.dll",

                // Gemalto / Thales
                @"C:\Program Files\Gemalto\IDGo 800\PKCS11\IDPrimePKCS11.dll",
                @"C:\Program Files\Gemalto\IDGo 800\PKCS11\x64\IDPrimePKCS11.dll",
                @"C:\Program Files (x86)\Gemalto\IDGo 800\PKCS11\IDPrimePKCS11.dll",
                @"C:\Program Files (x86)\Gemalto\IDGo 800\PKCS11\x86\IDPrimePKCS11.dll",
                
                // Atos IDGo
                @"C:\Program Files\Atos\IDGo\PKCS11\IDPrimePKCS11.dll",
                @"C:\Program Files\Atos\IDGo\PKCS11\x64\IDPrimePKCS11.dll",
                @"C:\Program Files (x86)\Atos\IDGo\PKCS11\IDPrimePKCS11.dll",
                @"C:\Program Files (x86)\Atos\IDGo\PKCS11\x86\IDPrimePKCS11.dll",

                // Oberthur / IDEMIA
                @"C:\Windows\System32\otksp11.dll",
                @"C:\Windows\SysWOW64\otksp11.dll",
                @"C:\Program Files\Oberthur\otksp11.dll",
                @"C:\Program Files (x86)\Oberthur\otksp11.dll",
                @"C:\Program Files\Oberthur Technologies\IDOne PKCS#11\IDOnePKCS11.dll",
                @"C:\Program Files\Oberthur Technologies\IDOne PKCS#11\x64\IDOnePKCS11.dll",
                @"C:\Program Files (x86)\Oberthur Technologies\IDOne PKCS#11\IDOnePKCS11.dll",
                @"C:\Program Files (x86)\Oberthur Technologies\IDOne PKCS#11\x86\IDOnePKCS11.dll",
                
                // YubiKey / YubiHSM
                @"C:\Windows\System32\yubihsm_pkcs11.dll",
                @"C:\Windows\SysWOW64\yubihsm_pkcs11.dll",
                @"C:\Program Files\Yubico\YubiHSM SDK\bin\yubihsm_pkcs11.dll",
                @"C:\Program Files\Yubico\YubiHSM SDK\bin\x64\yubihsm_pkcs11.dll",
                @"C:\Program Files (x86)\Yubico\YubiHSM SDK\bin\yubihsm_pkcs11.dll",
                @"C:\Program Files (x86)\Yubico\YubiHSM SDK\bin\x86\yubihsm_pkcs11.dll",
                
                // Nitrokey
                @"C:\Program Files\Nitrokey\libnitrokey.dll",
                @"C:\Program Files\Nitrokey\x64\libnitrokey.dll",
                @"C:\Program Files (x86)\Nitrokey\libnitrokey.dll",
                @"C:\Program Files (x86)\Nitrokey\x86\libnitrokey.dll",
                
                // OpenSC (Açık kaynak akıllı kart framework'ü)
                @"C:\Program Files\OpenSC Project\OpenSC\pkcs11\opensc-pkcs11.dll",
                @"C:\Program Files\OpenSC Project\OpenSC\pkcs11\x64\opensc-pkcs11.dll",
                @"C:\Program Files (x86)\OpenSC Project\OpenSC\pkcs11\opensc-pkcs11.dll",
                @"C:\Program Files (x86)\OpenSC Project\OpenSC\pkcs11\x86\opensc-pkcs11.dll",

                // === GENEL PKCS#11 YOLLARI ===
                
                @"C:\Windows\System32\cryptoki.dll",
                @"C:\Windows\SysWOW64\cryptoki.dll",
                @"C:\Windows\System32\pkcs11.dll",
                @"C:\Windows\SysWOW64\pkcs11.dll",
                @"C:\Program Files\Common Files\PKCS11\pkcs11.dll",
                @"C:\Program Files\Common Files\PKCS11\x64\pkcs11.dll",
                @"C:\Program Files (x86)\Common Files\PKCS11\pkcs11.dll",
                @"C:\Program Files (x86)\Common Files\PKCS11\x86\pkcs11.dll"
            });

                // Bulunduğu ortama göre listeyi filtrele (x64 sürecinde x86 yolları çıkarılır)
                if (Environment.Is64BitProcess)
                {
                    // A 64-bit process cannot load a 32-bit DLL, so paths containing \SysWOW64\ or
                    // Program Files (x86), compared without case, are removed. The test looks only
                    // at those two strings, so a path under Program Files ending in an \x86\
                    // folder stays.
                    paths = paths.Where(p => p.IndexOf(@"\SysWOW64\", StringComparison.OrdinalIgnoreCase) < 0 && 
                                             p.IndexOf(@"Program Files (x86)", StringComparison.OrdinalIgnoreCase) < 0).ToList();
                }

                // Dinamik Tarama: Sık bilinen PKCS11 klasörlerini ve üreticilerinin genel klasör isimlerini tara
                try
                {
                    // A 64-bit process skips Program Files (x86), as the filter above does, so the
                    // scan adds no 32-bit DLLs.
                    var searchFolders = new[] 
                    {
                        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        Environment.Is64BitProcess ? string.Empty : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                    };

                    // Each base folder is handled on its own, and every step below catches its own
                    // exceptions, so an error in one folder never stops the other.
                    foreach (var baseFolder in searchFolders)
                    {
                        // In a 64-bit process the second entry is an empty string, which
                        // Directory.Exists reports as missing, so only Program Files is scanned.
                        if (!Directory.Exists(baseFolder)) continue;

                        // Bare file names repeating those in the fixed list, so a copy installed
                        // to a folder not listed above can still be found.
                        var commonDlls = new[] 
                        { 
                            "pkcs11.dll", "eTPKCS11.dll", "akisp11.dll", "aetpkss1.dll",
                            "kamusm.dll", "tspkcs11.dll", "sadede_ttksp.dll", "TurkTrustSP.dll",
                            "ep11cmapi.dll", "eguven11.dll", "eToken.dll", "IDPrimePKCS11.dll",
                            "IDOnePKCS11.dll", "yubihsm_pkcs11.dll", "libnitrokey.dll", "opensc-pkcs11.dll"
                        };

                        // For each name the PKCS#11-named subfolders are listed afresh and
                        // searched recursively, then the root fallback may run.
                        foreach (var dllName in commonDlls)
                        {
                            // A failure to list subfolders, such as an access error, skips only
                            // this DLL name; the next name tries again.
                            try
                            {
                                // Sadece PKCS11 veya sertifika klasörlerine odaklanıyoruz ki I/O taraması süresi çok düşük olsun
                                var targetSubDirs = Directory.GetDirectories(baseFolder, "*pkcs11*", SearchOption.TopDirectoryOnly)
                                                             .Concat(Directory.GetDirectories(baseFolder, "*PKCS11*", SearchOption.TopDirectoryOnly))
                                                             .ToList();

                                // 1. Bilinen PKCS11 alt klasörlerinde ara
                                foreach (var path in targetSubDirs)
                                {
                                    // On Windows the two patterns match without case, so each
                                    // folder usually appears twice and its files are added twice;
                                    // the final Distinct removes the copies.
                                    try
                                    {
                                        // A recursive search throws if any nested folder cannot be
                                        // read, and the catch then drops every match in that
                                        // folder, not just the unreadable part.
                                        var files = Directory.GetFiles(path, dllName, SearchOption.AllDirectories);
                                        paths.AddRange(files);
                                    }
                                    catch { }
                                }

                                // 2. Eğer halen bulunamadıysa Ana Program Files kök dizininde ara
                                // (the fixed list names every DLL, so only paths on disk count)
                                if (!paths.Any(p => p.IndexOf(dllName, StringComparison.OrdinalIgnoreCase) >= 0 && File.Exists(p))) 
                                {
                                    // The test is a case-insensitive substring match on the whole
                                    // path, so "pkcs11.dll" counts as found when any existing path
                                    // ends in a longer name such as IDPrimePKCS11.dll, and then no
                                    // root search runs for it.
                                    try 
                                    {
                                        // The most expensive step: it walks the whole base folder
                                        // tree, and like the search above it yields nothing at all
                                        // if any folder in that tree denies access.
                                        var files = Directory.GetFiles(baseFolder, dllName, SearchOption.AllDirectories);
                                        // Matches are appended even if already present; duplicates
                                        // and missing files are removed when the cache is built.
                                        paths.AddRange(files);
                                    } 
                                    catch { }
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }

                // Tüm yolları Cache'e ata
                _cachedPaths = paths.Distinct().Where(File.Exists).ToList();

                // Returned inside the lock, so the caller gets exactly the list this call stored;
                // all later callers receive this same instance.
                return _cachedPaths;
            }
        }

        /// <summary>
        /// Drops the cached list so the next GetAvailablePaths call rescans the disk, for example
        /// after a driver is installed. Lists already handed out are not changed.
        /// </summary>
        public static void ClearCache()
        {
            // Waits for any build in progress, so the reset always lands after it and the list
            // that build stored is discarded.
            lock (_lock)
            {
                _cachedPaths = null;
            }
        }
    }
}
