using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Utilities;
using Quadatro.SignerLibrary.Models;
using Quadatro.SignerLibrary.Services;
using Xunit;

namespace Program.Tests
{
    /// <summary>The rules the signing jobs rest on: certificate facts, card lookup, log lines.</summary>
    public class SignerLibraryRuleTests
    {
        [Theory]
        [InlineData("CN=MEHMET DEMIR 12345678950, C=TR", "12345678950", "MEHMET DEMIR")]
        [InlineData("CN=MEHMET DEMIR 19090909018, C=TR", "19090909018", "MEHMET DEMIR")] // 7 x odd sum below even sum
        [InlineData("CN=MEHMET DEMIR 12345678951, C=TR", null, "MEHMET DEMIR")]          // wrong check digit
        [InlineData("CN=MEHMET DEMIR 01234567890, C=TR", null, "MEHMET DEMIR")]          // leading zero
        public void TcNumberInTheCommonNameCountsOnlyWithItsChecksum(string subject, string tcNumber, string fullName)
        {
            var cert = new X509Certificate2(TestCertificates.Create(subject, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1)));

            var info = new CertificateService().GetCertificateInfo(cert);

            Assert.Equal(tcNumber, info.TurkishIdNumber);
            Assert.Equal(fullName, info.FullName);
        }

        [Fact]
        public async Task XadesEcdsaSignatureValueIsTheRawRAndSOfTheCard()
        {
            byte[] certificate = TestCertificates.CreateEcc("CN=AHMET YILMAZ, C=TR", out var keys);
            var device = new DeviceInfo { Type = "PKCS#11", Certificate = new CertificateInfo { RawData = certificate } };

            byte[] signed = await new XAdESSigner(new EcdsaCard(keys.Private)).SignXmlEnvelopingAsync(Encoding.UTF8.GetBytes("<recete>1</recete>"), device, "1234", new SignRequest());

            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(Encoding.UTF8.GetString(signed));
            var signedInfo = new XmlDocument { PreserveWhitespace = true };
            signedInfo.LoadXml(doc.GetElementsByTagName("ds:SignedInfo")[0].OuterXml);
            var c14n = new XmlDsigC14NTransform();
            c14n.LoadInput(signedInfo);
            byte[] hash = SHA256.Create().ComputeHash((Stream)c14n.GetOutput(typeof(Stream)));
            byte[] value = Convert.FromBase64String(doc.GetElementsByTagName("ds:SignatureValue")[0].InnerText);
            var verifier = new ECDsaSigner();
            verifier.Init(false, keys.Public);
            Assert.Equal(64, value.Length);
            Assert.True(verifier.VerifySignature(hash, new BigInteger(1, value, 0, 32), new BigInteger(1, value, 32, 32)));
        }

        /// <summary>An ECDSA card as PKCS#11's CKM_ECDSA answers: r and s of the given hash, 32 bytes each.</summary>
        private class EcdsaCard : ISignatureDeviceService
        {
            private readonly AsymmetricKeyParameter _key;
            public EcdsaCard(AsymmetricKeyParameter key) => _key = key;
            public Task<byte[]> SignDataAsync(byte[] data, DeviceInfo deviceInfo, string pin, string hashAlgorithm)
            {
                var signer = new ECDsaSigner();
                signer.Init(true, _key);
                BigInteger[] rs = signer.GenerateSignature(data);
                return Task.FromResult(BigIntegers.AsUnsignedByteArray(32, rs[0]).Concat(BigIntegers.AsUnsignedByteArray(32, rs[1])).ToArray());
            }
            public Task<List<DeviceInfo>> DetectDevicesAsync(bool includeWindowsCng, bool includePkcs11, bool includePcsc) => throw new NotSupportedException();
            public Task<bool> VerifyPinAsync(DeviceInfo deviceInfo, string pin) => throw new NotSupportedException();
        }

        [Theory]
        [InlineData("3b 7f 18 00 00 00 31-c0-64 b0 c1 01 01 4a", "Akis Smart Card")]
        [InlineData("3F0000", "ISO 7816 Smart Card")]
        [InlineData("2A0000", null)]
        [InlineData("", null)]
        public void AtrLookupNormalisesThenFallsBackToIso7816(string atr, string name)
        {
            Assert.Equal(name, AtrDatabase.GetCardInfoByATR(atr)?.Name);
        }

        [Theory]
        [InlineData("Format={Format}, Hash={Hash}", new object[] { "XAdES-BES", "SHA-256" }, "Format=XAdES-BES, Hash=SHA-256")]
        [InlineData("{A} {B} {C}", new object[] { "1", "2" }, "{A} {B} {C}")] // too few arguments: printed raw
        public void LoggerFillsNamedPlaceholdersInOrder(string message, object[] args, string expected)
        {
            var original = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                new SimpleLogger<SignerLibraryRuleTests>().LogInformation(message, args);
            }
            finally
            {
                Console.SetOut(original);
            }

            Assert.EndsWith("[INFO] [SignerLibraryRuleTests] " + expected, output.ToString().TrimEnd());
        }
    }
}
