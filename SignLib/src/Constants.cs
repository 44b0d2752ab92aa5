/*
 * Holds two static read-only values, a boolean flag and a PIN string.
 */
namespace SignLib
{
    internal class Constants
    {
        public static readonly bool WORK_ONLY_WITH_QUALIFIED_CERTS = true;
        public static readonly string SMART_CARD_PIN = "<SMART_CARD_PIN>";
    }
}
