using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using GarviRen.EImza.SignLib;
using SignLib;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using Xunit;

namespace Program.Tests
{
    /// <summary>SignLib's jobs on the SoftHSM token; signing begins behind the licence check.</summary>
    public class SignLibTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "signlib-" + Guid.NewGuid().ToString("N"));

        public SignLibTests()
        {
            _ = SoftHsmToken.Folder;
            Directory.CreateDirectory(_folder);
        }

        public void Dispose() => Directory.Delete(_folder, true);

        private IslemSonuc Sign(string pin)
        {
            string path = Path.Combine(_folder, "recete.xml");
            File.WriteAllText(path, "<ereceteBilgisi>\n  <ereceteNo>1A2B</ereceteNo>\n</ereceteBilgisi>");
            return new SignHelper().Sign(path, pin, SmartCardManager.getInstance());
        }

        [Fact]
        public void SignsAnXmlFileOnTheCardIntoAnEnvelopingSignature()
        {
            IslemSonuc sonuc = Sign(SoftHsmToken.Pin);

            Assert.True(sonuc.sonuc, sonuc.msj);
            Assert.EndsWith("recete.xml.xsig", sonuc.msj);
            var doc = new XmlDocument { PreserveWhitespace = true };
            using (var signed = File.OpenRead(sonuc.msj)) doc.Load(signed);
            var signedXml = new SignedXml(doc);
            signedXml.LoadXml(doc.DocumentElement);
            var cert = new X509Certificate2(Convert.FromBase64String(doc.GetElementsByTagName("X509Certificate", SignedXml.XmlDsigNamespaceUrl)[0].InnerText));
            Assert.Equal(2, signedXml.SignedInfo.References.Count);
            Assert.True(signedXml.CheckSignature(cert, true));
            Assert.Equal("1A2B", doc.GetElementsByTagName("ereceteNo")[0].InnerText);
            Assert.Single(doc.GetElementsByTagName("SigningCertificate", "http://uri.etsi.org/01903/v1.3.2#"));
        }

        [Fact]
        public void ASourceWithoutTheLowerCaseXmlExtensionIsKeptBesideItsSignature()
        {
            string path = Path.Combine(_folder, "RECETE.XML");
            const string recete = "<ereceteBilgisi><ereceteNo>1A2B</ereceteNo></ereceteBilgisi>";
            File.WriteAllText(path, recete);

            IslemSonuc sonuc = new SignHelper().Sign(path, SoftHsmToken.Pin, SmartCardManager.getInstance());

            Assert.True(sonuc.sonuc, sonuc.msj);
            Assert.Equal(Path.Combine(_folder, "RECETE.xml.xsig"), Path.GetFullPath(sonuc.msj));
            Assert.Equal(recete, File.ReadAllText(path));
        }

        [Fact]
        public void AWrongPinIsReportedAndNothingIsSigned()
        {
            IslemSonuc sonuc = Sign("0000");

            Assert.False(sonuc.sonuc);
            Assert.Contains("CKR_PIN_INCORRECT", sonuc.msj);
            Assert.Empty(Directory.GetFiles(_folder, "*.xsig"));
        }

        [Theory]
        [InlineData(-1, 1, true, "Sertifika geçerli")]
        [InlineData(-10, -1, false, "Sertifika geçerlilik süresi dışında")]
        public void CertificateIsValidOnlyInItsValidityPeriod(int fromDays, int toDays, bool valid, string status)
        {
            var cert = new ECertificate(TestCertificates.Create("CN=TEST, C=TR", DateTime.UtcNow.AddDays(fromDays), DateTime.UtcNow.AddDays(toDays)));

            IslemSonuc sonuc = new SignHelper().isValidCertificate(cert);

            Assert.Equal(valid, sonuc.sonuc);
            Assert.StartsWith(status + Environment.NewLine, sonuc.msj);
        }

        [Fact]
        public void TheLicenceBesideTheProgramIsHandedOnAndRefused()
        {
            string folder = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Lisans");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "lisans.xml"), "<lisans/>");
            try
            {
                var ex = Assert.ThrowsAny<Exception>(() => LisansHelper.LoadFullLicense());
                Assert.Contains("Lisans reddedildi", ex.Message);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
