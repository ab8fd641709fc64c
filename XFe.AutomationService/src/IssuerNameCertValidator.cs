/*
 * Validates X.509 certificates in two steps: the certificate must first pass standard chain trust,
 * then its issuer distinguished name must equal the configured string exactly.
 */
using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Security.Cryptography.X509Certificates;

namespace XFeAutomationService
{
    public class IssuerNameCertValidator : X509CertificateValidator
    {
        string allowedIssuerName;
        public IssuerNameCertValidator(string allowedIssuerName)
        {
            if (allowedIssuerName == null)
            {
                throw new ArgumentNullException("allowedIssuerName");
            }
            this.allowedIssuerName = allowedIssuerName;
        }
        public override void Validate(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }
            X509CertificateValidator.ChainTrust.Validate(certificate);
            // The comparison is an ordinal string match on the full issuer name, so any difference
            // in order, spacing or case rejects the certificate.
            if (allowedIssuerName != certificate.IssuerName.Name)
            {
                throw new SecurityTokenValidationException("Certificate was not issued by a trusted issuer");
            }
        }
    }
}
