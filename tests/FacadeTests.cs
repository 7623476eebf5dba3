/*
 * Tests three more entry points against the shared certificates and cross-checks them with
 * Encrypter. EncryptionTests drives the IEncryption facade over store A through plain boolean
 * checks and detailed results. NetEncrypterTests encrypts a stream and reads certificate fields
 * from a signature made by the facade. SignExtractorTests reads certificates out of XML and SOAP
 * signatures. In that way, output from one class is always verified by another.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Jalmevo.WELTERIX.Reglament.Crypto.Interface;
using Xunit;

namespace Jalmevo.WELTERIX.Reglament.Crypto.Tests
{
    [Collection("certs")]
    public class EncryptionTests
    {
        private readonly Certs _certs;
        /// <summary>
        /// xUnit makes a new test-class instance per test, so each test gets a fresh Encryption.
        /// </summary>
        private readonly IEncryption _encryption = new Encryption(Certs.StoreA);

        public EncryptionTests(Certs certs)
        {
            _certs = certs;
        }

        [Fact]
        public void EncryptDocument_DecryptsWithKeyAndToken()
        {
            var envelope = _encryption.EncryptDocument(Certs.Doc, new[] { _certs.Signer }, null);
            Assert.Equal(Certs.Doc, _encryption.DecryptDocument(envelope));
            // PIN "1234" opens the same envelope as the key-based call above.
            Assert.Equal(Certs.Doc, _encryption.TokenDecryptDocument("1234", envelope));
        }

        [Fact]
        public void SignDocument_ChecksPlainAndDetailed()
        {
            var signature = _encryption.SignDocument(Certs.Doc, _certs.Signer);
            Assert.True(_encryption.CheckSign(Certs.Doc, signature));
            Assert.False(_encryption.CheckSign(Certs.Changed(Certs.Doc), signature));
            // The detailed check lists one entry per signer; here there is exactly one.
            Assert.Equal("Test Signer", Assert.Single(_encryption.CheckDetachedSignDetailed(Certs.Doc, signature)).CN);
        }

        [Fact]
        public void SignDocumentHash_ChecksPlainAndDetailed()
        {
            // Hashed here with SHA-256, the digest Encrypter reports for an RSA signer.
            var hash = SHA256.HashData(Certs.Doc);
            var signature = _encryption.SignDocumentHash(hash, _certs.Signer);
            Assert.True(_encryption.CheckSignHash(hash, signature));
            Assert.False(_encryption.CheckSignHash(Certs.Changed(hash), signature));
            Assert.True(_encryption.CheckSignHashDetailed(hash, signature).IsSignOk);
        }

        [Fact]
        public void AttachedSignature_ChecksByThumbprintsOrCertificates_AndUnpacks()
        {
            string attached;
            using (var encrypter = new Encrypter(Certs.StoreA))
            {
                // Made with Encrypter by thumbprint; the base64 result is used both decoded and as
                // text below.
                attached = encrypter.SignDocumentAsAttached(Convert.ToBase64String(Certs.Doc), _certs.Signer.Thumbprint);
            }
            var signature = Convert.FromBase64String(attached);
            Assert.True(_encryption.CheckSign(signature));
            // The thumbprint list names accepted signers; Recipient did not sign, so the plain
            // check is false.
            Assert.False(_encryption.CheckSign(signature, new[] { _certs.Recipient.Thumbprint }));
            // Accepted signers can be given as certificates or as thumbprints.
            Assert.True(_encryption.CheckEnvelopeSign(signature, new[] { _certs.Signer }).IsSignOk);
            Assert.False(_encryption.CheckEnvelopeSign(signature, new[] { _certs.Recipient.Thumbprint }).IsSignOk);
            // The facade unpacks base64 into base64 content.
            Assert.Equal(Convert.ToBase64String(Certs.Doc), _encryption.UnpackSignedFile(attached));
        }

        [Fact]
        public void CheckEnvelopeSign_OfImageAndSignature_InBytesAndBase64()
        {
            var signature = _encryption.SignDocument(Certs.Doc, _certs.Signer);
            // The detailed envelope check also takes a document with its detached signature.
            Assert.True(_encryption.CheckEnvelopeSign(Certs.Doc, signature).IsSignOk);
            Assert.False(_encryption.CheckEnvelopeSign(Certs.Changed(Certs.Doc), signature).IsSignOk);
            Assert.True(_encryption.CheckEnvelopeSign(Convert.ToBase64String(Certs.Doc), Convert.ToBase64String(signature)).IsSignOk);
        }

        [Fact]
        public void CheckSign_OfARootNotTrusted_IsFalse()
        {
            // Stranger's signature is mathematically valid (see EncrypterTests), but its root is
            // not trusted, and the boolean check folds both results into false.
            Assert.False(_encryption.CheckSign(Certs.Doc, _encryption.SignDocument(Certs.Doc, _certs.Stranger)));
        }
    }

    [Collection("certs")]
    public class NetEncrypterTests
    {
        private readonly Certs _certs;
        /// <summary>
        /// Needs no store name; recipients are given as certificates.
        /// </summary>
        private readonly NetEncrypter _net = new NetEncrypter();

        public NetEncrypterTests(Certs certs)
        {
            _certs = certs;
        }

        [Fact]
        public void EncryptDocument_OfAStream_DecryptsForEitherRecipient()
        {
            var data = RandomNumberGenerator.GetBytes(4096);
            var destination = new MemoryStream();
            // 4096 random bytes with their length passed separately, encrypted for one certificate
            // whose key is in each store.
            _net.EncryptDocument(new MemoryStream(data), data.Length, destination, new[] { _certs.Signer, _certs.Recipient });
            foreach (var store in new[] { Certs.StoreA, Certs.StoreB })
            {
                using (var encrypter = new Encrypter(store))
                {
                    // ToArray copies the whole written buffer whatever the stream position, and
                    // the envelope must open with either store's key.
                    Assert.Equal(data, encrypter.DecryptDocument(destination.ToArray()));
                }
            }
        }

        [Fact]
        public void CheckDetachedSign_IsTrueForTheDocumentOnly()
        {
            // Signed through the facade and checked by NetEncrypter, so the two must agree on the
            // signature format.
            var signature = new Encryption(Certs.StoreA).SignDocument(Certs.Doc, _certs.Signer);
            Assert.True(_net.CheckDetachedSign(Certs.Doc, signature));
            Assert.False(_net.CheckDetachedSign(Certs.Changed(Certs.Doc), signature));
        }

        [Fact]
        public void GetCertsInfoFromSign_GivesTheCertificateFields()
        {
            var signature = new Encryption(Certs.StoreA).SignDocument(Certs.Doc, _certs.Signer);
            foreach (var certificate in new[] { _net.GetCertsInfoFromSign(signature).Single(), _net.GetCertsInfoFromSign(Convert.ToBase64String(signature)).Single() })
            {
                Assert.Equal("Test Signer", certificate.Cn);
                // The organization keeps the doubled quotes of the printed subject, while Title
                // comes back as written. RuleTests shows the same split.
                Assert.Equal("ООО \"\"Ромашка\"\", филиал", certificate.O);
                Assert.Equal("Директор \"Ромашки\"", certificate.Title);
                // The three numeric subject attributes added in Make, compared as one tuple.
                Assert.Equal(("007700000000", "1027700000000", "12345678901"), (certificate.Inn, certificate.Ogrn, certificate.Snils));
                Assert.Equal("Welterix Test Root", certificate.Issuer);
                // Each extended key usage OID is followed by "; ", the last one included.
                Assert.Equal("1.3.6.1.5.5.7.3.4; ", certificate.Eku);
                Assert.NotNull(certificate.SignDate);
            }
        }
    }

    [Collection("certs")]
    public class SignExtractorTests
    {
        private readonly Certs _certs;

        public SignExtractorTests(Certs certs)
        {
            _certs = certs;
        }

        [Fact]
        public void SignExtractorXML_GivesEveryX509Certificate()
        {
            // The first certificate is base64 with line breaks and the second without, so the
            // extractor must read both.
            var xml = "<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\"><KeyInfo><X509Data>"
                + "<X509Certificate>" + Convert.ToBase64String(_certs.Signer.RawData, Base64FormattingOptions.InsertLineBreaks) + "</X509Certificate>"
                + "<X509Certificate>" + Convert.ToBase64String(_certs.Recipient.RawData) + "</X509Certificate>"
                + "</X509Data></KeyInfo></Signature>";
            var extractor = new SignExtractorXML();
            // The string and UTF-8 byte overloads must give the same certificates, in document
            // order.
            foreach (var certificates in new[] { extractor.GetCertsInfoFromSign(xml).ToList(), extractor.GetCertsInfoFromSign(Encoding.UTF8.GetBytes(xml)).ToList() })
            {
                Assert.Equal(new[] { "Test Signer", "Test Recipient" }, certificates.Select(c => c.Cn));
                Assert.Equal("007700000000", certificates[0].Inn);
                Assert.Equal(_certs.Recipient.Thumbprint, certificates[1].Thumb);
                Assert.Equal("Welterix Test Root", certificates[1].Issuer);
            }
        }

        [Fact]
        public void SignExtractorSOAP_GivesTheSigner()
        {
            string signed;
            using (var encrypter = new Encrypter(Certs.StoreA))
            {
                signed = encrypter.SignSoap(Convert.ToBase64String(Encoding.UTF8.GetBytes(Certs.Soap)), Certs.Signers(_certs.Signer));
            }
            // SignSoap returns base64; the extractor takes the decoded XML bytes.
            var certificate = new SignExtractorSOAP().GetCertsInfoFromSign(Convert.FromBase64String(signed)).Single();
            Assert.Equal("Test Signer", certificate.Cn);
            Assert.Equal("007700000000", certificate.Inn);
        }
    }
}
