/*
 * Encrypts a stream for a set of recipient certificates, verifies detached CMS signatures, and
 * lists the certificates carried in a CMS signature as certificate records. Extraction decodes the
 * CMS message and builds one record per embedded certificate. Subject fields come from
 * CertificateUtil and key usages from GetEku, and a signing time is added when a signer in the
 * message uses that certificate. The string overload first tries base64, falls back to the raw
 * UTF-8 bytes, and then takes the same path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CryptNET;
using Jalmevo.Common.Utils;
using Jalmevo.WELTERIX.Reglament.Crypto.Interface;

namespace Jalmevo.WELTERIX.Reglament.Crypto
{
    /// <summary>
    /// Шифровальщик для платформы .NET, предоставляет функции шифрования, расшифровки и проверки подписи файлов
    /// </summary>
    public sealed class NetEncrypter : INetEncrypter, ISignExtractor
    {

        /// <summary>
        /// Шифрует документ
        /// </summary>
        /// <param name="source">Поток на чтение данных файла</param>
        /// <param name="destination">Поток на запись данных файла</param>
        /// <param name="certificates">Сертификаты публичных ключей, которыми будет зашифрован файл</param>
        public void EncryptDocument(Stream source, long dataSize, Stream destination, IEnumerable<X509Certificate2> certificates)
        {
            // The arguments are passed in a different order from this method's: certificates come
            // before destination, and false is given as the last flag.
            CryptoOp2.EncryptData(source, dataSize, certificates, destination, false);
        }

        /// <summary>
        /// Проверяет подпись файла
        /// </summary>
        /// <param name="image">Данные файла</param>
        /// <param name="signature">Данные подписи</param>
        /// <returns>Возвращает истину, если подпись валидна</returns>
        public bool CheckDetachedSign(byte[] image, byte[] signature)
        {
            // The true flag marks the content as detached: the signature carries no content, so
            // image supplies the signed data. This constructor runs outside the try, so its
            // exceptions reach the caller.
            var sc = new SignedCms(new ContentInfo(image), true);

            try
            {
                sc.Decode(signature);
                // Passing true checks only the signature values, not the certificate chain or its
                // trust, so an expired or untrusted signer can still yield true.
                sc.CheckSignature(true);
                return true;
            }
            catch (CryptographicException)
            {
                // A CryptographicException from a malformed signature in Decode or a failed check
                // becomes false; other exception types propagate.
                return false;
            }
        }

        /// <summary>
        /// Извлекает информацию о сертификате
        /// </summary>
        public IEnumerable<ICryptoSignCertificate> GetCertsInfoFromSign(byte[] signature)
        {
            var cms = new SignedCms();
            // The signature must be a complete CMS message with its content attached; malformed
            // input throws CryptographicException to the caller.
            cms.Decode(signature);

            return CreateSignCertsResult(cms);
        }

        public IEnumerable<ICryptoSignCertificate> GetCertsInfoFromSign(string signature)
        {
            return GetCertsInfoFromSign(FromBase64StringOrPlain(signature));
        }

        private List<ICryptoSignCertificate> CreateSignCertsResult(SignedCms cms)
        {
            var certificates = new List<ICryptoSignCertificate>();

            // Walks every certificate embedded in the message, not only the signers' own, so chain
            // certificates included in the message also appear, each without a SignDate.
            foreach (var certificate in cms.Certificates)
            {
                var signCert = new CryptoSignCertificate
                {
                    Thumb = certificate.Thumbprint,
                    NotAfter = certificate.NotAfter,
                    NotBefore = certificate.NotBefore,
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
                    Eku = GetEku(certificate),
                    Country = CertificateUtil.ExtractCountryFromSubject(certificate.Subject),
                    Locality = CertificateUtil.ExtractLocalityFromSubject(certificate.Subject),
                    Ou = CertificateUtil.ExtractOUFromSubject(certificate.Subject),
                    Street = CertificateUtil.ExtractStreetFromSubject(certificate.Subject),
                    State = CertificateUtil.ExtractStateFromSubject(certificate.Subject)
                };

                // X509Certificate.Equals compares issuer and serial number; the first signer that
                // matches supplies the signing time.
                var signInfo = cms.SignerInfos.Cast<SignerInfo>().FirstOrDefault(a => a.Certificate.Equals(certificate));
                if (signInfo != null)
                {
                    signCert.SignDate = SignHelper.GetSignDateTime(signInfo);
                }

                certificates.Add(signCert);
            }

            return certificates;
        }

        /// <summary>
        /// Конвертирует строку base64 в массив байт
        /// </summary>
        /// <param name="data">base64-представление</param>
        /// <returns>Массив байтов</returns>
        private byte[] FromBase64StringOrPlain(string data)
        {
            // Any base64 failure falls back to the UTF-8 bytes of the text, so a string starting
            // with -----BEGIN, which has characters outside the base64 alphabet, is passed on as
            // raw bytes.
            try
            {
                return Convert.FromBase64String(data);
            }
            catch (System.Exception)
            {
                return Encoding.UTF8.GetBytes(data);
            }
        }

        /// <summary>
        /// Извлекает корневой сертификат
        /// </summary>
        private X509Certificate2 GetRootCertificate(X509Certificate2 certificate)
        {
            // The chain is built with the default policy, and its elements run from the given
            // certificate toward the root. The first element with a different thumbprint is
            // therefore the direct issuer. When the chain holds only the certificate itself, the
            // input is returned.
            var certChain = new X509Chain();
            certChain.Build(certificate);

            foreach (X509ChainElement x509ChainElement in certChain.ChainElements)
            {
                if (x509ChainElement.Certificate != null && !x509ChainElement.Certificate.Thumbprint.Equals(certificate.Thumbprint))
                {
                    return x509ChainElement.Certificate;
                }
            }
            return certificate;
        }

        /// <summary>
        /// Extract enhanced key usages from certificate
        /// </summary>
        private string GetEku(X509Certificate2 certificate)
        {
            // Finds the extended key usage extension by its OID and joins the usage OIDs, each
            // followed by "; ", so usages A and B give "A; B; ". An extension with no usages gives
            // an empty string, and a certificate without the extension returns the string 0.
            foreach (var extension in certificate.Extensions)
            {
                if (extension.Oid.Value == "2.5.29.37")
                {
                    var ext = extension as X509EnhancedKeyUsageExtension;

                    if (ext != null)
                    {
                        var sb = new StringBuilder();

                        foreach (var eKey in ext.EnhancedKeyUsages)
                        {
                            sb.AppendFormat("{0}; ",eKey.Value);
                        }

                        return sb.ToString();
                    }
                }
            }
            return "0";
        }
    }
}
