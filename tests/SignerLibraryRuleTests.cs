using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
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
