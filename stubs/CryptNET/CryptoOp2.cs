// Stand-in for the outside library CryptNET, which can't be had here. It writes the CMS
// EnvelopedData that the stand-in of the COM crypto component decrypts, with .NET's own classes.
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using TISystemsWELTERIXCryptoAXLib;

namespace CryptNET
{
    public static class CryptoOp2
    {
        /// <summary>
        /// Reads dataSize bytes from source and writes a CMS EnvelopedData of them for every
        /// certificate to destination.
        /// </summary>
        /// <param name="flag">Its one caller always passes false; the stand-in takes it and gives it no behaviour.</param>
        public static void EncryptData(Stream source, long dataSize, IEnumerable<X509Certificate2> certificates, Stream destination, bool flag)
        {
            var data = new byte[dataSize];
            source.ReadExactly(data, 0, data.Length);
            var envelope = Encryptor.Envelope(data, certificates);
            destination.Write(envelope, 0, envelope.Length);
        }
    }
}
