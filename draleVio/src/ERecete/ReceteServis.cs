//------------------------------------------------------------------------------
// The client of the health-insurance service's prescription operations, in the form a service
// reference gives it; only what Process calls.
//------------------------------------------------------------------------------
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace draleVio.ERecete.ReceteServis
{
    /// <summary>
    /// Namespace is the XML namespace of every request and reply body of this contract.
    /// ConfigurationName is the contract name a config file's endpoint would use; the client below
    /// takes its binding and address in code, so no config entry is read for it.
    /// </summary>
    [ServiceContract(Namespace = "http://servisler.ws.gss.sgk.gov.tr", ConfigurationName = "ERecete.ReceteServis.SaglikTesisiReceteIslemleri")]
    public interface SaglikTesisiReceteIslemleri
    {
        /// <summary>
        /// An empty Action sends the request with no SOAP action, and ReplyAction "*" accepts a
        /// reply with any action. XmlSerializerFormat makes XmlSerializer write the DVO classes by
        /// their public properties and also read SOAP faults. MessageParameter reads the reply's
        /// "return" element as the result. The method name and arg0 become element names on the
        /// wire, so renaming either changes the message.
        /// </summary>
        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        ereceteGirisCevapDVO ereceteGiris(ereceteGirisIstekDVO arg0);

        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        ereceteSilCevapDVO ereceteSil(ereceteSilIstekDVO arg0);

        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        imzaliEreceteSilCevapDVO imzaliEreceteSil(imzaliEreceteSilIstekDVO arg0);

        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        ereceteAciklamaEkleCevapDVO ereceteAciklamaEkle(ereceteAciklamaEkleIstekDVO arg0);

        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        ereceteIlacAciklamaEkleCevapDVO ereceteIlacAciklamaEkle(ereceteIlacAciklamaEkleIstekDVO arg0);

        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        ereceteListeSorguCevapDVO ereceteListeSorgu(ereceteListeSorguIstekDVO arg0);

        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        ereceteSorguCevapDVO ereceteSorgula(ereceteSorguIstekDVO arg0);

        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        ereceteTaniEkleCevapDVO ereceteTaniEkle(ereceteTaniEkleIstekDVO arg0);

        /// <summary>
        /// The signed operations take the signed document as a byte array instead of an ereceteDVO,
        /// and that array goes out as base64 text.
        /// </summary>
        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        imzaliEreceteGirisCevapDVO imzaliEreceteGiris(imzaliEreceteGirisIstekDVO arg0);

        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        imzaliEreceteTaniEkleCevapDVO imzaliEreceteTaniEkle(imzaliEreceteTaniEkleIstekDVO arg0);
    }

    public partial class SaglikTesisiReceteIslemleriClient : ClientBase<SaglikTesisiReceteIslemleri>, SaglikTesisiReceteIslemleri
    {
        /// <summary>
        /// The caller supplies the binding and address, so each client talks to one endpoint. As a
        /// ClientBase it is a communication object, and closing it is left to the caller.
        /// </summary>
        public SaglikTesisiReceteIslemleriClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Each method forwards to Channel, the proxy ClientBase builds from the binding and
        /// address, and blocks until the reply arrives. A SOAP fault or a transport error surfaces
        /// as an exception, not as a result object.
        /// </summary>
        public ereceteGirisCevapDVO ereceteGiris(ereceteGirisIstekDVO arg0) => Channel.ereceteGiris(arg0);

        public ereceteSilCevapDVO ereceteSil(ereceteSilIstekDVO arg0) => Channel.ereceteSil(arg0);

        public imzaliEreceteSilCevapDVO imzaliEreceteSil(imzaliEreceteSilIstekDVO arg0) => Channel.imzaliEreceteSil(arg0);

        public ereceteAciklamaEkleCevapDVO ereceteAciklamaEkle(ereceteAciklamaEkleIstekDVO arg0) => Channel.ereceteAciklamaEkle(arg0);

        public ereceteIlacAciklamaEkleCevapDVO ereceteIlacAciklamaEkle(ereceteIlacAciklamaEkleIstekDVO arg0) => Channel.ereceteIlacAciklamaEkle(arg0);

        public ereceteListeSorguCevapDVO ereceteListeSorgu(ereceteListeSorguIstekDVO arg0) => Channel.ereceteListeSorgu(arg0);

        public ereceteSorguCevapDVO ereceteSorgula(ereceteSorguIstekDVO arg0) => Channel.ereceteSorgula(arg0);

        public ereceteTaniEkleCevapDVO ereceteTaniEkle(ereceteTaniEkleIstekDVO arg0) => Channel.ereceteTaniEkle(arg0);

        public imzaliEreceteGirisCevapDVO imzaliEreceteGiris(imzaliEreceteGirisIstekDVO arg0) => Channel.imzaliEreceteGiris(arg0);

        public imzaliEreceteTaniEkleCevapDVO imzaliEreceteTaniEkle(imzaliEreceteTaniEkleIstekDVO arg0) => Channel.imzaliEreceteTaniEkle(arg0);
    }

    /// <summary>
    /// Element names are the property names, so renaming a property changes the XML. Non-nullable
    /// numbers are written even when left at 0, because nothing here lets XmlSerializer omit them.
    /// Null strings and null arrays write no element.
    /// </summary>
    public class ereceteDVO
    {
        public int tesisKodu { get; set; }
        public int doktorBransKodu { get; set; }
        public int doktorSertifikaKodu { get; set; }
        /// <summary>
        /// Both identity numbers are longs, so they are sent as plain digits without leading zeros.
        /// </summary>
        public long tcKimlikNo { get; set; }
        public long doktorTcKimlikNo { get; set; }
        public string ereceteNo { get; set; }
        public string protokolNo { get; set; }
        public int provizyonTipi { get; set; }
        /// <summary>
        /// The prescription date is plain text in whatever format the caller sets, and nothing here
        /// checks it.
        /// </summary>
        public string receteTarihi { get; set; }
        public int receteTuru { get; set; }
        public int receteAltTuru { get; set; }
        public string takipNo { get; set; }
        public string seriNo { get; set; }
        public string doktorAdi { get; set; }
        public string doktorSoyadi { get; set; }
        /// <summary>
        /// XmlElement on an array drops the wrapper element, so each item is written as its own
        /// sibling element with this name. For example, two drugs give two ereceteIlacListesi
        /// elements side by side.
        /// </summary>
        [XmlElement("ereceteIlacListesi")]
        public ereceteIlacDVO[] ereceteIlacListesi { get; set; }
        [XmlElement("ereceteTaniListesi")]
        public ereceteTaniDVO[] ereceteTaniListesi { get; set; }
        [XmlElement("ereceteAciklamaListesi")]
        public ereceteAciklamaDVO[] ereceteAciklamaListesi { get; set; }
    }

    public class ereceteIlacDVO
    {
        public long barkod { get; set; }
        public string ilacAdi { get; set; }
        public int adet { get; set; }
        public int kullanimDoz1 { get; set; }
        /// <summary>
        /// The second dose part is a double while the first is an int, so only the second can carry
        /// a fraction such as 0.5.
        /// </summary>
        public double kullanimDoz2 { get; set; }
        public int kullanimPeriyot { get; set; }
        public int kullanimPeriyotBirimi { get; set; }
        /// <summary>
        /// kullanimSekli is the only nullable number in this class. It can be left without a value,
        /// whereas the other numbers would still send 0.
        /// </summary>
        public int? kullanimSekli { get; set; }
        public string geriOdemeKapsaminda { get; set; }
        [XmlElement("ereceteIlacAciklamaListesi")]
        public ereceteIlacAciklamaDVO[] ereceteIlacAciklamaListesi { get; set; }
    }

    public class ereceteIlacAciklamaDVO
    {
        public int aciklamaTuru { get; set; }
        public string aciklama { get; set; }
    }

    public class ereceteAciklamaDVO
    {
        public int aciklamaTuru { get; set; }
        public string aciklama { get; set; }
    }

    public class ereceteTaniDVO
    {
        public string taniKodu { get; set; }
        public string taniAdi { get; set; }
    }

    /// <summary>
    /// tesisKodu and doktorTcKimlikNo appear both here and inside ereceteDVO. They are separate
    /// properties, and nothing keeps the two copies equal.
    /// </summary>
    public class ereceteGirisIstekDVO
    {
        public int tesisKodu { get; set; }
        public long doktorTcKimlikNo { get; set; }
        public ereceteDVO ereceteDVO { get; set; }
    }

    public class ereceteGirisCevapDVO
    {
        /// <summary>
        /// Each reply carries the outcome as a text code and a message. This client does not check
        /// them, so the caller reads sonucKodu to learn the result.
        /// </summary>
        public string sonucKodu { get; set; }
        public string sonucMesaji { get; set; }
        public ereceteDVO ereceteDVO { get; set; }
    }

    public class ereceteSilIstekDVO
    {
        public int tesisKodu { get; set; }
        public long doktorTcKimlikNo { get; set; }
        public string ereceteNo { get; set; }
    }

    public class ereceteSilCevapDVO
    {
        public string sonucKodu { get; set; }
        public string sonucMesaji { get; set; }
    }

    /// <summary>
    /// Unlike the other requests, this one carries the facility code, identity number and version
    /// as strings. The caller formats those numbers itself, and a null one writes no element.
    /// </summary>
    public class imzaliEreceteSilIstekDVO
    {
        public string tesisKodu { get; set; }
        public string doktorTcKimlikNo { get; set; }
        public string surumNumarasi { get; set; }
        /// <summary>
        /// The byte array is written as base64 text and is read back into the same bytes.
        /// </summary>
        public byte[] imzaliEreceteSil { get; set; }
    }

    public class imzaliEreceteSilCevapDVO
    {
        public string sonucKodu { get; set; }
        public string sonucMesaji { get; set; }
    }

    public class ereceteAciklamaEkleIstekDVO
    {
        public int tesisKodu { get; set; }
        public long doktorTcKimlikNo { get; set; }
        public string ereceteNo { get; set; }
        /// <summary>
        /// Carries a single note, not a list, for the prescription named by ereceteNo.
        /// </summary>
        public ereceteAciklamaDVO ereceteAciklamaDVO { get; set; }
    }

    public class ereceteAciklamaEkleCevapDVO
    {
        public string sonucKodu { get; set; }
        public string sonucMesaji { get; set; }
    }

    public class ereceteIlacAciklamaEkleIstekDVO
    {
        public int tesisKodu { get; set; }
        public long doktorTcKimlikNo { get; set; }
        public string ereceteNo { get; set; }
        /// <summary>
        /// The drug that gets the note is named by barkod, alongside the prescription's ereceteNo.
        /// </summary>
        public long barkod { get; set; }
        public ereceteIlacAciklamaDVO ereceteIlacAciklamaDVO { get; set; }
    }

    public class ereceteIlacAciklamaEkleCevapDVO
    {
        public string sonucKodu { get; set; }
        public string sonucMesaji { get; set; }
    }

    public class ereceteListeSorguIstekDVO
    {
        public int tesisKodu { get; set; }
        public long doktorTcKimlikNo { get; set; }
        /// <summary>
        /// The list query names a patient by hastaTcKimlikNo. The reply's ereceteListesi repeats
        /// one ereceteDVO element for each prescription returned.
        /// </summary>
        public long hastaTcKimlikNo { get; set; }
    }

    public class ereceteListeSorguCevapDVO
    {
        public string sonucKodu { get; set; }
        public string sonucMesaji { get; set; }
        [XmlElement("ereceteListesi")]
        public ereceteDVO[] ereceteListesi { get; set; }
    }

    public class ereceteSorguIstekDVO
    {
        public int tesisKodu { get; set; }
        public long doktorTcKimlikNo { get; set; }
        public string ereceteNo { get; set; }
    }

    public class ereceteSorguCevapDVO
    {
        public string sonucKodu { get; set; }
        public string sonucMesaji { get; set; }
        public ereceteDVO ereceteDVO { get; set; }
    }

    public class ereceteTaniEkleIstekDVO
    {
        public int tesisKodu { get; set; }
        public long doktorTcKimlikNo { get; set; }
        public string ereceteNo { get; set; }
        public ereceteTaniDVO ereceteTaniDVO { get; set; }
    }

    public class ereceteTaniEkleCevapDVO
    {
        public string sonucKodu { get; set; }
        public string sonucMesaji { get; set; }
    }

    public class imzaliEreceteGirisIstekDVO
    {
        public int tesisKodu { get; set; }
        public long doktorTcKimlikNo { get; set; }
        /// <summary>
        /// surumNumarasi is an int here and in imzaliEreceteTaniEkleIstekDVO, but a string in
        /// imzaliEreceteSilIstekDVO.
        /// </summary>
        public int surumNumarasi { get; set; }
        public byte[] imzaliErecete { get; set; }
    }

    public class imzaliEreceteGirisCevapDVO
    {
        public string sonucKodu { get; set; }
        public string sonucMesaji { get; set; }
    }

    public class imzaliEreceteTaniEkleIstekDVO
    {
        public int tesisKodu { get; set; }
        public long doktorTcKimlikNo { get; set; }
        public int surumNumarasi { get; set; }
        public byte[] imzaliEreceteTaniEkle { get; set; }
    }

    public class imzaliEreceteTaniEkleCevapDVO
    {
        /// <summary>
        /// Has the same reply shape as the other operations: the outcome is only in sonucKodu and
        /// sonucMesaji.
        /// </summary>
        public string sonucKodu { get; set; }
        public string sonucMesaji { get; set; }
    }
}
