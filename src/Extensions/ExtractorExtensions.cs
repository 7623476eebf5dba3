/*
 * Turns each signature entry of a check result into a certificate record. It decodes the entry's
 * base64 certificate body and parses the subject and issuer fields through CertificateUtil.
 * Results are produced lazily with yield, so nothing is decoded until the caller enumerates, and a
 * bad entry fails only when it is reached.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Jalmevo.Common.Utils;
using Jalmevo.WELTERIX.Reglament.Crypto.Interface;

namespace Jalmevo.WELTERIX.Reglament.Crypto.Extensions
{
    public static class ExtractorExtensions
    {
        public static IEnumerable<ICryptoSignCertificate> CreateSignCertsResult(this ISignCheckResult sgnCheckResult)
        {
            foreach (var sign in sgnCheckResult)
                    {
                        // PublicKeyBodyInBase64 must hold a whole certificate; invalid base64
                        // throws FormatException during enumeration. The certificate is disposed
                        // once the caller moves to the next item or stops enumerating, by which
                        // point its fields have been copied into strings.
                        using var certificate = new X509Certificate2(Convert.FromBase64String(sign.PublicKeyBodyInBase64));

                        // Issuer and RootCn both receive the issuer's CA name with doubled quotes
                        // collapsed, so ""X"" becomes "X". NotBefore is not set and keeps its
                        // default value, and Eku and SignDate stay null in these records.
                        var signCert = new CryptoSignCertificate
                            {
                                Thumb = certificate.Thumbprint,
                                Inn = CertificateUtil.ExtractInnFromSubject(certificate.Subject),
                                Snils = CertificateUtil.ExtractSnilsFromSubject(certificate.Subject),
                                RnsFss = CertificateUtil.ExtractRnsFssFromSubject(certificate.Subject),
                                Ogrn = CertificateUtil.ExtractOgrnFromSubject(certificate.Subject),
                                Title = CertificateUtil.ExtractPositionFromSubject(certificate.Subject, true),
                                IsFl63Cert = CertificateUtil.IsFl63(certificate.Subject),
                                Cn = CertificateUtil.ExtractCommonNameFromSubject(certificate.Subject),
                                SerialNumber = certificate.SerialNumber,
                                Issuer = CertificateUtil.ExtractCAFromIssuer(certificate.Issuer).Replace("\"\"", "\""),
                                RootCn = CertificateUtil.ExtractCAFromIssuer(certificate.Issuer).Replace("\"\"", "\""),
                                O = CertificateUtil.ExtractOrganizatonNameFromSubject(certificate.Subject),
                                PublicKeyBodyInBase64 = Convert.ToBase64String(certificate.RawData),
                                SurName = CertificateUtil.ExtractSurNameFromSubject(certificate.Subject),
                                GivenName = CertificateUtil.ExtractGivenNameFromSubject(certificate.Subject),
                                Country = CertificateUtil.ExtractCountryFromSubject(certificate.Subject),
                                Locality = CertificateUtil.ExtractLocalityFromSubject(certificate.Subject),
                                Ou = CertificateUtil.ExtractOUFromSubject(certificate.Subject),
                                Street = CertificateUtil.ExtractStreetFromSubject(certificate.Subject),
                                State = CertificateUtil.ExtractStateFromSubject(certificate.Subject),
                                NotAfter = certificate.NotAfter
                            };
                        
                        yield return signCert;
                    }
        }
    }
}
