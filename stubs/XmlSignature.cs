// Stand-in for the outside signature API that SignLib calls: an enveloping XML signature (XAdES
// BES) over an embedded document, written from SignLib's calls. Canonicalisation comes from
// System.Security.Cryptography.Xml; the SignedInfo is signed by the caller's BaseSigner.
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Org.BouncyCastle.Asn1.X509;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.certificate.validation;
using tr.gov.tubitak.uekae.esya.api.certificate.validation.check.certificate;
using tr.gov.tubitak.uekae.esya.api.certificate.validation.policy;
using tr.gov.tubitak.uekae.esya.api.common.crypto;

namespace tr.gov.tubitak.uekae.esya.api.xmlsignature
{
    public class XMLSignatureException : Exception
    {
        public XMLSignatureException(string message) : base(message)
        {
        }
    }

    /// <summary>Where signatures are made: the folder relative documents are read from, and
    /// whether the signing certificate is validated before signing.</summary>
    public class Context
    {
        public Context(string baseFolder)
        {
            BaseFolder = baseFolder;
        }

        internal string BaseFolder { get; }

        public bool ValidateCertificates { get; set; } = true;
    }

    public class XMLSignature
    {
        private const string Ds = SignedXml.XmlDsigNamespaceUrl;
        private const string Xades = "http://uri.etsi.org/01903/v1.3.2#";
        private const string Sha256 = "http://www.w3.org/2001/04/xmlenc#sha256";

        private readonly Context _context;
        private readonly XmlDocument _xml = new XmlDocument { PreserveWhitespace = true };
        private readonly XmlElement _signature;
        private readonly XmlElement _signedInfo;
        private ECertificate _certificate;
        private int _documentCount;

        public XMLSignature(Context context)
        {
            _context = context;
            _signature = Add(_xml, "Signature", Ds);
            _signature.SetAttribute("xmlns:ds", Ds);
            _signature.SetAttribute("Id", "Signature-1");
            _signedInfo = Add(_signature, "SignedInfo", Ds);
            Add(_signedInfo, "CanonicalizationMethod", Ds).SetAttribute("Algorithm", SignedXml.XmlDsigC14NTransformUrl);
        }

        public DateTime? SigningTime { get; set; }

        /// <summary>Adds an XML document to be signed; embedded, it goes inside the signature.</summary>
        public void addDocument(string path, string mimeType, bool embed)
        {
            // This stub refuses detached documents. The signature API it imitates takes embed
            // false as a reference to a document left outside the signature.
            if (!embed)
                throw new NotSupportedException("Yalnız imzaya gömülen belgeler imzalanır.");
            var document = new XmlDocument { PreserveWhitespace = true };
            using (FileStream file = File.OpenRead(Path.Combine(_context.BaseFolder, path)))
            {
                document.Load(file);
            }
            XmlElement dataObject = _xml.CreateElement("ds", "Object", Ds);
            dataObject.SetAttribute("Id", "Object-" + ++_documentCount);
            if (mimeType != null) dataObject.SetAttribute("MimeType", mimeType);
            dataObject.AppendChild(_xml.ImportNode(document.DocumentElement, true));
            _signature.AppendChild(dataObject);
        }

        public void addKeyInfo(ECertificate certificate)
        {
            _certificate = certificate;
        }

        /// <summary>Signs every embedded document and the signed properties.</summary>
        public void sign(BaseSigner signer)
        {
            if (_certificate == null)
                throw new XMLSignatureException("İmza sertifikası eklenmedi.");
            if (_context.ValidateCertificates)
            {
                var status = CertificateValidation.validateCertificate(
                    CertificateValidation.createValidationSystem(new ValidationPolicy()), _certificate).getCertificateStatus();
                if (status != CertificateStatus.VALID)
                    throw new XMLSignatureException("Sertifika doğrulanamadı: " + status.textAl());
            }

            Add(_signedInfo, "SignatureMethod", Ds).SetAttribute("Algorithm", signer.getSignatureAlgorithm().XmlUri);
            foreach (XmlElement dataObject in _signature.SelectNodes("*[@Id]"))
            {
                AddReference("#" + dataObject.GetAttribute("Id"), null);
            }
            AddReference("#SignedProperties-1", "http://uri.etsi.org/01903#SignedProperties");
            XmlElement signatureValue = Add(null, "SignatureValue", Ds);
            _signature.InsertAfter(signatureValue, _signedInfo);
            XmlElement x509Data = Add(Add(null, "KeyInfo", Ds), "X509Data", Ds);
            _signature.InsertAfter(x509Data.ParentNode, signatureValue);
            Add(x509Data, "X509Certificate", Ds, Convert.ToBase64String(_certificate.getEncoded()));
            AddQualifyingProperties();

            // Digests are taken from the document as it will be written, so it is read back first.
            _xml.LoadXml(_xml.OuterXml);
            foreach (XmlElement reference in _xml.DocumentElement.SelectNodes("ds:SignedInfo/ds:Reference", Namespaces()))
            {
                string id = reference.GetAttribute("URI").Substring(1);
                XmlElement target = (XmlElement)_xml.SelectSingleNode($"//*[@Id='{id}']");
                reference.LastChild.InnerText = Convert.ToBase64String(SHA256.Create().ComputeHash(Canonicalize(target)));
            }
            XmlElement signedInfo = (XmlElement)_xml.DocumentElement.FirstChild;
            signedInfo.NextSibling.InnerText = Convert.ToBase64String(signer.sign(Canonicalize(signedInfo)));
        }

        public void write(Stream stream)
        {
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = false }))
            {
                _xml.Save(writer);
            }
        }

        private void AddReference(string uri, string type)
        {
            XmlElement reference = Add(_signedInfo, "Reference", Ds);
            if (type != null) reference.SetAttribute("Type", type);
            reference.SetAttribute("URI", uri);
            Add(reference, "DigestMethod", Ds).SetAttribute("Algorithm", Sha256);
            Add(reference, "DigestValue", Ds);
        }

        private void AddQualifyingProperties()
        {
            XmlElement qualifying = Add(Add(_signature, "Object", Ds), "QualifyingProperties", Xades);
            qualifying.SetAttribute("xmlns:xades", Xades);
            qualifying.SetAttribute("Target", "#Signature-1");
            XmlElement signedProperties = Add(qualifying, "SignedProperties", Xades);
            signedProperties.SetAttribute("Id", "SignedProperties-1");
            XmlElement properties = Add(signedProperties, "SignedSignatureProperties", Xades);
            DateTime time = SigningTime ?? DateTime.Now;
            Add(properties, "SigningTime", Xades, time.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture));
            XmlElement cert = Add(Add(properties, "SigningCertificate", Xades), "Cert", Xades);
            XmlElement certDigest = Add(cert, "CertDigest", Xades);
            Add(certDigest, "DigestMethod", Ds).SetAttribute("Algorithm", Sha256);
            Add(certDigest, "DigestValue", Ds, Convert.ToBase64String(SHA256.Create().ComputeHash(_certificate.getEncoded())));
            XmlElement issuerSerial = Add(cert, "IssuerSerial", Xades);
            Add(issuerSerial, "X509IssuerName", Ds, _certificate.Certificate.IssuerDN.ToString(true, X509Name.RFC2253Symbols));
            Add(issuerSerial, "X509SerialNumber", Ds, _certificate.Certificate.SerialNumber.ToString());
        }

        private XmlElement Add(XmlNode parent, string name, string ns, string text = null)
        {
            XmlElement element = _xml.CreateElement(ns == Ds ? "ds" : "xades", name, ns);
            if (text != null) element.InnerText = text;
            parent?.AppendChild(element);
            return element;
        }

        private XmlNamespaceManager Namespaces()
        {
            var namespaces = new XmlNamespaceManager(_xml.NameTable);
            namespaces.AddNamespace("ds", Ds);
            return namespaces;
        }

        /// <summary>
        /// Inclusive C14N of an element as a document subset: the namespaces declared on its
        /// ancestors are in scope for it.
        /// </summary>
        private static byte[] Canonicalize(XmlElement element)
        {
            var subset = new XmlDocument { PreserveWhitespace = true };
            var copy = (XmlElement)subset.AppendChild(subset.ImportNode(element, true));
            for (var ancestor = element.ParentNode as XmlElement; ancestor != null; ancestor = ancestor.ParentNode as XmlElement)
            {
                foreach (XmlAttribute attribute in ancestor.Attributes)
                {
                    if ((attribute.Prefix == "xmlns" || attribute.Name == "xmlns") && !copy.HasAttribute(attribute.Name))
                        copy.SetAttribute(attribute.Name, attribute.Value);
                }
            }
            var transform = new XmlDsigC14NTransform();
            transform.LoadInput(subset);
            using (var output = (Stream)transform.GetOutput(typeof(Stream)))
            using (var bytes = new MemoryStream())
            {
                output.CopyTo(bytes);
                return bytes.ToArray();
            }
        }
    }
}
