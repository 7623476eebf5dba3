/*
 * Extracts certificate records from a SOAP signature by running Encrypter.CheckSignSOAP and
 * converting its result with CreateSignCertsResult.
 */
using System;
using System.Collections.Generic;
using Jalmevo.Common.Utils;
using Jalmevo.WELTERIX.Reglament.Crypto.Interface;
using Jalmevo.WELTERIX.Reglament.Crypto.Extensions;

namespace Jalmevo.WELTERIX.Reglament.Crypto
{
    public class SignExtractorSOAP : ISignExtractor
    {
        public IEnumerable<ICryptoSignCertificate> GetCertsInfoFromSign(byte[] signature)
        {
            // The bytes are base64-encoded first, so the string overload gets base64 text, not the
            // raw bytes.
            return GetCertsInfoFromSign(Convert.ToBase64String(signature));
        }

        public IEnumerable<ICryptoSignCertificate> GetCertsInfoFromSign(string signature)
        {
            var encrypter = new Encrypter();
            var result = encrypter.CheckSignSOAP(signature);

            return result.CreateSignCertsResult();
        }
    }
}
