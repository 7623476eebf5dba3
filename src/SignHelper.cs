using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;

namespace Jalmevo.WELTERIX.Reglament.Crypto
{
    internal static class SignHelper
    {
        /// <summary>
        /// Reads the PKCS #9 signing-time attribute. It returns null when the attribute is absent,
        /// has no values, or holds a time out of range.
        /// </summary>
        public static DateTime? GetSignDateTime(SignerInfo signerInfo)
        {
            foreach (CryptographicAttributeObject signedAttribute in signerInfo.SignedAttributes)
            {
                // время подписи
                if (signedAttribute.Oid.Value == "1.2.840.113549.1.9.5")
                {
                    if (signedAttribute.Values.Count > 0)
                    {
                        var time = (Pkcs9SigningTime)signedAttribute.Values[0];

                        try
                        {
                            // The result depends on the machine time zone: 12:00 UTC becomes 15:00
                            // on a UTC+3 host.
                            return time.SigningTime.ToLocalTime();
                        }
                        catch (CryptographicException)
                        { 
                            // это исключение может возникать в случае, если время подписи выходит за границы DateTime или UtcTime - в этом случае можно не обрабатывать
                            return null;
                        }
                    }
                    return null;
                }
            }
            return null;
        }
    }
}
