/*
 * Data holders: CertificateInfo describes one certificate read from a device, and
 * SignedDataResponse carries the outcome of signing a file. Their constructors set every string to
 * empty and every byte array to a zero-length array, so a new instance holds no null until a
 * caller assigns one.
 */
using System;
using System.Collections.Generic;

namespace Quadatro.SignerLibrary.Models
{
    /// <summary>
    /// Sertifika bilgileri
    /// </summary>
    public class CertificateInfo
    {
        public string Subject { get; set; }
        public string Issuer { get; set; }
        public string SerialNumber { get; set; }
        public string Thumbprint { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
        public byte[] RawData { get; set; }
        public bool HasPrivateKey { get; set; }
        public string TurkishIdNumber { get; set; }
        public string FullName { get; set; }
        public string KeyType { get; set; }
        public List<string> SupportedHashAlgorithms { get; set; }
        public string DefaultHashAlgorithm { get; set; }

        // PKCS#11 ID ve Label bilgilerini saklamak için
        public string Pkcs11IdHex { get; set; } = string.Empty;
        public string Pkcs11Label { get; set; } = string.Empty;

        public CertificateInfo()
        {
            Subject = string.Empty;
            Issuer = string.Empty;
            SerialNumber = string.Empty;
            Thumbprint = string.Empty;
            // MinValue in both dates marks validity that has not been filled in yet.
            ValidFrom = DateTime.MinValue;
            ValidTo = DateTime.MinValue;
            RawData = new byte[0];
            HasPrivateKey = false;
            TurkishIdNumber = string.Empty;
            FullName = string.Empty;
            KeyType = string.Empty;
            // Each new instance offers all three names with SHA-256 as the default until a caller
            // replaces them; nothing here checks them against the actual key.
            SupportedHashAlgorithms = new List<string> { "SHA-256", "SHA-384", "SHA-512" };
            DefaultHashAlgorithm = "SHA-256";
        }
    }

    /// <summary>
    /// İmzalama sonucu
    /// </summary>
    public class SignedDataResponse
    {
        public bool Success { get; set; }
        public byte[] SignedData { get; set; }
        public string OriginalFileName { get; set; }
        public string SignatureFormat { get; set; }
        public string ErrorMessage { get; set; }
        public string Content { get; set; }
        public string MimeType { get; set; }
        public string Format { get; set; }
        public string Algorithm { get; set; }
        public string HashAlgorithm { get; set; }

        /// <summary>
        /// AdvancedSignatureService.SignFileAsync sets only Success, SignedData, OriginalFileName
        /// and SignatureFormat on success, or Success and ErrorMessage on failure; every other
        /// property keeps these empty defaults.
        /// </summary>
        public SignedDataResponse()
        {
            // Starts false, so a response whose producer never sets it reads as a failure.
            Success = false;
            SignedData = new byte[0];
            OriginalFileName = string.Empty;
            SignatureFormat = string.Empty;
            ErrorMessage = string.Empty;
            Content = string.Empty;
            MimeType = string.Empty;
            Format = string.Empty;
            Algorithm = string.Empty;
            HashAlgorithm = string.Empty;
        }
    }
}
