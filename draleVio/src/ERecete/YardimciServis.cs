//------------------------------------------------------------------------------
// The client of the health-insurance service's auxiliary operations (drug, diagnosis and active
// ingredient lists), in the form a service reference gives it; only what Process calls.
//------------------------------------------------------------------------------
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace draleVio.ERecete.YardimciServis
{
    /// <summary>
    /// Uses the same namespace as the prescription contract, so both services' messages share one
    /// XML namespace. ConfigurationName matters only if a config file names this contract.
    /// </summary>
    [ServiceContract(Namespace = "http://servisler.ws.gss.sgk.gov.tr", ConfigurationName = "ERecete.YardimciServis.SaglikTesisiYardimciIslemleri")]
    public interface SaglikTesisiYardimciIslemleri
    {
        /// <summary>
        /// As with every operation here, the request has no SOAP action and the reply may have any
        /// action. The method name is the request's wrapper element and arg0 is its child, so
        /// neither can be renamed without changing the message.
        /// </summary>
        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        ilacListesiSorguCevapDVO aktifIlacListesiSorgula(ilacListesiSorguIstekDVO arg0);

        /// <summary>
        /// The thirteen drug-list operations all take ilacListesiSorguIstekDVO and return
        /// ilacListesiSorguCevapDVO. Only the operation name chooses which list comes back.
        /// </summary>
        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        ilacListesiSorguCevapDVO aktifYurtdisiIlacListesiSorgula(ilacListesiSorguIstekDVO arg0);

        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        ilacListesiSorguCevapDVO kirmiziReceteIlacListesiSorgula(ilacListesiSorguIstekDVO arg0);

        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        ilacListesiSorguCevapDVO kirmiziReceteYurtdisiIlacListesiSorgula(ilacListesiSorguIstekDVO arg0);

        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        ilacListesiSorguCevapDVO turuncuReceteIlacListesiSorgula(ilacListesiSorguIstekDVO arg0);

        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        ilacListesiSorguCevapDVO turuncuReceteYurtdisiIlacListesiSorgula(ilacListesiSorguIstekDVO arg0);

        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        ilacListesiSorguCevapDVO normalReceteIlacListesiSorgula(ilacListesiSorguIstekDVO arg0);

        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        ilacListesiSorguCevapDVO normalReceteYurtdisiIlacListesiSorgula(ilacListesiSorguIstekDVO arg0);

        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        ilacListesiSorguCevapDVO morReceteIlacListesiSorgula(ilacListesiSorguIstekDVO arg0);

        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        ilacListesiSorguCevapDVO morReceteYurtdisiIlacListesiSorgula(ilacListesiSorguIstekDVO arg0);

        /// <summary>
        /// yesilReceteIlacListesiSorgula has no Yurtdisi counterpart, unlike the aktif, pasif,
        /// kirmizi, turuncu, normal and mor queries.
        /// </summary>
        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        ilacListesiSorguCevapDVO yesilReceteIlacListesiSorgula(ilacListesiSorguIstekDVO arg0);

        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        ilacListesiSorguCevapDVO pasifIlacListesiSorgula(ilacListesiSorguIstekDVO arg0);

        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        ilacListesiSorguCevapDVO pasifYurtdisiIlacListesiSorgula(ilacListesiSorguIstekDVO arg0);

        /// <summary>
        /// The diagnosis and active-ingredient queries have their own request and reply types, and
        /// their requests carry no islemTarihi.
        /// </summary>
        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        raporTeshisListesiSorguCevapDVO raporTeshisListesiSorgula(raporTeshisListesiSorguIstekDVO arg0);

        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        etkinMaddeListesiSorguCevapDVO etkinMaddeListesiSorgula(etkinMaddeListesiSorguIstekDVO arg0);

        /// <summary>
        /// This is the only query here whose request narrows the result by an input code and date,
        /// through etkinMaddeKodu and raporTarihi.
        /// </summary>
        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        [return: MessageParameter(Name = "return")]
        etkinMaddeSutListesiSorguCevapDVO etkinMaddeSutListesiSorgula(etkinMaddeSutListesiSorguIstekDVO arg0);
    }

    public partial class SaglikTesisiYardimciIslemleriClient : ClientBase<SaglikTesisiYardimciIslemleri>, SaglikTesisiYardimciIslemleri
    {
        /// <summary>
        /// The caller supplies the binding and address, so this client reads no endpoint from
        /// config. Closing the client is left to the caller.
        /// </summary>
        public SaglikTesisiYardimciIslemleriClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Every method hands its request to Channel and waits for the reply. Faults and transport
        /// failures arrive as exceptions rather than as a reply with a result code.
        /// </summary>
        public ilacListesiSorguCevapDVO aktifIlacListesiSorgula(ilacListesiSorguIstekDVO arg0) => Channel.aktifIlacListesiSorgula(arg0);

        public ilacListesiSorguCevapDVO aktifYurtdisiIlacListesiSorgula(ilacListesiSorguIstekDVO arg0) => Channel.aktifYurtdisiIlacListesiSorgula(arg0);

        public ilacListesiSorguCevapDVO kirmiziReceteIlacListesiSorgula(ilacListesiSorguIstekDVO arg0) => Channel.kirmiziReceteIlacListesiSorgula(arg0);

        public ilacListesiSorguCevapDVO kirmiziReceteYurtdisiIlacListesiSorgula(ilacListesiSorguIstekDVO arg0) => Channel.kirmiziReceteYurtdisiIlacListesiSorgula(arg0);

        public ilacListesiSorguCevapDVO turuncuReceteIlacListesiSorgula(ilacListesiSorguIstekDVO arg0) => Channel.turuncuReceteIlacListesiSorgula(arg0);

        public ilacListesiSorguCevapDVO turuncuReceteYurtdisiIlacListesiSorgula(ilacListesiSorguIstekDVO arg0) => Channel.turuncuReceteYurtdisiIlacListesiSorgula(arg0);

        public ilacListesiSorguCevapDVO normalReceteIlacListesiSorgula(ilacListesiSorguIstekDVO arg0) => Channel.normalReceteIlacListesiSorgula(arg0);

        public ilacListesiSorguCevapDVO normalReceteYurtdisiIlacListesiSorgula(ilacListesiSorguIstekDVO arg0) => Channel.normalReceteYurtdisiIlacListesiSorgula(arg0);

        public ilacListesiSorguCevapDVO morReceteIlacListesiSorgula(ilacListesiSorguIstekDVO arg0) => Channel.morReceteIlacListesiSorgula(arg0);

        public ilacListesiSorguCevapDVO morReceteYurtdisiIlacListesiSorgula(ilacListesiSorguIstekDVO arg0) => Channel.morReceteYurtdisiIlacListesiSorgula(arg0);

        public ilacListesiSorguCevapDVO yesilReceteIlacListesiSorgula(ilacListesiSorguIstekDVO arg0) => Channel.yesilReceteIlacListesiSorgula(arg0);

        public ilacListesiSorguCevapDVO pasifIlacListesiSorgula(ilacListesiSorguIstekDVO arg0) => Channel.pasifIlacListesiSorgula(arg0);

        public ilacListesiSorguCevapDVO pasifYurtdisiIlacListesiSorgula(ilacListesiSorguIstekDVO arg0) => Channel.pasifYurtdisiIlacListesiSorgula(arg0);

        public raporTeshisListesiSorguCevapDVO raporTeshisListesiSorgula(raporTeshisListesiSorguIstekDVO arg0) => Channel.raporTeshisListesiSorgula(arg0);

        public etkinMaddeListesiSorguCevapDVO etkinMaddeListesiSorgula(etkinMaddeListesiSorguIstekDVO arg0) => Channel.etkinMaddeListesiSorgula(arg0);

        public etkinMaddeSutListesiSorguCevapDVO etkinMaddeSutListesiSorgula(etkinMaddeSutListesiSorguIstekDVO arg0) => Channel.etkinMaddeSutListesiSorgula(arg0);
    }

    /// <summary>
    /// islemTarihi is text, so the date is sent in whatever format the caller writes. The two
    /// numbers are always sent, 0 included, because they are not nullable.
    /// </summary>
    public class ilacListesiSorguIstekDVO
    {
        public int tesisKodu { get; set; }
        public long doktorTcKimlikNo { get; set; }
        public string islemTarihi { get; set; }
    }

    /// <summary>
    /// Names only the facility and the doctor, with no date or filter.
    /// </summary>
    public class raporTeshisListesiSorguIstekDVO
    {
        public int tesisKodu { get; set; }
        public long doktorTcKimlikNo { get; set; }
    }

    public class etkinMaddeListesiSorguIstekDVO
    {
        public int tesisKodu { get; set; }
        public long doktorTcKimlikNo { get; set; }
    }

    public class etkinMaddeSutListesiSorguIstekDVO
    {
        public int tesisKodu { get; set; }
        public long doktorTcKimlikNo { get; set; }
        /// <summary>
        /// The code and date are strings, and XmlSerializer writes no element for one left null.
        /// </summary>
        public string etkinMaddeKodu { get; set; }
        public string raporTarihi { get; set; }
    }

    /// <summary>
    /// sonucKodu and sonucMesaji carry the outcome as text, and nothing in this client checks them.
    /// </summary>
    public class ilacListesiSorguCevapDVO
    {
        public string sonucKodu { get; set; }
        public string sonucMesaji { get; set; }
        /// <summary>
        /// XmlElement drops the wrapper element, so each drug arrives as its own sibling
        /// ilacListesi element. For example, three drugs are three elements side by side.
        /// </summary>
        [XmlElement("ilacListesi")]
        public ilacDVO[] ilacListesi { get; set; }
    }

    /// <summary>
    /// Holds only barkod and ilacAdi. XmlSerializer skips any other element the reply has for a
    /// drug instead of failing.
    /// </summary>
    public class ilacDVO
    {
        public long barkod { get; set; }
        public string ilacAdi { get; set; }
    }

    public class raporTeshisListesiSorguCevapDVO
    {
        public string sonucKodu { get; set; }
        public string sonucMesaji { get; set; }
        /// <summary>
        /// Repeated raporTeshisListesi elements fill this array, one item per element.
        /// </summary>
        [XmlElement("raporTeshisListesi")]
        public raporTeshisDVO[] raporTeshisListesi { get; set; }
    }

    public class raporTeshisDVO
    {
        /// <summary>
        /// The code comes back as text, so any leading zeros or letters in it are kept.
        /// </summary>
        public string raporTeshisKodu { get; set; }
        public string raporTeshisAdi { get; set; }
    }

    public class etkinMaddeListesiSorguCevapDVO
    {
        public string sonucKodu { get; set; }
        public string sonucMesaji { get; set; }
        [XmlElement("etkinMaddeListesi")]
        public etkinMaddeDVO[] etkinMaddeListesi { get; set; }
    }

    public class etkinMaddeSutListesiSorguCevapDVO
    {
        public string sonucKodu { get; set; }
        public string sonucMesaji { get; set; }
        /// <summary>
        /// Reuses etkinMaddeDVO, so both active-ingredient queries return items of the same shape
        /// under different element names.
        /// </summary>
        [XmlElement("etkinMaddeSutListesi")]
        public etkinMaddeDVO[] etkinMaddeSutListesi { get; set; }
    }

    public class etkinMaddeDVO
    {
        /// <summary>
        /// The code is text with the same name as the request field, so a value read here can be
        /// set directly as etkinMaddeKodu in etkinMaddeSutListesiSorguIstekDVO.
        /// </summary>
        public string etkinMaddeKodu { get; set; }
        public string etkinMaddeAdi { get; set; }
    }
}
