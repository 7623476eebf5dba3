/*
 * Builds, once per test run, the certificates the crypto tests sign, encrypt and check with, and
 * installs them in CurrentUser certificate stores. The constructor makes a self-signed root, three
 * leaf certificates and a second root that is never stored, then adds them to three stores.
 * Dispose removes the same certificates from the same stores. The static members supply shared
 * input data and small helpers. Tests reach the shared instance through the xUnit collection
 * fixture declared below.
 */
using System;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace Jalmevo.WELTERIX.Reglament.Crypto.Tests
{
    /// <summary>
    /// xUnit creates a single Certs for every test class marked [Collection("certs")], disposes it
    /// after the last of them, and does not run those classes in parallel with each other.
    /// </summary>
    [CollectionDefinition("certs")]
    public class CertsCollection : ICollectionFixture<Certs>
    {
    }

    /// <summary>
    /// Certificates made once for all tests: a root trusted in the CurrentUser Root store, a signer
    /// issued by it (key in store A), a recipient (key in store B), and a stranger whose root is not
    /// trusted (key in store A). What it added is removed when the tests end.
    /// </summary>
    public sealed class Certs : IDisposable
    {
        public const string StoreA = "WelterixTestsA";
        public const string StoreB = "WelterixTestsB";
        /// <summary>
        /// Non-ASCII text stored as UTF-8 bytes. The array is shared by all tests, so they must
        /// never write to it; Changed works on a clone for this reason.
        /// </summary>
        public static readonly byte[] Doc = Encoding.UTF8.GetBytes("Документ для подписи и шифрования");
        /// <summary>
        /// The Body's wsu:Id "_0" is the Id that Signers puts on its Signer element. The
        /// "&lt;m&gt;data&lt;/m&gt;" text is what the SOAP tests alter or look for after
        /// decryption.
        /// </summary>
        public const string Soap = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" "
            + "xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\">"
            + "<s:Body wsu:Id=\"_0\"><m>data</m></s:Body></s:Envelope>";

        /// <summary>
        /// Each certificate from Make keeps its private key, including Root, whose RSA key
        /// WithKeyAlgorithm uses to sign.
        /// </summary>
        public readonly X509Certificate2 Root, Signer, Recipient, Stranger;

        public Certs()
        {
            Root = Make("Welterix Test Root", null);
            Signer = Make("Test Signer", Root, true);
            Recipient = Make("Test Recipient", Root);
            // The issuing root exists only in this call and is never added to any store, so no
            // chain from Stranger reaches a trusted root.
            Stranger = Make("Test Stranger", Make("Untrusted Root", null));
            Change(StoreName.Root.ToString(), (s, c) => s.Add(c), Root);
            Change(StoreA, (s, c) => s.Add(c), Signer, Stranger);
            Change(StoreB, (s, c) => s.Add(c), Recipient);
        }

        public void Dispose()
        {
            Change(StoreName.Root.ToString(), (s, c) => s.Remove(c), Root);
            Change(StoreA, (s, c) => s.Remove(c), Signer, Stranger);
            Change(StoreB, (s, c) => s.Remove(c), Recipient);
        }

        /// <summary>
        /// Returns a copy with the lowest bit of the first byte flipped (0x41 becomes 0x40). Throws
        /// on an empty array.
        /// </summary>
        public static byte[] Changed(byte[] data)
        {
            var copy = (byte[])data.Clone();
            copy[0] ^= 1;
            return copy;
        }

        /// <summary>
        /// One signer, picked by thumbprint, whose Id "_0" points at the Body of Soap.
        /// </summary>
        public static string Signers(X509Certificate2 certificate)
        {
            return "<Signers><Signer Thumbprint=\"" + certificate.Thumbprint + "\" Id=\"_0\"/></Signers>";
        }

        /// <summary>A certificate whose public key carries the given (GOST) algorithm OID.</summary>
        public X509Certificate2 WithKeyAlgorithm(string oid)
        {
            // The algorithm OID is the only caller-chosen part; the parameter and key bytes are
            // fixed filler. The result has no usable private key and serves only for reading its
            // key algorithm.
            var key = new PublicKey(new Oid(oid), new AsnEncodedData(new byte[] { 5, 0 }), new AsnEncodedData(new byte[] { 4, 2, 1, 2 }));
            var request = new CertificateRequest(new X500DistinguishedName("CN=Gost"), key, HashAlgorithmName.SHA256);
            // The certificate is signed with Root's RSA key even though its own key claims another
            // algorithm.
            var generator = X509SignatureGenerator.CreateForRSA(Root.GetRSAPrivateKey(), RSASignaturePadding.Pkcs1);
            return request.Create(Root.SubjectName, generator, DateTimeOffset.Now.AddHours(-1), DateTimeOffset.Now.AddDays(1), new byte[] { 7 });
        }

        private static X509Certificate2 Make(string cn, X509Certificate2 issuer, bool details = false)
        {
            var name = new X500DistinguishedNameBuilder();
            name.AddCommonName(cn);
            if (details)
            {
                name.AddOrganizationName("ООО \"Ромашка\", филиал");
                name.Add("2.5.4.12", "Директор \"Ромашки\"");
                // The three numeric attributes are what the tests read back as Inn, Ogrn and
                // Snils.
                name.Add("1.2.643.3.131.1.1", "007700000000", UniversalTagNumber.NumericString);
                name.Add("1.2.643.100.1", "1027700000000", UniversalTagNumber.NumericString);
                name.Add("1.2.643.100.3", "12345678901", UniversalTagNumber.NumericString);
            }
            var key = RSA.Create(2048);
            var request = new CertificateRequest(name.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (issuer == null)
            {
                // With no issuer the result is a CA: a critical basic-constraints extension with
                // no path-length limit, valid from a day ago for a year.
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            }
            // Leaves carry a single non-critical extended key usage, the secure-email purpose,
            // which NetEncrypter reports as Eku.
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.4") }, false));
            var serial = RandomNumberGenerator.GetBytes(8);
            // Create with an issuer returns a certificate without a private key, so the key is
            // attached afterwards. The start time of one hour ago keeps the certificate valid
            // despite small clock differences.
            return request.Create(issuer, DateTimeOffset.Now.AddHours(-1), DateTimeOffset.Now.AddDays(30), serial).CopyWithPrivateKey(key);
        }

        private static void Change(string storeName, Action<X509Store, X509Certificate2> change, params X509Certificate2[] certificates)
        {
            // The store is closed when the using block ends, after every certificate has been
            // passed to the action.
            using (var store = new X509Store(storeName, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                foreach (var certificate in certificates)
                {
                    // The root store gets the public part alone.
                    change(store, storeName == StoreName.Root.ToString() ? X509CertificateLoader.LoadCertificate(certificate.RawData) : certificate);
                }
            }
        }
    }
}
