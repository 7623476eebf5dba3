// Stand-in for the GOST crypto COM component TISystemsWELTERIXCryptoAXLib, which can't be had here.
using System;
using System.Collections.Generic;

namespace TISystemsWELTERIXCryptoAXLib
{
    public interface ICertificates
    {
        int Count { get; }
        Certificate Get(int i);
    }

    /// <summary>
    /// The certificates carried in a signature.
    /// </summary>
    public class Certificates : ICertificates
    {
        internal readonly List<Certificate> Items = new List<Certificate>();

        public int Count
        {
            get { return Items.Count; }
        }

        public Certificate Get(int i)
        {
            return Items[i];
        }
    }

    /// <summary>
    /// The details of one certificate.
    /// </summary>
    public class Certificate
    {
        public string Cn { get; set; }
        public string SerialNumber { get; set; }
        public string Issuer { get; set; }
        public string Thumb { get; set; }
        public string RootCN { get; set; }
        public string O { get; set; }
        public string Inn { get; set; }
        public string RNS_FSS { get; set; }
        public string EKU { get; set; }
        public string SurName { get; set; }
        public string GivenName { get; set; }
        public string Country { get; set; }
        public string State { get; set; }
        public string Locality { get; set; }
        public string Street { get; set; }
        public string OU { get; set; }
        public string Title { get; set; }
        public string OGRN { get; set; }
        public string SNILS { get; set; }
        public string PublicKeyBodyInBase64 { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public bool IsFL63Cert { get; set; }
    }
}
