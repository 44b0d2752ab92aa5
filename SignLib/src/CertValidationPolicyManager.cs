/*
 * Keeps one ValidationPolicy for the whole process: the single static instance is created when the
 * class is first used, and every getValidationPolicy call returns that same policy object.
 */
using tr.gov.tubitak.uekae.esya.api.certificate.validation.policy;

namespace GarviRen.EImza.SignLib
{
    /// <summary>Hands out the policy that certificate validation runs under.</summary>
    public class CertValidationPolicyManager
    {
        private static readonly CertValidationPolicyManager _instance = new CertValidationPolicyManager();

        private readonly ValidationPolicy _policy = new ValidationPolicy();

        private CertValidationPolicyManager()
        {
        }

        public static CertValidationPolicyManager getInstance() => _instance;

        public ValidationPolicy getValidationPolicy() => _policy;
    }
}
