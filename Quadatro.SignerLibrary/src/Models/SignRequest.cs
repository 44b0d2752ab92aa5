/*
 * Options for one signing call, defaulting to SHA-256 and format "BASIC"; AdvancedSignatureService
 * throws NotSupportedException for "BASIC", so set a format first.
 */
namespace Quadatro.SignerLibrary.Models
{
    /// <summary>
    /// İmzalama isteği
    /// </summary>
    public class SignRequest
    {
        public DeviceInfo DeviceInfo { get; set; } = new DeviceInfo();
        public string Pin { get; set; } = string.Empty;
        public string HashAlgorithm { get; set; } = "SHA-256";
        public string SignatureFormat { get; set; } = "BASIC";
        public bool IncludeTimestamp { get; set; }
        public bool IncludeRevocationInfo { get; set; }
        public string TimestampServer { get; set; }
    }
}
