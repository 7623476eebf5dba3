// Stand-in for the GOST crypto COM component TISystemsWELTERIXCryptoAXLib, which can't be had here.
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace TISystemsWELTERIXCryptoAXLib
{
    /// <summary>
    /// Certificates named for an operation: by thumbprint (found in the store later) or by body.
    /// </summary>
    public class PublicKeysArray
    {
        internal readonly List<string> Thumbprints = new List<string>();
        internal readonly List<X509Certificate2> Certificates = new List<X509Certificate2>();

        public void AddCertThumb(string thumbprint)
        {
            Thumbprints.Add(thumbprint);
        }

        public void AddCertInBase64(string derBase64)
        {
            Certificates.Add(X509CertificateLoader.LoadCertificate(Convert.FromBase64String(derBase64)));
        }
    }
}
