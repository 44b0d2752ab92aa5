using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Quadatro.SignerLibrary.Helper
{
    /// <summary>
    /// Sertifika yardımcı fonksiyonları
    /// </summary>
    public static class CertificateHelper
    {
        /// <summary>
        /// Sertifikanın ECC (ECDSA) tabanlı olup olmadığını kontrol eder
        /// </summary>
        public static bool IsEccCertificate(X509Certificate2 cert)
        {
            string oid = cert.GetKeyAlgorithm();
            // ECC OID'leri: 1.2.840.10045.2.1 (id-ecPublicKey)
            return oid == CryptoConstants.Oids.KeyAlgorithmEcc;
        }

        /// <summary>
        /// ECC sertifikanın eğri boyutunu (bit cinsinden) tespit eder
        /// </summary>
        public static int GetEccKeySize(X509Certificate2 cert)
        {
            // A non-ECC key returns 0, which makes IsSha384Preferred fall back to the signature
            // algorithm alone.
            if (!IsEccCertificate(cert))
                return 0;

            var publicKey = cert.PublicKey;
            var parameters = publicKey.EncodedParameters.RawData;

            // EC parametrelerinden eğri tipini bulmaya çalış
            string paramsHex = BitConverter.ToString(parameters).Replace("-", "");

            // P-384 OID: 2B81040022 (1.3.132.0.34)
            if (paramsHex.Contains(CryptoConstants.Oids.CurveP384Hex))
                return 384;

            // P-521 OID: 2B81040023 (1.3.132.0.35)
            if (paramsHex.Contains(CryptoConstants.Oids.CurveP521Hex))
                return 521;

            // P-256 OID: 2A8648CE3D030107 (1.2.840.10045.3.1.7)
            if (paramsHex.Contains(CryptoConstants.Oids.CurveP256Hex))
                return 256;

            // EncodedKeyValue uzunluğundan tahmin et (fallback)
            int keyLength = publicKey.EncodedKeyValue.RawData.Length;
            // Fallback when no known curve OID is present: an uncompressed P-384 point is 1 + 48 +
            // 48 = 97 bytes and a P-256 point is 1 + 32 + 32 = 65, so 97 or more is taken as 384
            // and anything shorter as 256; a P-521 key reaching this line is reported as 384.
            if (keyLength >= 97) // P-384 yaklaşık 97+ byte
                return 384;
            else
                return 256; // Varsayılan P-256
        }

        /// <summary>
        /// Sertifikanın imza algoritmasının SHA-384 tabanlı olup olmadığını kontrol eder
        /// </summary>
        private static bool CertIndicatesSha384(X509Certificate2 cert)
        {
            // A missing SignatureAlgorithm gives null, which matches neither OID, so the result is
            // false.
            string sigOid = cert.SignatureAlgorithm?.Value;
            // sha384WithRSAEncryption veya ecdsa-with-SHA384
            return sigOid == CryptoConstants.Oids.SigAlgorithmRsaSha384 || sigOid == CryptoConstants.Oids.SigAlgorithmEcdsaSha384;
        }

        /// <summary>
        /// Sertifikanın SignatureAlgorithm OID'sine göre SHA-384 tercih edilip edilmediğini kontrol eder
        /// ECC sertifikalar için: Sertifika SHA-384 kullanıyorsa VEYA eğri P-384 ise SHA-384 tercih edilir
        /// RSA sertifikalar için: Sertifika SHA-384 kullanıyorsa SHA-384 tercih edilir
        /// </summary>
        public static bool IsSha384Preferred(X509Certificate2 cert, bool isEcc, int eccKeySize)
        {
            bool certUsesSha384 = CertIndicatesSha384(cert);

            // For ECC either signal is enough: a P-384 or larger curve picks SHA-384 even when the
            // issuer signed the certificate with SHA-256.
            if (isEcc)
            {
                // ECC (ES384) sertifikalar için:
                // 1. Sertifika SHA-384 tabanlı (ECDSA_SHA384 OID) ise
                // VEYA
                // 2. Sertifikanın eğri boyutu P-384 ise (384+ bit)
                // SHA-384 kullanılmalı
                if (certUsesSha384)
                    return true;
                else if (eccKeySize >= 384)
                    return true;
                else
                    return false;
            }
            else
            {
                // RSA (RS256/RS384) sertifikalar için:
                // Sertifika SHA-384 kullanıyorsa SHA-384 tercih edilir
                return certUsesSha384;
            }
        }
    }
}
