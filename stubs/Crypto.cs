// Stand-in for the outside signature API that SignLib calls: signers, signature algorithms and
// their helpers, written from SignLib's calls.
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.common.util.bag;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;

namespace tr.gov.tubitak.uekae.esya.api.common.crypto
{
    /// <summary>Signs data with one key and one signature algorithm.</summary>
    public interface BaseSigner
    {
        /// <summary>The signature over data, as XML signatures carry it (ECDSA: r followed by s).</summary>
        byte[] sign(byte[] data);

        SignatureAlg getSignatureAlgorithm();
    }

    /// <summary>A card that is opened, logged in to, and hands out signers.</summary>
    public interface IBaseSmartCard
    {
        void openSession(long slotId);

        void login(string pin);

        BaseSigner getSigner(ECertificate certificate, string signatureAlgorithm);
    }
}

namespace tr.gov.tubitak.uekae.esya.api.common.util.bag
{
    public class Pair<TFirst, TSecond>
    {
        private readonly TFirst _first;
        private readonly TSecond _second;

        public Pair(TFirst first, TSecond second)
        {
            _first = first;
            _second = second;
        }

        public TFirst getmObj1() => _first;

        public TSecond getmObj2() => _second;
    }
}

namespace tr.gov.tubitak.uekae.esya.api.crypto.alg
{
    public enum AsymmetricAlg
    {
        RSA,
        ECDSA
    }

    /// <summary>A signature algorithm: its name, key type, digest and XML signature URI.</summary>
    public sealed class SignatureAlg
    {
        public static readonly SignatureAlg RSA_SHA256 = new SignatureAlg("SHA256withRSA", AsymmetricAlg.RSA, HashAlgorithmName.SHA256, "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
        public static readonly SignatureAlg ECDSA_SHA256 = new SignatureAlg("SHA256withECDSA", AsymmetricAlg.ECDSA, HashAlgorithmName.SHA256, "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256");
        public static readonly SignatureAlg ECDSA_SHA384 = new SignatureAlg("SHA384withECDSA", AsymmetricAlg.ECDSA, HashAlgorithmName.SHA384, "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha384");
        public static readonly SignatureAlg ECDSA_SHA512 = new SignatureAlg("SHA512withECDSA", AsymmetricAlg.ECDSA, HashAlgorithmName.SHA512, "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha512");

        private static readonly SignatureAlg[] _all = { RSA_SHA256, ECDSA_SHA256, ECDSA_SHA384, ECDSA_SHA512 };

        private readonly string _name;
        private readonly AsymmetricAlg _asymmetricAlg;

        private SignatureAlg(string name, AsymmetricAlg asymmetricAlg, HashAlgorithmName digest, string xmlUri)
        {
            _name = name;
            _asymmetricAlg = asymmetricAlg;
            Digest = digest;
            XmlUri = xmlUri;
        }

        internal HashAlgorithmName Digest { get; }

        internal string XmlUri { get; }

        public AsymmetricAlg getAsymmetricAlg() => _asymmetricAlg;

        public override string ToString() => _name;

        internal static SignatureAlg fromName(string name)
        {
            return Array.Find(_all, a => string.Equals(a._name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("Desteklenmeyen imza algoritması: " + name);
        }

        /// <summary>
        /// The signature algorithm that goes with a public key algorithm (RSA or EC key), and the
        /// identifier's parameters.
        /// </summary>
        public static Pair<SignatureAlg, Asn1Encodable> fromAlgorithmIdentifier(AlgorithmIdentifier algorithm)
        {
            string oid = algorithm.Algorithm.Id;
            SignatureAlg alg;
            if (oid == PkcsObjectIdentifiers.RsaEncryption.Id)
                alg = RSA_SHA256;
            else if (oid == X9ObjectIdentifiers.IdECPublicKey.Id)
                alg = ECDSA_SHA256;
            else
                throw new ArgumentException("Desteklenmeyen algoritma: " + oid);
            return new Pair<SignatureAlg, Asn1Encodable>(alg, algorithm.Parameters);
        }
    }
}

namespace tr.gov.tubitak.uekae.esya.api.crypto.util
{
    public static class ECUtil
    {
        /// <summary>ECDSA with the digest that fits the curve: SHA-256 up to 256 bits, SHA-384 up to 384, else SHA-512.</summary>
        public static SignatureAlg getConvenientECSignatureAlgForECCertificate(ECertificate certificate)
        {
            if (!(certificate.Certificate.GetPublicKey() is ECPublicKeyParameters key))
                throw new ArgumentException("Sertifika EC anahtarı taşımıyor.");
            int size = key.Parameters.Curve.FieldSize;
            return size <= 256 ? SignatureAlg.ECDSA_SHA256 : size <= 384 ? SignatureAlg.ECDSA_SHA384 : SignatureAlg.ECDSA_SHA512;
        }
    }
}
