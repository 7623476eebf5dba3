/*
 * Reads each X509Certificate element of an XML signature document and turns its text into a
 * certificate record, through SignInfo entries and the shared CreateSignCertsResult extension.
 * Both overloads load the document and end in the same helper.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Jalmevo.Common.Utils;
using Jalmevo.WELTERIX.Reglament.Crypto.Extensions;
using Jalmevo.WELTERIX.Reglament.Crypto.Interface;

namespace Jalmevo.WELTERIX.Reglament.Crypto
{
    public class SignExtractorXML : ISignExtractor
    {
        public IEnumerable<ICryptoSignCertificate> GetCertsInfoFromSign(byte[] signature)
        {
            // A null XmlResolver keeps external entities and DTDs from being fetched during
            // loading.
            var xmlDoc = new XmlDocument
            {
                PreserveWhitespace = true,
                XmlResolver = null
            };
            using (var ms = new MemoryStream(signature))
            {
                xmlDoc.Load(ms);

                return GetCertsInternal(xmlDoc);
            }
        }

        public IEnumerable<ICryptoSignCertificate> GetCertsInfoFromSign(string signature)
        {
            var xmlDoc = new XmlDocument
            {
                PreserveWhitespace = true,
                XmlResolver = null
            };
            xmlDoc.LoadXml(signature);

            return GetCertsInternal(xmlDoc);
        }

        private static IEnumerable<ICryptoSignCertificate> GetCertsInternal(XmlDocument xmlDoc)
        {
            // Matching is by qualified name, so a prefixed element such as ds:X509Certificate is
            // not found. Records are built lazily, and Convert.FromBase64String skips the line
            // breaks that may appear inside the element text.
            var certXmlElement = xmlDoc.GetElementsByTagName("X509Certificate");

            var signInfoList = certXmlElement.Cast<XmlNode>()
                .Select(certificate => new SignInfo { PublicKeyBodyInBase64 = certificate.InnerText }).ToList();

            var result = new SignCheckResult(signInfoList);
            return result.CreateSignCertsResult();
        }
    }
}
