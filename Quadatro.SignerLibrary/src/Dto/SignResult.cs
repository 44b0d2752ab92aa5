using System;

namespace Quadatro.SignerLibrary.Dto
{
    public class SignResult
    {
        public bool Success { get; set; }
        public byte[] SignedContent { get; set; }
        public string ErrorMessage { get; set; }

        // Tüm formatlar için ortak özellikler
        public string Format { get; set; } = string.Empty;  // "XAdES-BES", "CAdES-T", "PAdES-BES"
        public string HashAlgorithm { get; set; } = string.Empty;  // "SHA-256", "SHA-384", "SHA-512"
        /// <summary>
        /// Set in UTC when the result is created, not when the device signs.
        /// </summary>
        public DateTime SignedAt { get; set; } = DateTime.UtcNow;

    }
}
