/*
 * Groups the string identifiers used in signing. It holds dotted OIDs for RSA and EC keys, for
 * SHA-256 and SHA-384 digests and for the signature algorithms that pair each key type with one of
 * those digests. It also holds the XML-DSig and XAdES namespace and algorithm URIs, which cover
 * the same key and digest pairs.
 */
namespace Quadatro.SignerLibrary.Helper;

public static class CryptoConstants
{
    public static class Oids
    {
        public const string KeyAlgorithmEcc = "1.2.840.10045.2.1";
        public const string KeyAlgorithmRsa = "1.2.840.113549.1.1.1";
        public const string HashOidSha256 = "2.16.840.1.101.3.4.2.1";
        public const string HashOidSha384 = "2.16.840.1.101.3.4.2.2";
        public const string SigAlgorithmRsaSha256 = "1.2.840.113549.1.1.11";
        public const string SigAlgorithmRsaSha384 = "1.2.840.113549.1.1.12";
        public const string SigAlgorithmEcdsaSha256 = "1.2.840.10045.4.3.2";
        public const string SigAlgorithmEcdsaSha384 = "1.2.840.10045.4.3.3";
        /// <summary>
        /// The curve identifiers are uppercase hex strings rather than dotted OIDs, so a
        /// case-sensitive comparison needs hex in the same form.
        /// </summary>
        public const string CurveP256Hex = "2A8648CE3D030107";
        public const string CurveP384Hex = "2B81040022";
        public const string CurveP521Hex = "2B81040023";
    }

    public static class XmlDsigUris
    {
        public const string DsNamespace = "http://www.w3.org/2000/09/xmldsig#";
        public const string XadesV132Namespace = "http://uri.etsi.org/01903/v1.3.2#";
        public const string DigestSha256 = "http://www.w3.org/2001/04/xmlenc#sha256";
        public const string DigestSha384 = "http://www.w3.org/2001/04/xmldsig-more#sha384";
        public const string RsaSha256 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
        public const string RsaSha384 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha384";
        public const string EcdsaSha256 = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256";
        public const string EcdsaSha384 = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha384";
    }
}
