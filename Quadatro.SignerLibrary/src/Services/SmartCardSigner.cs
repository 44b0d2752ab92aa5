/*
 * Signs data with an RSA key from the current user's Windows "My" certificate store through a
 * CryptoAPI provider. Both public methods do the work in a thread-pool task. Each one picks a
 * certificate that has a private key, matching first on the device's serial number and then on its
 * certificate thumbprint. It then reopens that key's container with the caller's PIN through
 * WithPin and calls SignHash with a hash OID. SignHashAsync signs a digest the caller has already
 * computed, while SignFileAsync hashes the raw data itself first. Failures inside the task are
 * logged when a logger exists and rethrown.
 */
using System;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Quadatro.SignerLibrary.Helper;
using Quadatro.SignerLibrary.Models;

namespace Quadatro.SignerLibrary.Services
{
    /// <summary>
    /// SmartCard imzalama servisi (CryptoAPI / CSP)
    /// </summary>
    public class SmartCardSigner
    {
        /// <summary>
        /// Optional logger; a null check guards every use, so constructing the signer without one
        /// is valid.
        /// </summary>
        private readonly ISimpleLogger<SmartCardSigner> _logger;

        public SmartCardSigner(ISimpleLogger<SmartCardSigner> logger = null)
        {
            _logger = logger;
        }

        /// <summary>
        /// Hash imzalama
        /// </summary>
        public Task<byte[]> SignHashAsync(byte[] hash, DeviceInfo device, string pin)
        {
            // Task.Run keeps the blocking store and card calls off the caller's thread, and any
            // exception thrown inside it reaches the caller only when the returned task is
            // awaited.
            return Task.Run(() =>
            {
                if (_logger != null)
                {
                    // The device is dereferenced here, before the try block, so a null device
                    // throws without reaching the error log below.
                    _logger.LogInformation("SmartCard imzalama başlatılıyor: Reader={Reader}", device.Reader);
                }

                try
                {
                    // SmartCard sertifikalarını bul
                    var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    // The inner finally closes the store on every path out, including the
                    // not-found and key exceptions.
                    try
                    {
                        store.Open(OpenFlags.ReadOnly);

                        X509Certificate2 cert = null;

                        // SerialNumber ile ara
                        if (!string.IsNullOrEmpty(device.SerialNumber))
                        {
                            // Passing false means expired or untrusted certificates match too. The
                            // HasPrivateKey filter drops public-only copies, and when several
                            // still match, the first in store order wins.
                            cert = store.Certificates.Find(X509FindType.FindBySerialNumber, device.SerialNumber, false)
                                .Cast<X509Certificate2>()
                                .FirstOrDefault(c => c.HasPrivateKey);
                        }

                        // Thumbprint ile ara
                        if (cert == null && device.Certificate != null && !string.IsNullOrEmpty(device.Certificate.Thumbprint))
                        {
                            // This fallback runs only when the serial search was skipped or
                            // returned nothing; if both fail, the check below throws.
                            cert = store.Certificates.Find(X509FindType.FindByThumbprint, device.Certificate.Thumbprint, false)
                                .Cast<X509Certificate2>()
                                .FirstOrDefault(c => c.HasPrivateKey);
                        }

                        if (cert == null)
                        {
                            throw new Exception("Smart card sertifikası bulunamadı");
                        }

                        if (_logger != null)
                        {
                            _logger.LogInformation("Sertifika bulundu: {Subject}", cert.Subject);
                        }

                        // Private key'e erişim
                        var rsa = cert.PrivateKey as RSACryptoServiceProvider;
                        // The cast yields null whenever the key object is not an
                        // RSACryptoServiceProvider, and this turns that into an explicit error.
                        if (rsa == null)
                        {
                            throw new Exception("RSA private key alınamadı");
                        }
                        // The reopened provider replaces the one from the certificate, so the
                        // signature below is made through the PIN-bearing container.
                        rsa = WithPin(rsa, pin);

                        // Hash imzalama
                        var hashOid = CryptoConstants.Oids.HashOidSha256;
                        // SignHash takes the digest as given and tags it with the hash OID. The
                        // caller's hash must therefore come from the algorithm that OID names.
                        var signature = rsa.SignHash(hash, hashOid);

                        if (_logger != null)
                        {
                            _logger.LogInformation("SmartCard imzalama başarılı: {Size} byte", signature.Length);
                        }

                        return signature;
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
                        _logger.LogError(ex, "SmartCard imzalama hatası: {Error}", ex.Message);
                    }
                    // A bare throw keeps the original stack trace for the awaiting caller.
                    throw;
                }
            });
        }

        /// <summary>
        /// Dosya imzalama
        /// </summary>
        public Task<byte[]> SignFileAsync(byte[] data, DeviceInfo device, string pin, string hashAlgorithm)
        {
            return Task.Run(() =>
            {
                if (_logger != null)
                {
                    _logger.LogInformation("SmartCard dosya imzalama başlatılıyor: Reader={Reader}, Hash={Hash}", 
                        device.Reader, hashAlgorithm);
                }

                try
                {
                    // Hash hesapla
                    byte[] hash;
                    string hashOid;

                    // The match is exact and case-sensitive. For example, "SHA256" without the
                    // hyphen, "sha-384" or null all fall to the default branch and are hashed with
                    // SHA-256.
                    switch (hashAlgorithm)
                    {
                        case "SHA-256":
                            using (var sha256 = SHA256.Create())
                            {
                                hash = sha256.ComputeHash(data);
                            }
                            hashOid = CryptoConstants.Oids.HashOidSha256;
                            break;
                            
                        // Each branch sets both the digest and its OID together, so the pair
                        // passed to SignHash always agrees.
                        case "SHA-384":
                            using (var sha384 = SHA384.Create())
                            {
                                hash = sha384.ComputeHash(data);
                            }
                            hashOid = CryptoConstants.Oids.HashOidSha384;
                            break;
                            
                        case "SHA-512":
                            using (var sha512 = SHA512.Create())
                            {
                                hash = sha512.ComputeHash(data);
                            }
                            hashOid = "2.16.840.1.101.3.4.2.3"; // SHA512
                            break;
                            
                        default:
                            using (var sha256 = SHA256.Create())
                            {
                                hash = sha256.ComputeHash(data);
                            }
                            hashOid = CryptoConstants.Oids.HashOidSha256;
                            break;
                    }

                    // SmartCard sertifikalarını bul
                    var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    try
                    {
                        // The lookup from here on repeats SignHashAsync: serial number first, then
                        // thumbprint, then a provider reopened with the PIN.
                        store.Open(OpenFlags.ReadOnly);

                        X509Certificate2 cert = null;

                        // SerialNumber ile ara
                        if (!string.IsNullOrEmpty(device.SerialNumber))
                        {
                            cert = store.Certificates.Find(X509FindType.FindBySerialNumber, device.SerialNumber, false)
                                .Cast<X509Certificate2>()
                                .FirstOrDefault(c => c.HasPrivateKey);
                        }

                        // Thumbprint ile ara
                        if (cert == null && device.Certificate != null && !string.IsNullOrEmpty(device.Certificate.Thumbprint))
                        {
                            cert = store.Certificates.Find(X509FindType.FindByThumbprint, device.Certificate.Thumbprint, false)
                                .Cast<X509Certificate2>()
                                .FirstOrDefault(c => c.HasPrivateKey);
                        }

                        if (cert == null)
                        {
                            throw new Exception("Smart card sertifikası bulunamadı");
                        }

                        // Private key'e erişim
                        var rsa = cert.PrivateKey as RSACryptoServiceProvider;
                        if (rsa == null)
                        {
                            throw new Exception("RSA private key alınamadı");
                        }
                        // The PIN is applied only after a matching certificate with an RSA CSP key
                        // has been found.
                        rsa = WithPin(rsa, pin);

                        // Hash imzalama
                        var signature = rsa.SignHash(hash, hashOid);

                        if (_logger != null)
                        {
                            _logger.LogInformation("SmartCard dosya imzalama başarılı: {Size} byte", signature.Length);
                        }

                        return signature;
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
                        _logger.LogError(ex, "SmartCard dosya imzalama hatası: {Error}", ex.Message);
                    }
                    throw;
                }
            });
        }

        /// <summary>
        /// Opens the same key container again with the caller's PIN as its key password, so the
        /// card is unlocked with that PIN instead of asking for one.
        /// </summary>
        private static RSACryptoServiceProvider WithPin(RSACryptoServiceProvider rsa, string pin)
        {
            // The container info supplies the provider type, provider name and container name, so
            // the new provider addresses the same key rather than a different one.
            var container = rsa.CspKeyContainerInfo;
            var password = new SecureString();
            // A null pin throws here when enumerated, while an empty pin produces an empty
            // password.
            foreach (char c in pin)
            {
                password.AppendChar(c);
            }
            // UseExistingKey makes the provider fail instead of creating a new key when the
            // container is missing. KeyNumber keeps the same exchange or signature key slot as the
            // original key.
            return new RSACryptoServiceProvider(new CspParameters(container.ProviderType, container.ProviderName, container.KeyContainerName)
            {
                KeyNumber = (int)container.KeyNumber,
                KeyPassword = password,
                Flags = CspProviderFlags.UseExistingKey
            });
        }
    }
}
