// Stand-in for the GOST crypto COM component TISystemsWELTERIXCryptoAXLib, which can't be had here.
using System.Collections.Generic;

namespace TISystemsWELTERIXCryptoAXLib
{
    /// <summary>
    /// The result of a signature check: one entry per signature.
    /// </summary>
    public class CheckSgnInfo
    {
        internal readonly List<SgnInfo> Items = new List<SgnInfo>();

        public int SgnsCount
        {
            get { return Items.Count; }
        }

        public SgnInfo GetSgnInfo(int i)
        {
            return Items[i];
        }
    }

    /// <summary>
    /// One checked signature.
    /// </summary>
    public class SgnInfo
    {
        public string SgnDT { get; set; } = "";
        public string SgnCertThumb { get; set; } = "";
        public string SgnCN { get; set; } = "";
        public string ErrMsg { get; set; } = "";
        public string PublicKeyBodyInBase64 { get; set; } = "";
        public bool CertValid { get; set; }
        public bool SgnValid { get; set; }
    }
}
