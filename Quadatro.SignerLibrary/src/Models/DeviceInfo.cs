/*
 * Describes one signing device and the certificate found on it. Name, Type, Model and
 * SupportedHashAlgorithms start non-null; every other reference property starts null, so readers
 * must check them.
 */
using System;
using System.Collections.Generic;

namespace Quadatro.SignerLibrary.Models
{
    /// <summary>
    /// İmza cihazı bilgileri
    /// </summary>
    public class DeviceInfo
    {
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public List<string> SupportedHashAlgorithms { get; set; } = new List<string>();
        public int Slot { get; set; }
        public string Library { get; set; }
        public bool HasCertificate { get; set; }
        public string SerialNumber { get; set; }
        public string Atr { get; set; }
        public string Reader { get; set; }
        /// <summary>
        /// Null until a certificate is attached; HasCertificate is a separate flag that this class
        /// does not keep in step with it.
        /// </summary>
        public CertificateInfo Certificate { get; set; }
        public string DefaultHashAlgorithm { get; set; }
    }
}
