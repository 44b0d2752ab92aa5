using System;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.common.util.bag;
using tr.gov.tubitak.uekae.esya.api.smartcard.pkcs11;
using tr.gov.tubitak.uekae.esya.api.smartcard.util;

namespace GarviRen.EImza.SignLib
{
    /// <summary>
    /// Finds the signing certificate on the card in the first terminal. Certificates are public
    /// objects on the token, so no PIN is needed; logout ends the session opened for them.
    /// </summary>
    public class SmartCardManager
    {
        private static readonly SmartCardManager _instance = new SmartCardManager();

        private readonly object _lock = new object();

        private SmartCard _card;
        private long _session;

        private SmartCardManager()
        {
        }

        /// <summary>One manager per process.</summary>
        public static SmartCardManager getInstance() => _instance;

        /// <summary>
        /// The first certificate on the card that is qualified (when checkIsQualified) and allows
        /// non-repudiation (when checkIsNonRepudiation).
        /// </summary>
        public ECertificate getSignatureCertificate(bool checkIsQualified, bool checkIsNonRepudiation)
        {
            lock (_lock)
            {
                string[] terminals = SmartOp.getCardTerminals();
                if (terminals.Length == 0)
                    throw new Exception("Kart okuyucu bulunamadı.");

                logout();
                Pair<long, CardType> slotAndCardType = SmartOp.getSlotAndCardType(terminals[0]);
                _card = new SmartCard(slotAndCardType.getmObj2());
                _session = _card.openSession(slotAndCardType.getmObj1());

                foreach (byte[] encoded in _card.getCertificates(_session))
                {
                    var certificate = new ECertificate(encoded);
                    if (checkIsQualified && !certificate.isQualifiedCertificate()) continue;
                    if (checkIsNonRepudiation && !certificate.isNonRepudiation()) continue;
                    return certificate;
                }
                throw new Exception("Kartta uygun imza sertifikası bulunamadı.");
            }
        }

        public void logout()
        {
            lock (_lock)
            {
                if (_card == null) return;
                _card.closeSession(_session);
                _card = null;
            }
        }
    }
}
