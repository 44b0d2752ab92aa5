/*
 * Declares XmlSerializer data shapes with no logic. EReceteBilgisi is the ereceteBilgisi root and
 * nests arrays of three structs, and EReceteIlacBilgisi nests the note struct again for its own
 * notes. ImzaliReceteSilBilgisi and ImzaliEreceteTaniBilgisi are separate roots that repeat
 * tesisKodu, doktorTcKimlikNo and ereceteNo as strings, and the latter carries EreceteTaniBilgisi
 * entries.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace draleVio.Model
{

    /// <summary>
    /// XmlRoot names the element only when this object is the document root, and XmlSerializer
    /// itself does not need [Serializable]. Properties are written in declaration order, so moving
    /// one changes the element sequence.
    /// </summary>
    [Serializable()]
    [XmlRoot("ereceteBilgisi")]
    public class EReceteBilgisi
    {
        [XmlElement("doktorBransKodu")]
        public Int32 DoktorBransKodu
        {
            get;set;
        }

        /// <summary>
        /// Int32 and Int64 properties are value types, so an unset one is still written as 0 rather
        /// than left out.
        /// </summary>
        [XmlElement("doktorTcKimlikNo")]
        public Int64 DoktorTcKimlikNo
        {
            get; set;
        }
        [XmlElement("doktorSertifikaKodu")]
        public Int32 DoktorSertifikaKodu
        {
            get; set;
        }
        [XmlElement("protokolNo")]
        public string ProtokolNo
        {
            get; set;
        }
        [XmlElement("provizyonTipi")]
        public Int32 ProvizyonTipi
        {
            get;set;
        }
        [XmlElement("receteTuru")]
        public Int32 ReceteTuru
        {
            get;set;
        }
        [XmlElement("receteAltTuru")]
        public Int32 ReceteAltTuru
        {
            get; set;
        }
        [XmlElement("receteTarihi")]
        public string ReceteTarihi
        {
            get;set;
        }
        [XmlElement("takipNo")]
        public string TakipNo
        {
            get;set;
        }
        [XmlElement("seriNo")]
        public string SeriNo
        {
            get;set;
        }
        [XmlElement("doktorSoyadi")]
        public string DoktorSoyadi
        {
            get;set;
        }
        [XmlElement("doktorAdi")]
        public string DoktorAdi
        {
            get;set;
        }
        [XmlElement("tcKimlikNo")]
        public Int64 TcKimlikNo
        {
            get;set;
        }
        [XmlElement("tesisKodu")]
        public Int32 TesisKodu
        {
            get;set;
        }
        [XmlElement("ereceteNo")]
        public string EReceteNo
        {
            get;set;
        }
        /// <summary>
        /// XmlElement on an array, with no XmlArray, writes each entry as a repeated
        /// ereceteIlacBilgisi sibling with no wrapper element, and a null array writes none. The
        /// two arrays below follow the same rule.
        /// </summary>
        [XmlElement("ereceteIlacBilgisi")]
        public EReceteIlacBilgisi[] EReceteIlacBilgisi
        {
            get;set;
        }
        [XmlElement("ereceteTaniBilgisi")]
        public EReceteTaniBilgisi[] EReceteTaniBilgisi
        {
            get;set;
        }
        [XmlElement("ereceteAciklamaBilgisi")]
        public EReceteAciklamaBilgisi[] EReceteAciklamaBilgisi
        {
            get;set;
        }

    }

    /// <summary>
    /// Entries are structs, so reading one out of the array gives a copy, and changing that copy
    /// leaves the array element as it was.
    /// </summary>
    [Serializable()]
    public struct EReceteIlacBilgisi
    {

        [XmlElement("ereceteIlacAciklamaBilgisi")]
        public EReceteAciklamaBilgisi[] Aciklama
        {
            get;set;
        }

        [XmlElement("adet")]
        public Int32 Adet
        {
            get;set;
        }
        /// <summary>
        /// This is held as Int64, so a barcode given with leading zeros loses them once it is
        /// parsed and written back.
        /// </summary>
        [XmlElement("barkod")]
        public Int64 Barkod
        {
            get;set;
        }
        [XmlElement("kullanimDoz1")]
        public Int32 Doz1
        {
            get;set;
        }
        [XmlElement("kullanimDoz2")]
        public Double Doz2
        {
            get;set;
        }
        [XmlElement("kullanimPeriyot")]
        public Int32 Periyodu
        {
            get;set;
        }
        [XmlElement("kullanimPeriyotBirimi")]
        public Int32 PeriyotBirimi
        {
            get;set;
        }
        /// <summary>
        /// This is the only nullable number here, so unlike the Int32 fields it can carry no value
        /// at all.
        /// </summary>
        [XmlElement("kullanimSekli")]
        public Nullable<Int32> KullanimSekli
        {
            get;set;
        }
        [XmlElement("ilacAdi")]
        public string IlacAdi
        {
            get;set;
        }
        [XmlElement("geriOdemeKapsaminda")]
        public string GeriOdemeKapsaminda
        {
            get;set;
        }
    }

    [Serializable()]
    public struct EReceteAciklamaBilgisi
    {
        [XmlElement("aciklama")]
        public string Aciklama
        {
            get;set;
        }
        [XmlElement("aciklamaTuru")]
        public Int32 Turu
        {
            get;set;
        }
    }

    /// <summary>
    /// It uses the same taniAdi and taniKodu element names as the EreceteTaniBilgisi class below,
    /// so either type reads the same XML entries.
    /// </summary>
    [Serializable()]
    public struct EReceteTaniBilgisi
    {
        [XmlElement("taniAdi")]
        public string Adi
        {
            get; set;
        }
        [XmlElement("taniKodu")]
        public string Kodu
        {
            get; set;
        }
    }

    [Serializable()]
    [XmlRoot("imzaliEreceteSilBilgisi")]
    public class ImzaliReceteSilBilgisi
    {
        /// <summary>
        /// These are strings, unlike the numeric fields with the same element names in
        /// EReceteBilgisi, so the text passes through with no number parsing.
        /// </summary>
        [XmlElement("tesisKodu")]
        public string TesisKodu { get; set; }

        [XmlElement("doktorTcKimlikNo")]
        public string DoktorTcKimlikNo { get; set; }

        [XmlElement("ereceteNo")]
        public string EReceteNo { get; set; }
    }

    [Serializable()]
    [XmlRoot("imzaliEreceteTaniBilgisi")]
    public class ImzaliEreceteTaniBilgisi
    {
        [XmlElement("tesisKodu")]
        public string TesisKodu { get; set; }

        [XmlElement("doktorTcKimlikNo")]
        public string DoktorTcKimlikNo { get; set; }

        [XmlElement("ereceteNo")]
        public string EReceteNo { get; set; }

        [XmlElement("ereceteTaniBilgisi")]
        public EreceteTaniBilgisi[] EreceteTaniBilgisi { get; set; }
    }

    /// <summary>
    /// When this is used for the entries of ImzaliEreceteTaniBilgisi, the element name comes from
    /// the XmlElement on that array and this XmlRoot is not applied.
    /// </summary>
    [Serializable()]
    [XmlRoot("ereceteTaniBilgisi")]
    public class EreceteTaniBilgisi
    {
        [XmlElement("taniAdi")]
        public string TaniAdi { get; set; }

        [XmlElement("taniKodu")]
        public string TaniKodu { get; set; }
    }

}
