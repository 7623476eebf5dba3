/*
 * Tests the Encrypter class against the shared certificates. Each test opens an Encrypter over
 * store A or store B, so the private keys it can use are those of the certificates installed in
 * that store. Tests round-trip documents through encryption, detached, attached and hash
 * signatures, and SOAP signing and encryption. They also pin down error behaviour: failures
 * surface as COMException, calls after Dispose throw ObjectDisposedException, and stream overloads
 * throw NotSupportedException. DecryptBody reads the XML-encrypted SOAP output independently,
 * using System.Security.Cryptography.Xml.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Xunit;

namespace Jalmevo.WELTERIX.Reglament.Crypto.Tests
{
    [Collection("certs")]
    public class EncrypterTests
    {
        private readonly Certs _certs;

        public EncrypterTests(Certs certs)
        {
            _certs = certs;
        }

        [Fact]
        public void EncryptDocument_ForCertificatesAndThumbprints_DecryptsForItsRecipientsOnly()
        {
            // Store A holds the keys of Signer and Stranger; store B holds Recipient's key.
            using (var a = new Encrypter(Certs.StoreA))
            using (var b = new Encrypter(Certs.StoreB))
            {
                // Encrypted for Recipient by certificate, so b, whose store has Recipient's key,
                // gets the document back.
                Assert.Equal(Certs.Doc, b.DecryptDocument(a.EncryptDocument(Certs.Doc, new[] { _certs.Recipient }, null)));

                var base64 = Convert.ToBase64String(Certs.Doc);
                var envelope = a.EncryptDocument(base64, null, new[] { _certs.Signer.Thumbprint, "00FF00" });
                Assert.Equal(base64, a.DecryptDocument(envelope));
                // Store B lacks Signer's key, so b cannot open an envelope made only for Signer.
                Assert.Throws<COMException>(() => b.DecryptDocument(envelope));
            }
        }

        [Fact]
        public void TokenDecryptDocument_WithPin_GivesTheDocument()
        {
            using (var a = new Encrypter(Certs.StoreA))
            {
                var envelope = a.EncryptDocument(Certs.Doc, new[] { _certs.Signer }, null);
                // With the PIN "1234", the token path returns the same bytes as key-based
                // decryption.
                Assert.Equal(Certs.Doc, a.TokenDecryptDocument("1234", envelope));
            }
        }

        [Fact]
        public void DetachedSign_ChecksWithSignDate_AndFailsOnAChangedDocument()
        {
            using (var a = new Encrypter(Certs.StoreA))
            {
                var signature = a.SignDocumentAsDetached(Certs.Doc, _certs.Signer);
                var result = a.CheckDetachedSign(Certs.Doc, signature);
                Assert.True(result.IsSignOk);
                Assert.Equal("Test Signer", result[0].CN);
                Assert.Equal(_certs.Signer.Thumbprint, result[0].CertificateThumbprint);
                // The sign date must fall between five minutes before and one minute after the
                // check, which allows some clock skew.
                Assert.InRange(result[0].SignDate.Value, DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(1));
                // Flipping one bit of the document must make the same signature fail.
                Assert.False(a.CheckDetachedSign(Certs.Changed(Certs.Doc), signature).IsSignOk);
            }
        }

        [Fact]
        public void AttachedSign_ChecksAgainstItsSigner_AndUnpacks()
        {
            using (var a = new Encrypter(Certs.StoreA))
            {
                // The attached form takes the document and returns the signature as base64, with
                // the signer named by thumbprint; the check methods take raw bytes.
                var signature = Convert.FromBase64String(a.SignDocumentAsAttached(Convert.ToBase64String(Certs.Doc), _certs.Signer.Thumbprint));
                Assert.True(a.CheckEnvelopingSign(signature).IsSignOk);
                // The second argument limits accepted signers to the given thumbprints, and
                // Signer's is among them.
                Assert.True(a.CheckEnvelopingSign(signature, new[] { _certs.Signer.Thumbprint }).IsSignOk);
                // The third argument names accepted signers by certificate; Recipient did not
                // sign, so the check fails.
                Assert.False(a.CheckEnvelopingSign(signature, null, new[] { _certs.Recipient }).IsSignOk);
                Assert.Equal(Certs.Doc, a.UnpackSignedFile(signature));
            }
        }

        [Fact]
        public void HashSignatures_ByKeyAndToken_CheckAgainstTheHash()
        {
            using (var a = new Encrypter(Certs.StoreA))
            {
                var hash = a.CalculateHash(Certs.Doc);
                // For an RSA certificate the hash is SHA-256, the same as CalculateHash gives with
                // no certificate.
                Assert.Equal(SHA256.HashData(Certs.Doc), hash);
                Assert.Equal(hash, a.CalculateHashCert(Certs.Doc, Convert.ToBase64String(_certs.Signer.RawData)));
                var gost512 = Convert.ToBase64String(_certs.WithKeyAlgorithm("1.2.643.7.1.1.1.2").RawData);
                // The certificate's key algorithm OID chooses the digest: this OID gives SHA-512.
                Assert.Equal(SHA512.HashData(Certs.Doc), a.CalculateHashCert(Certs.Doc, gost512));

                var signature = a.SignDocumentByHash(hash, _certs.Signer);
                Assert.True(a.CheckDetachedSignHash(hash, signature).IsSignOk);
                // The signature covers the hash value itself, so an altered hash fails the check.
                Assert.False(a.CheckDetachedSignHash(Certs.Changed(hash), signature).IsSignOk);
                var hash64 = Convert.ToBase64String(hash);
                // The token variant takes the PIN and a base64 hash; its result checks through the
                // base64 overload.
                Assert.True(a.CheckDetachedSignHash(hash64, a.TokenSignDocumentByHash("1234", hash64, _certs.Signer)).IsSignOk);
            }
        }

        [Fact]
        public void GetCertificateType_ReadsTheGostKeyAlgorithm()
        {
            using (var a = new Encrypter(Certs.StoreA))
            {
                Assert.Equal(CertificateType.Gost2012_256Bytes, a.GetCertificateType(Convert.ToBase64String(_certs.WithKeyAlgorithm("1.2.643.7.1.1.1.1").RawData)));
                // An RSA key has no GOST type, so the call throws instead of returning a default.
                Assert.Throws<COMException>(() => a.GetCertificateType(Convert.ToBase64String(_certs.Signer.RawData)));
            }
        }

        [Fact]
        public void SignSoap_ChecksAndFailsOnAChangedBody()
        {
            using (var a = new Encrypter(Certs.StoreA))
            {
                // Input and output envelopes are base64 UTF-8 XML; the Signers XML picks the
                // signing certificate and the element it covers.
                var signed = a.SignSoap(Convert.ToBase64String(Encoding.UTF8.GetBytes(Certs.Soap)), Certs.Signers(_certs.Signer));
                var result = a.CheckSignSOAP(signed);
                Assert.True(result.IsSignOk);
                Assert.Equal("Test Signer", Assert.Single(result).CN);

                var changed = Encoding.UTF8.GetString(Convert.FromBase64String(signed)).Replace("<m>data</m>", "<m>date</m>");
                // Changing the Body text breaks the signature value itself, so IsSignValid, not
                // only IsSignOk, is false.
                Assert.False(a.CheckSignSOAP(Convert.ToBase64String(Encoding.UTF8.GetBytes(changed))).IsSignValid);
            }
        }

        [Fact]
        public void EncryptSoap_BothForms_DecryptToTheBodyForRecipientAndSender()
        {
            using (var a = new Encrypter(Certs.StoreA))
            {
                var soap = Encoding.UTF8.GetBytes(Certs.Soap);
                // The body is encrypted for the certificates in both lists, as the two decryptions
                // below show, so the sender can read it as well as the recipient.
                var encrypted = a.EncryptSoap(soap, new[] { _certs.Recipient }, new[] { _certs.Signer });
                // None of the namespace URIs contain "data", so its absence shows the Body text
                // was replaced.
                Assert.DoesNotContain("data", Encoding.UTF8.GetString(encrypted));
                Assert.Equal("<m>data</m>", DecryptBody(encrypted, _certs.Recipient));
                Assert.Equal("<m>data</m>", DecryptBody(encrypted, _certs.Signer));
                // The other form also decrypts for its recipient, with null for the second list.
                Assert.Equal("<m>data</m>", DecryptBody(a.EncryptSoapEln20(soap, new[] { _certs.Recipient }, null), _certs.Recipient));
            }
        }

        [Fact]
        public void GetCertsInfoFromSign_GivesTheSignerWithItsSignDate()
        {
            using (var a = new Encrypter(Certs.StoreA))
            {
                var signature = a.SignDocumentAsDetached(Certs.Doc, _certs.Signer);
                // The byte and base64 overloads must each give exactly one certificate.
                foreach (var certificate in new[] { a.GetCertsInfoFromSign(signature).Single(), a.GetCertsInfoFromSign(Convert.ToBase64String(signature)).Single() })
                {
                    Assert.Equal("Test Signer", certificate.Cn);
                    Assert.Equal("007700000000", certificate.Inn);
                    Assert.Equal("Welterix Test Root", certificate.RootCn);
                    // True for Signer, whose subject carries the organization, title and numeric
                    // attributes; RuleTests shows Recipient's subject gives false.
                    Assert.True(certificate.IsFl63Cert);
                    Assert.NotNull(certificate.SignDate);
                }
            }
        }

        [Fact]
        public void Dispose_MakesTheNextCallThrow()
        {
            var a = new Encrypter(Certs.StoreA);
            a.Dispose();
            // Disposal is checked on the first call after it.
            Assert.Throws<ObjectDisposedException>(() => a.CalculateHash(Certs.Doc));
        }

        [Fact]
        public void StreamOverloads_AreNotSupported()
        {
            using (var a = new Encrypter(Certs.StoreA))
            {
                // One stream serves as both input and output, since each call is expected to throw
                // before using it.
                var stream = new MemoryStream(Certs.Doc);
                Assert.Throws<NotSupportedException>(() => a.EncryptDocument(stream, stream, null, null));
                Assert.Throws<NotSupportedException>(() => a.CheckEnvelopingSign(stream));
                Assert.Throws<NotSupportedException>(() => a.CheckDetachedSign(stream, stream));
                Assert.Throws<NotSupportedException>(() => a.UnpackSignedFile(stream, stream));
                Assert.Throws<NotSupportedException>(() => a.CalculateHash(stream));
            }
        }

        [Fact]
        public void EncryptDocument_WithNoRecipient_Throws_AndLeavesTheChainCheckOn()
        {
            using (var a = new Encrypter(Certs.StoreA))
            {
                // With no certificate matching, there is no recipient and encryption throws.
                Assert.Throws<COMException>(() => a.EncryptDocument(Certs.Doc, null, new[] { "00FF00" }));
                // Stranger's signature is made after the failed call. Its chain ends at a root
                // missing from the Root store.
                var result = a.CheckDetachedSign(Certs.Doc, a.SignDocumentAsDetached(Certs.Doc, _certs.Stranger));
                Assert.True(result.IsSignValid);
                // The signature math holds, but the chain check must still reject the certificate
                // after the earlier failure.
                Assert.False(result.IsCertificateValid);
            }
        }

        /// <summary>Decrypts the Body of an encrypted envelope with the key of the given certificate.</summary>
        private static string DecryptBody(byte[] envelope, X509Certificate2 certificate)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(Encoding.UTF8.GetString(envelope));
            // Takes the first EncryptedData in the XML Encryption namespace, which is expected to
            // replace the SOAP Body.
            var element = (XmlElement)doc.GetElementsByTagName("EncryptedData", EncryptedXml.XmlEncNamespaceUrl)[0];
            var data = new EncryptedData();
            data.LoadXml(element);
            // Single both picks this certificate's wrapped key and requires exactly one key entry
            // naming it.
            var encryptedKey = data.KeyInfo.OfType<KeyInfoEncryptedKey>().Select(k => k.EncryptedKey)
                .Single(k => k.KeyInfo.OfType<KeyInfoX509Data>().Any(x => x.Certificates.OfType<X509Certificate2>().Any(c => c.Thumbprint == certificate.Thumbprint)));
            using (var aes = Aes.Create())
            {
                // The session key is unwrapped with RSA-OAEP, using the private key held in the
                // fixture. The content cipher is assumed to be AES, not read from the message.
                aes.Key = EncryptedXml.DecryptKey(encryptedKey.CipherData.CipherValue, certificate.GetRSAPrivateKey(), true);
                // ReplaceData puts the decrypted XML where the EncryptedData element was, so the
                // Body can be read back.
                new EncryptedXml().ReplaceData(element, new EncryptedXml().DecryptData(data, aes));
            }
            return doc.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0].InnerXml;
        }
    }
}
