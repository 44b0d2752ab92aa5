using System;
using System.Collections.Generic;

namespace Quadatro.SignerLibrary.Services
{
    /// <summary>
    /// ATR (Answer To Reset) veritabanı
    /// Akıllı kart bilgilerini ATR'a göre tanımlamak için kullanılır
    /// </summary>
    public static class AtrDatabase
    {
        /// <summary>
        /// Keys must be uppercase hex with no spaces or dashes, the form the lookup normalises
        /// input into; a key in any other form can never match.
        /// </summary>
        private static readonly Dictionary<string, CardInfo> _atrDatabase = new Dictionary<string, CardInfo>
        {
            // E-Tugra akıllı kartları
            { "3B7F1800000031C064B0C101014E01", new CardInfo { Name = "E-Tugra Smart Card", Manufacturer = "E-Tugra", Model = "E-Tugra Token", HasCertificate = true, SupportedAlgorithms = new[] { "SHA-256", "SHA-384", "SHA-512" }, UsePCSC = true } },
            { "3B7F1800000031C064B0C101014E", new CardInfo { Name = "E-Tugra Smart Card", Manufacturer = "E-Tugra", Model = "E-Tugra Token", HasCertificate = true, SupportedAlgorithms = new string[0], UsePCSC = true } },
            
            // Akis akıllı kartları
            { "3B7F1800000031C064B0C101014A", new CardInfo { Name = "Akis Smart Card", Manufacturer = "Akis", Model = "Akis Token", HasCertificate = true, SupportedAlgorithms = new string[0], UsePCSC = true } },
            { "3B7F1800000031C064B0C101014A01", new CardInfo { Name = "Akis Smart Card", Manufacturer = "Akis", Model = "Akis Token", HasCertificate = true, SupportedAlgorithms = new string[0], UsePCSC = true } },
            
            // Gemalto akıllı kartları
            { "3B7D94000000318065B0850300", new CardInfo { Name = "Gemalto Smart Card", Manufacturer = "Gemalto", Model = "IDGo 800", HasCertificate = true, SupportedAlgorithms = new string[0], UsePCSC = true } },
            { "3B7F96000000318065B0850300", new CardInfo { Name = "Gemalto Smart Card", Manufacturer = "Gemalto", Model = "IDPrime", HasCertificate = true, SupportedAlgorithms = new string[0], UsePCSC = true } },
            
            // Oberthur akıllı kartları
            { "3B7F1800000031C064B0C101014F", new CardInfo { Name = "Oberthur Smart Card", Manufacturer = "Oberthur", Model = "ID-One", HasCertificate = true, SupportedAlgorithms = new string[0], UsePCSC = true } },
            
            // SafeNet akıllı kartları
            { "3B7F1800000031C064B0C1010150", new CardInfo { Name = "SafeNet Smart Card", Manufacturer = "SafeNet", Model = "eToken", HasCertificate = true, SupportedAlgorithms = new string[0], UsePCSC = true } },
        };

        /// <summary>
        /// ATR'a göre kart bilgilerini döndürür
        /// </summary>
        /// <param name="atr">ATR (Answer To Reset) hex string</param>
        /// <returns>Kart bilgileri veya null</returns>
        public static CardInfo GetCardInfoByATR(string atr)
        {
            // Null or empty input yields null instead of the generic card result.
            if (string.IsNullOrEmpty(atr))
                return null;

            // ATR'ı normalize et (boşlukları ve tire kaldır)
            var normalizedAtr = atr.Replace(" ", "").Replace("-", "").ToUpper();

            // Tam eşleşme kontrolü
            if (_atrDatabase.TryGetValue(normalizedAtr, out var cardInfo))
            {
                // The returned instance is the shared dictionary entry, so changing its properties
                // alters the result for every later lookup of that ATR.
                return cardInfo;
            }

            // ISO 7816 formatına göre tahmin
            // TS = 3B (Direct Convention) veya 3F (Inverse Convention)
            if (normalizedAtr.Length >= 2 && (normalizedAtr.Substring(0, 2) == "3B" || normalizedAtr.Substring(0, 2) == "3F"))
            {
                // Genel akıllı kart tespiti
                return new CardInfo
                {
                    Name = "ISO 7816 Smart Card",
                    Manufacturer = "Generic",
                    Model = "ISO 7816 Compatible",
                    HasCertificate = true,
                    SupportedAlgorithms = new string[0],
                    UsePCSC = true // Genel akıllı kartlar için PC/SC kullan
                };
            }

            // Reached for non-empty input that neither matches a key nor starts with 3B or 3F.
            return null;
        }
    }

    /// <summary>
    /// Akıllı kart bilgileri
    /// </summary>
    public class CardInfo
    {
        /// <summary>
        /// Kart adı
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Üretici
        /// </summary>
        public string Manufacturer { get; set; } = string.Empty;

        /// <summary>
        /// Model
        /// </summary>
        public string Model { get; set; } = string.Empty;

        /// <summary>
        /// Sertifika içerir mi?
        /// </summary>
        public bool HasCertificate { get; set; }

        /// <summary>
        /// Desteklenen algoritmalar
        /// </summary>
        public string[] SupportedAlgorithms { get; set; } = new string[0];

        /// <summary>
        /// PC/SC kullanılmalı mı? (PKCS#11 yerine)
        /// </summary>
        public bool UsePCSC { get; set; }
    }
}
