using System;
using System.IO;
using System.Xml.Serialization;
using draleVio.Business;
using draleVio.Model;
using Xunit;

namespace Program.Tests
{
    /// <summary>The request files Process.Start takes, with \Sorgu\ and \Cevap\ paths as Process maps them.</summary>
    public class DraleVioTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "dralevio-" + Guid.NewGuid().ToString("N"));

        public DraleVioTests()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "Sorgu"));
            Directory.CreateDirectory(Path.Combine(_folder, "Cevap"));
        }

        public void Dispose() => Directory.Delete(_folder, true);

        private string Request => _folder + @"\Sorgu\istek.srg";

        private string Answer => _folder + @"\Cevap\istek.cvp";

        [Theory]
        [InlineData("[AKTIF ILAC LISTESI]\r\n[kullanici]\r\n[sifre]")]                              // too few lines
        [InlineData("[BILINMEYEN ISLEM]\r\n[kullanici]\r\n[sifre]\r\n[11069904]\r\n[01.01.2026]")] // unknown operation
        public void RequestThatIsNotTakenIsLeftAloneWithoutAnswer(string request)
        {
            File.WriteAllText(Request, request);

            new Process().Start(Request);

            Assert.True(File.Exists(Request));
            Assert.False(File.Exists(Answer));
        }

        [Fact]
        public void KnownOperationWithMissingLinesIsAnsweredWithAnErrorAndTheRequestRemoved()
        {
            File.WriteAllText(Request, "[AKTIF ILAC LISTESI]\r\n[kullanici]\r\n[sifre]\r\n[11069904]");

            new Process().Start(Request);

            Assert.False(File.Exists(Request));
            Assert.StartsWith("[HATA]" + Environment.NewLine + "İşleminiz gerçekleştirilemedi !", File.ReadAllText(Answer));
        }

        [Fact]
        public void PrescriptionXmlDeserializesWithItsLists()
        {
            const string xml = @"<ereceteBilgisi>
  <doktorTcKimlikNo>12345678950</doktorTcKimlikNo>
  <tesisKodu>11069904</tesisKodu>
  <ereceteIlacBilgisi>
    <ereceteIlacAciklamaBilgisi><aciklama>Tok karnına</aciklama><aciklamaTuru>1</aciklamaTuru></ereceteIlacAciklamaBilgisi>
    <adet>2</adet><barkod>8699546090116</barkod><kullanimDoz2>0.5</kullanimDoz2><ilacAdi>PAROL</ilacAdi>
  </ereceteIlacBilgisi>
  <ereceteIlacBilgisi><barkod>8699546090117</barkod><kullanimSekli>1</kullanimSekli></ereceteIlacBilgisi>
  <ereceteTaniBilgisi><taniAdi>Baş ağrısı</taniAdi><taniKodu>R51</taniKodu></ereceteTaniBilgisi>
  <ereceteAciklamaBilgisi><aciklama>Kontrol</aciklama><aciklamaTuru>2</aciklamaTuru></ereceteAciklamaBilgisi>
</ereceteBilgisi>";

            var recete = (EReceteBilgisi)new XmlSerializer(typeof(EReceteBilgisi)).Deserialize(new StringReader(xml));

            Assert.Equal(12345678950L, recete.DoktorTcKimlikNo);
            Assert.Equal(2, recete.EReceteIlacBilgisi.Length);
            Assert.Equal(8699546090116L, recete.EReceteIlacBilgisi[0].Barkod);
            Assert.Equal(0.5, recete.EReceteIlacBilgisi[0].Doz2);
            Assert.Equal("Tok karnına", recete.EReceteIlacBilgisi[0].Aciklama[0].Aciklama);
            Assert.Null(recete.EReceteIlacBilgisi[0].KullanimSekli);
            Assert.Equal(1, recete.EReceteIlacBilgisi[1].KullanimSekli);
            Assert.Equal("R51", recete.EReceteTaniBilgisi[0].Kodu);
            Assert.Equal(2, recete.EReceteAciklamaBilgisi[0].Turu);
        }
    }
}
