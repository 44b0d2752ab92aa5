// Stand-in for the outside signature API that SignLib calls: the certificate, over its DER
// encoding, written from SignLib's calls.
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X509.Qualified;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace tr.gov.tubitak.uekae.esya.api.asn.x509
{
    public class ECertificate
    {
        private readonly byte[] _encoded;

        public ECertificate(byte[] encoded)
        {
            _encoded = (byte[])encoded.Clone();
            Certificate = new X509CertificateParser().ReadCertificate(encoded);
        }

        internal X509Certificate Certificate { get; }

        public byte[] getEncoded() => (byte[])_encoded.Clone();

        public AlgorithmIdentifier getPublicKeyAlgorithm() => Certificate.CertificateStructure.SubjectPublicKeyInfo.AlgorithmID;

        public CertificateSerialNumber getSerialNumber() => new CertificateSerialNumber(Certificate.SerialNumber);

        public string getSubject() => Certificate.SubjectDN.ToString();

        /// <summary>True when the QC statements extension claims QcCompliance.</summary>
        public bool isQualifiedCertificate()
        {
            Asn1OctetString extension = Certificate.GetExtensionValue(X509Extensions.QCStatements);
            if (extension == null) return false;
            var statements = Asn1Sequence.GetInstance(X509ExtensionUtilities.FromExtensionValue(extension));
            return statements.Cast<Asn1Encodable>()
                .Any(s => QCStatement.GetInstance(s).StatementId.Equals(EtsiQCObjectIdentifiers.IdEtsiQcsQcCompliance));
        }

        /// <summary>True when the key usage extension allows non-repudiation.</summary>
        public bool isNonRepudiation()
        {
            bool[] keyUsage = Certificate.GetKeyUsage();
            return keyUsage != null && keyUsage[1];
        }
    }

    public class CertificateSerialNumber
    {
        private readonly BigInteger _value;

        internal CertificateSerialNumber(BigInteger value)
        {
            _value = value;
        }

        /// <summary>The serial's two's-complement bytes, most significant first.</summary>
        public byte[] GetData() => _value.ToByteArray();

        public override string ToString() => _value.ToString();
    }
}
