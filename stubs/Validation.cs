// Stand-in for the outside signature API that SignLib calls: certificate validation, written from
// SignLib's calls. Its CRL and OCSP servers can't be had, so it checks the validity period at the
// base validation time.
using System;
using tr.gov.tubitak.uekae.esya.api.asn.x509;
using tr.gov.tubitak.uekae.esya.api.certificate.validation.check.certificate;
using tr.gov.tubitak.uekae.esya.api.certificate.validation.policy;

namespace tr.gov.tubitak.uekae.esya.api.certificate.validation.policy
{
    /// <summary>The rules validation runs under.</summary>
    public class ValidationPolicy
    {
    }
}

namespace tr.gov.tubitak.uekae.esya.api.certificate.validation.check.certificate
{
    public sealed class CertificateStatus
    {
        public static readonly CertificateStatus VALID = new CertificateStatus("Sertifika geçerli");
        public static readonly CertificateStatus NOT_IN_VALIDITY_PERIOD = new CertificateStatus("Sertifika geçerlilik süresi dışında");

        private readonly string _text;

        private CertificateStatus(string text)
        {
            _text = text;
        }

        /// <summary>The status as text.</summary>
        public string textAl() => _text;
    }
}

namespace tr.gov.tubitak.uekae.esya.api.certificate.validation
{
    public class ValidationSystem
    {
        private DateTime? _baseValidationTime;

        /// <summary>The time validation is made for; now when it is not set.</summary>
        internal DateTime BaseValidationTime => _baseValidationTime ?? DateTime.UtcNow;

        public void setBaseValidationTime(DateTime? time)
        {
            _baseValidationTime = time;
        }
    }

    public class CertificateStatusInfo
    {
        private readonly CertificateStatus _status;
        private readonly string _checkResults;
        private readonly string _detail;

        internal CertificateStatusInfo(CertificateStatus status, string checkResults, string detail)
        {
            _status = status;
            _checkResults = checkResults;
            _detail = detail;
        }

        public CertificateStatus getCertificateStatus() => _status;

        public string checkResultsToString() => _checkResults;

        public string getDetailedMessage() => _detail;
    }

    public static class CertificateValidation
    {
        /// <summary>
        /// This stub only checks the policy for null and returns a system that ignores it. In the
        /// signature API it imitates, the policy decides which checks and finders, such as CRL and
        /// OCSP sources, validation runs.
        /// </summary>
        public static ValidationSystem createValidationSystem(ValidationPolicy policy)
        {
            if (policy == null) throw new ArgumentNullException(nameof(policy));
            return new ValidationSystem();
        }

        public static CertificateStatusInfo validateCertificate(ValidationSystem system, ECertificate certificate)
        {
            DateTime time = system.BaseValidationTime.ToUniversalTime();
            bool inPeriod = certificate.Certificate.IsValid(time);
            return new CertificateStatusInfo(
                inPeriod ? CertificateStatus.VALID : CertificateStatus.NOT_IN_VALIDITY_PERIOD,
                "Geçerlilik süresi kontrolü: " + (inPeriod ? "başarılı" : "başarısız"),
                $"Geçerlilik: {certificate.Certificate.NotBefore:u} - {certificate.Certificate.NotAfter:u}, doğrulama zamanı: {time:u}. " +
                "İptal listesi ve OCSP sunucuları bu ortamda yok; iptal durumu denetlenmedi.");
        }
    }
}
