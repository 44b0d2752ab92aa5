// Stand-in for the outside signature API that SignLib calls: card terminals, sessions and card
// signers, written from SignLib's calls. The card is a device: the tokens of the PKCS#11 module
// that SIGNLIB_PKCS11_MODULE names (default: Debian's SoftHSM), reached through Pkcs11Interop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.common.crypto;
using tr.gov.tubitak.uekae.esya.api.common.util.bag;
using tr.gov.tubitak.uekae.esya.api.crypto.alg;

namespace tr.gov.tubitak.uekae.esya.api.smartcard.util
{
    using tr.gov.tubitak.uekae.esya.api.smartcard.pkcs11;

    public static class SmartOp
    {
        private const string ModuleVariable = "SIGNLIB_PKCS11_MODULE";

        internal static string ModulePath =>
            Environment.GetEnvironmentVariable(ModuleVariable) ?? "/usr/lib/softhsm/libsofthsm2.so";

        /// <summary>The terminals (slot descriptions) that hold a token.</summary>
        public static string[] getCardTerminals()
        {
            return SmartCard.Load(ModulePath).GetSlotList(SlotsType.WithTokenPresent)
                .Select(s => s.GetSlotInfo().SlotDescription.Trim())
                .ToArray();
        }

        public static Pair<long, CardType> getSlotAndCardType(string terminal)
        {
            ISlot slot = SmartCard.Load(ModulePath).GetSlotList(SlotsType.WithTokenPresent)
                .FirstOrDefault(s => s.GetSlotInfo().SlotDescription.Trim() == terminal)
                ?? throw new InvalidOperationException("Kart okuyucu bulunamadı: " + terminal);
            return new Pair<long, CardType>((long)slot.SlotId, new CardType(ModulePath));
        }
    }
}

namespace tr.gov.tubitak.uekae.esya.api.smartcard.pkcs11
{
    /// <summary>The kind of card, by the PKCS#11 module that serves it.</summary>
    public class CardType
    {
        internal CardType(string libraryPath)
        {
            LibraryPath = libraryPath;
        }

        internal string LibraryPath { get; }
    }

    /// <summary>Sessions on the card's slots, by handle.</summary>
    public class SmartCard
    {
        private readonly IPkcs11Library _library;
        private readonly Dictionary<long, ISession> _sessions = new Dictionary<long, ISession>();

        public SmartCard(CardType cardType)
        {
            _library = Load(cardType.LibraryPath);
        }

        /// <summary>
        /// Each user loads the module for itself and none finalizes it, so one user's end never
        /// closes another's sessions.
        /// </summary>
        internal static IPkcs11Library Load(string libraryPath)
        {
            var factories = new Pkcs11InteropFactories();
            return factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, libraryPath, AppType.MultiThreaded);
        }

        public long openSession(long slotId)
        {
            ISlot slot = _library.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault(s => (long)s.SlotId == slotId)
                ?? throw new InvalidOperationException("Slot bulunamadı: " + slotId);
            ISession session = slot.OpenSession(SessionType.ReadOnly);
            _sessions[(long)session.SessionId] = session;
            return (long)session.SessionId;
        }

        /// <summary>Logs the user in; a wrong PIN throws.</summary>
        public void login(long sessionHandle, string pin)
        {
            ISession session = Session(sessionHandle);
            try
            {
                session.Login(CKU.CKU_USER, pin);
            }
            catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
            {
                // The login belongs to the whole process; logging in again still checks this PIN.
                session.Logout();
                session.Login(CKU.CKU_USER, pin);
            }
        }

        /// <summary>The DER of every X.509 certificate on the token; no login is needed.</summary>
        public List<byte[]> getCertificates(long sessionHandle)
        {
            return Certificates(Session(sessionHandle)).Select(c => c.Value).ToList();
        }

        public void closeSession(long sessionHandle)
        {
            Session(sessionHandle).CloseSession();
            _sessions.Remove(sessionHandle);
        }

        internal ISession Session(long sessionHandle)
        {
            return _sessions.TryGetValue(sessionHandle, out ISession session)
                ? session
                : throw new InvalidOperationException("Oturum açık değil: " + sessionHandle);
        }

        internal static IEnumerable<(byte[] Value, byte[] Id)> Certificates(ISession session)
        {
            var template = new List<IObjectAttribute>
            {
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)
            };
            foreach (IObjectHandle handle in session.FindAllObjects(template))
            {
                var values = session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID });
                yield return (values[0].GetValueAsByteArray(), values[1].GetValueAsByteArray());
            }
        }
    }

    /// <summary>A card with one session, handing out signers on it.</summary>
    public class P11SmartCard : IBaseSmartCard
    {
        private readonly SmartCard _card;
        private long _slotId;
        private long _session;

        public P11SmartCard(CardType cardType)
        {
            _card = new SmartCard(cardType);
        }

        public void openSession(long slotId)
        {
            _slotId = slotId;
            _session = _card.openSession(slotId);
        }

        public void login(string pin) => _card.login(_session, pin);

        public BaseSigner getSigner(ECertificate certificate, string signatureAlgorithm)
        {
            return new SCSignerWithCertSerialNo(_card, _session, _slotId, certificate.getSerialNumber().GetData(), signatureAlgorithm);
        }
    }

    /// <summary>
    /// Signs with the private key that has the CKA_ID of the token's certificate with the given
    /// serial number; the digest is made here and the card signs it (RSA PKCS#1 v1.5 or ECDSA).
    /// </summary>
    public class SCSignerWithCertSerialNo : BaseSigner
    {
        private readonly ISession _session;
        private readonly IObjectHandle _key;
        private readonly SignatureAlg _algorithm;

        public SCSignerWithCertSerialNo(SmartCard card, long sessionHandle, long slotId, byte[] serialNumber, string signatureAlgorithm)
        {
            _session = card.Session(sessionHandle);
            _algorithm = SignatureAlg.fromName(signatureAlgorithm);
            var serial = new BigInteger(serialNumber);
            byte[] id = SmartCard.Certificates(_session)
                .Where(c => new ECertificate(c.Value).Certificate.SerialNumber.Equals(serial))
                .Select(c => c.Id)
                .FirstOrDefault()
                ?? throw new InvalidOperationException("Kartta bu seri numaralı sertifika yok: " + serial);
            var template = new List<IObjectAttribute>
            {
                _session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                _session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, id)
            };
            _key = _session.FindAllObjects(template).FirstOrDefault()
                ?? throw new InvalidOperationException("Sertifikanın özel anahtarı bulunamadı.");
        }

        public SignatureAlg getSignatureAlgorithm() => _algorithm;

        public byte[] sign(byte[] data)
        {
            byte[] digest;
            using (var hash = HashAlgorithm.Create(_algorithm.Digest.Name))
            {
                digest = hash.ComputeHash(data);
            }
            if (_algorithm.getAsymmetricAlg() == AsymmetricAlg.ECDSA)
            {
                return _session.Sign(_session.Factories.MechanismFactory.Create(CKM.CKM_ECDSA), _key, digest);
            }
            var digestInfo = new DigestInfo(new AlgorithmIdentifier(DigestUtilities.GetObjectIdentifier(_algorithm.Digest.Name), DerNull.Instance), digest);
            return _session.Sign(_session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS), _key, digestInfo.GetDerEncoded());
        }
    }
}
