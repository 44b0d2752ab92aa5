using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Quadatro.SignerLibrary;
using Quadatro.SignerLibrary.Core;
using Quadatro.SignerLibrary.Models;
using Quadatro.SignerLibrary.Providers;
using Quadatro.SignerLibrary.Services;
using Xunit;

namespace Program.Tests
{
    /// <summary>The signing library's jobs, through QuadatroSignerService on the SoftHSM token.</summary>
    public class SignerLibraryTests : IDisposable
    {
        private readonly QuadatroSignerService _service = new QuadatroSignerService();
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "signer-" + Guid.NewGuid().ToString("N"));

        public SignerLibraryTests()
        {
            SoftHsmToken.UseWithSignerLibrary();
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            _service.Dispose();
            Directory.Delete(_folder, true);
        }

        private async Task<DeviceInfo> TokenAsync()
        {
            var devices = await _service.DetectDevicesAsync();
            return devices.First(d => d.HasCertificate && d.Library == SoftHsmToken.Module);
        }

        private async Task<SignedDataResponse> SignFileAsync(string content, string format)
        {
            string path = Path.Combine(_folder, "belge.xml");
            File.WriteAllText(path, content);
            return await _service.SignFileAsync(path, await TokenAsync(), SoftHsmToken.Pin, new SignRequest { SignatureFormat = format });
        }

        [Fact]
        public async Task DetectsTheTokenWithItsCertificateFacts()
        {
            var device = await TokenAsync();

            Assert.Equal("TEST KART", device.Name);
            Assert.Equal("PKCS#11", device.Type);
            Assert.Equal(SoftHsmToken.TcNumber, device.Certificate.TurkishIdNumber);
            Assert.Equal(SoftHsmToken.FullName, device.Certificate.FullName);
        }

        [Fact]
        public async Task VerifiesTheRightPinAndRejectsAWrongOne()
        {
            var device = await TokenAsync();

            Assert.True(await _service.VerifyPinAsync(device, SoftHsmToken.Pin));
            Assert.False(await _service.VerifyPinAsync(device, "0000"));
        }

        [Fact]
        public async Task SigningWithAWrongPinTriesItOnTheTokenOnce()
        {
            var device = await TokenAsync();
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pkcs11_debug.log");
            long start = File.Exists(log) ? new FileInfo(log).Length : 0;

            await Assert.ThrowsAnyAsync<Exception>(() => _service.SignDataAsync(Encoding.UTF8.GetBytes("reçete"), device, "0000", null));

            string written = Encoding.UTF8.GetString(File.ReadAllBytes(log).Skip((int)start).ToArray());
            Assert.Contains("yeni session açılıyor", written);
            Assert.DoesNotContain("Session recovery", written);
        }

        [Fact]
        public async Task SignsADigestInfoWithTheTokenKey()
        {
            var device = await TokenAsync();
            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("reçete"));
            byte[] prefix = { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };

            byte[] signature = await _service.SignDataAsync(prefix.Concat(hash).ToArray(), device, SoftHsmToken.Pin, null);

            var rsa = (RSACryptoServiceProvider)new X509Certificate2(device.Certificate.RawData).PublicKey.Key;
            Assert.True(rsa.VerifyHash(hash, CryptoConfig.MapNameToOID("SHA256"), signature));
        }

        [Fact]
        public async Task CadesSignatureVerifiesOverTheContent()
        {
            var response = await SignFileAsync("<recete>1</recete>", "CAdES-BES");

            Assert.True(response.Success, response.ErrorMessage);
            var cms = new CmsSignedData(response.SignedData);
            var signer = cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            var cert = cms.GetCertificates("Collection").GetMatches(signer.SignerID).Cast<Org.BouncyCastle.X509.X509Certificate>().Single();
            Assert.True(signer.Verify(cert));
            Assert.Equal("<recete>1</recete>", Encoding.UTF8.GetString((byte[])cms.SignedContent.GetContent()));
            var signingCertificate = signer.SignedAttributes[PkcsObjectIdentifiers.IdAASigningCertificateV2];
            Assert.NotNull(signingCertificate);
            byte[] certHash = SigningCertificateV2.GetInstance(signingCertificate.AttrValues[0]).GetCerts()[0].GetCertHash();
            Assert.Equal(SHA256.Create().ComputeHash(cert.GetEncoded()), certHash);
        }

        [Fact]
        public async Task XadesEnvelopingSignatureVerifies()
        {
            var response = await SignFileAsync("<recete>1</recete>", "XAdES-BES");

            Assert.True(response.Success, response.ErrorMessage);
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(Encoding.UTF8.GetString(response.SignedData));
            var signedXml = new SignedXml(doc);
            signedXml.LoadXml(doc.DocumentElement);
            var cert = new X509Certificate2(Convert.FromBase64String(doc.GetElementsByTagName("ds:X509Certificate")[0].InnerText));
            Assert.True(signedXml.CheckSignature(cert, true));
            Assert.Equal("<recete>1</recete>", Encoding.UTF8.GetString(Convert.FromBase64String(doc.SelectSingleNode("//*[@Id='tbsObject']").InnerText)));
        }

        [Theory]
        [InlineData("ASiC-S", "META-INF/signature.p7s", "application/vnd.etsi.asic-s+zip")]
        [InlineData("ASiC-E", "META-INF/document.bin.p7s", "application/vnd.etsi.asic-e+zip")]
        public async Task AsicContainerHoldsTheFileItsSignatureAndManifest(string format, string signatureEntry, string mimeType)
        {
            var response = await SignFileAsync("<recete>1</recete>", format);

            Assert.True(response.Success, response.ErrorMessage);
            using (var zip = new ZipArchive(new MemoryStream(response.SignedData)))
            {
                Assert.Equal(new[] { "mimetype", "document.bin", signatureEntry, "META-INF/manifest.xml" }, zip.Entries.Select(e => e.FullName));
                Assert.Equal(zip.Entries[0].Length, zip.Entries[0].CompressedLength); // stored
                Assert.Equal(mimeType, new StreamReader(zip.Entries[0].Open()).ReadToEnd());
                using (var p7s = new MemoryStream())
                {
                    zip.GetEntry(signatureEntry).Open().CopyTo(p7s);
                    var cms = new CmsSignedData(p7s.ToArray());
                    Assert.Equal("<recete>1</recete>", Encoding.UTF8.GetString((byte[])cms.SignedContent.GetContent()));
                }
                Assert.Equal(new[] { signatureEntry, "document.bin" }, ManifestUris(zip));
            }
        }

        [Fact]
        public async Task AsicESignsEachFileUnderItsOwnReferenceAndAsicSTakesOneFile()
        {
            var device = await TokenAsync();
            var files = new List<FileToSign>
            {
                new FileToSign { Name = "Rapor & Ek.xml", Content = Encoding.UTF8.GetBytes("<rapor/>") },
                new FileToSign { Name = "recete.xml", Content = Encoding.UTF8.GetBytes("<recete/>") },
                new FileToSign { Name = "bos.txt" }
            };

            byte[] container = await _service.SignASiCAsync(files, device, SoftHsmToken.Pin, new SignRequest { SignatureFormat = "ASiC-E" });

            using (var zip = new ZipArchive(new MemoryStream(container)))
            {
                Assert.Equal(new[] { "META-INF/Rapor & Ek.xml.p7s", "Rapor & Ek.xml", "META-INF/recete.xml.p7s", "recete.xml" }, ManifestUris(zip));
                Assert.All(ManifestUris(zip), uri => Assert.NotNull(zip.GetEntry(uri)));
            }
            await Assert.ThrowsAsync<NotSupportedException>(() =>
                _service.SignASiCAsync(files, device, SoftHsmToken.Pin, new SignRequest { SignatureFormat = "ASiC-S" }));
        }

        /// <summary>The signature and data object URIs of the container's manifest, in order.</summary>
        private static string[] ManifestUris(ZipArchive zip)
        {
            var manifest = new XmlDocument();
            manifest.Load(zip.GetEntry("META-INF/manifest.xml").Open());
            return manifest.SelectNodes("//@URI").Cast<XmlAttribute>().Select(a => a.Value).ToArray();
        }

        [Fact]
        public async Task DetectionKeepsTheTokenWhenAnotherProviderFails()
        {
            var manager = new SignerProviderManager(new ISignerProvider[] { new FailingProvider(), new Pkcs11SignerProvider(new CertificateService()) });

            var devices = await manager.DetectAllAsync();

            Assert.Contains(devices, d => d.Name == "TEST KART" && d.HasCertificate);
        }

        /// <summary>A provider whose detection fails after it has started, as a driver error does.</summary>
        private class FailingProvider : ISignerProvider
        {
            public string ProviderName => "Failing";
            public bool IsAvailable() => true;
            public async Task<List<DeviceInfo>> DetectDevicesAsync()
            {
                await Task.Yield();
                throw new InvalidOperationException("sürücü hatası");
            }
            public Task<bool> VerifyPinAsync(DeviceInfo device, string pin) => throw new NotSupportedException();
            public Task<byte[]> SignAsync(byte[] data, DeviceInfo device, string pin, string hashAlg) => throw new NotSupportedException();
            public X509Certificate2 LoadCertificate(DeviceInfo deviceInfo) => throw new NotSupportedException();
        }

        [Fact]
        public async Task CadesSignsWithAPkcs12FileOpenedByItsPin()
        {
            var device = new DeviceInfo { Name = "PFX", Type = "PKCS#12", Certificate = new CertificateInfo { RawData = TestCertificates.CreatePkcs12("CN=AHMET YILMAZ, C=TR", SoftHsmToken.Pin) } };

            byte[] signed = await _service.SignCAdESAsync(Encoding.UTF8.GetBytes("<recete>1</recete>"), device, SoftHsmToken.Pin, null);

            var cms = new CmsSignedData(signed);
            var signer = cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            Assert.True(signer.Verify(cms.GetCertificates("Collection").GetMatches(signer.SignerID).Cast<Org.BouncyCastle.X509.X509Certificate>().Single()));
        }

        [Theory]
        [InlineData("PAdES-BES", "PAdES")]
        [InlineData("BASIC", "BASIC")]
        public async Task RefusedFormatComesBackWithItsReason(string format, string reason)
        {
            var response = await SignFileAsync("<recete>1</recete>", format);

            Assert.False(response.Success);
            Assert.Contains(reason, response.ErrorMessage);
            Assert.Empty(response.SignedData);
        }
    }
}
