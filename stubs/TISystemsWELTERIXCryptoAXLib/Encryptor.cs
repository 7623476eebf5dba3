// Stand-in for the GOST crypto COM component TISystemsWELTERIXCryptoAXLib, which can't be had here.
// It does the real work with .NET's own CMS and XML signature and encryption classes, with RSA keys
// and SHA-256 in place of GOST. Keys are the certificates with private keys in the CurrentUser store
// named StoreName ("My" when it is not set); every failure is a COMException.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace TISystemsWELTERIXCryptoAXLib
{
    public interface IEncryptor
    {
        string StoreName { get; set; }
        bool CertCheckChainFlag { get; set; }
        string MrEncrypt(string docBase64, PublicKeysArray keys);
        string MrDecrypt(string base64);
        string MrSign(string docBase64, string thumbprint);
        string MrSignAttach(string docBase64, string thumbprint);
        string MrSignByHash(string hashBase64, string thumbprint);
        CheckSgnInfo MrCheckSign(string imageBase64, string signatureBase64);
        CheckSgnInfo MrCheckSignByHash(string hashBase64, string signatureBase64);
        CheckSgnInfo MrCheckSignWithCert(string imageBase64, string signatureBase64, PublicKeysArray keys);
        string MrUnpackSignedFile(string signatureBase64);
        Certificates MrGetCertsInfoFromSign(string signatureBase64);
        string MrCalcHash(string imageBase64);
        string MrCalcHashCert(string imageBase64, string certBodyBase64);
        int GetCertificateType(string certBodyBase64);
        string TokenDecrypt(string pin, string base64);
        string TokenSignByHash(string pin, string hashBase64, string thumbprint);
        string SignSOAP(string docBase64, string xmlSigners);
        CheckSgnInfo VerifySignatureSOAP(string docBase64);
        string EncryptSOAP(string docBase64, PublicKeysArray recipients, PublicKeysArray senders);
        string EncryptSOAPEln20(string docBase64, PublicKeysArray recipients, PublicKeysArray senders);
    }

    public class Encryptor : IEncryptor
    {
        // Key algorithm OIDs in the order of their certificate type codes: GOST R 34.10-2001,
        // GOST R 34.10-2012 256 and 512 bit.
        private static readonly string[] GostKeyAlgorithms = { "1.2.643.2.2.19", "1.2.643.7.1.1.1.1", "1.2.643.7.1.1.1.2" };

        public string StoreName { get; set; }
        public bool CertCheckChainFlag { get; set; }

        public string MrEncrypt(string docBase64, PublicKeysArray keys)
        {
            return Com(() =>
            {
                var recipients = Resolve(keys);
                if (recipients.Count == 0)
                {
                    throw new COMException("No recipient certificate was found");
                }
                return Convert.ToBase64String(Envelope(Convert.FromBase64String(docBase64), recipients));
            });
        }

        public string MrDecrypt(string base64)
        {
            return Com(() =>
            {
                var envelope = new EnvelopedCms();
                envelope.Decode(Convert.FromBase64String(base64));
                envelope.Decrypt(StoreCertificates());
                return Convert.ToBase64String(envelope.ContentInfo.Content);
            });
        }

        public string MrSign(string docBase64, string thumbprint)
        {
            return Com(() => Sign(Convert.FromBase64String(docBase64), thumbprint, true));
        }

        public string MrSignAttach(string docBase64, string thumbprint)
        {
            return Com(() => Sign(Convert.FromBase64String(docBase64), thumbprint, false));
        }

        public string MrSignByHash(string hashBase64, string thumbprint)
        {
            return MrSign(hashBase64, thumbprint);
        }

        public CheckSgnInfo MrCheckSign(string imageBase64, string signatureBase64)
        {
            return Com(() => Check(Convert.FromBase64String(imageBase64), signatureBase64, null));
        }

        public CheckSgnInfo MrCheckSignByHash(string hashBase64, string signatureBase64)
        {
            return MrCheckSign(hashBase64, signatureBase64);
        }

        public CheckSgnInfo MrCheckSignWithCert(string imageBase64, string signatureBase64, PublicKeysArray keys)
        {
            return Com(() =>
            {
                var allowed = keys.Thumbprints.Concat(keys.Certificates.Select(c => c.Thumbprint)).ToList();
                var image = String.IsNullOrEmpty(imageBase64) ? null : Convert.FromBase64String(imageBase64);
                return Check(image, signatureBase64, allowed);
            });
        }

        public string MrUnpackSignedFile(string signatureBase64)
        {
            return Com(() =>
            {
                var cms = new SignedCms();
                cms.Decode(Convert.FromBase64String(signatureBase64));
                if (cms.Detached)
                {
                    throw new COMException("The signature carries no document");
                }
                return Convert.ToBase64String(cms.ContentInfo.Content);
            });
        }

        public Certificates MrGetCertsInfoFromSign(string signatureBase64)
        {
            return Com(() =>
            {
                var cms = new SignedCms();
                cms.Decode(Convert.FromBase64String(signatureBase64));
                var result = new Certificates();
                foreach (var certificate in cms.Certificates)
                {
                    result.Items.Add(Describe(certificate, cms.Certificates));
                }
                return result;
            });
        }

        public string MrCalcHash(string imageBase64)
        {
            return Com(() => Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(imageBase64))));
        }

        public string MrCalcHashCert(string imageBase64, string certBodyBase64)
        {
            return Com(() =>
            {
                var image = Convert.FromBase64String(imageBase64);
                var gost512 = KeyAlgorithm(certBodyBase64) == GostKeyAlgorithms[2];
                return Convert.ToBase64String(gost512 ? SHA512.HashData(image) : SHA256.HashData(image));
            });
        }

        public int GetCertificateType(string certBodyBase64)
        {
            return Com(() =>
            {
                var type = Array.IndexOf(GostKeyAlgorithms, KeyAlgorithm(certBodyBase64));
                if (type < 0)
                {
                    throw new COMException("The certificate's key is not a GOST key");
                }
                return type;
            });
        }

        // The token is a device; the stand-in's token holds the store's keys behind a PIN.
        public string TokenDecrypt(string pin, string base64)
        {
            RequirePin(pin);
            return MrDecrypt(base64);
        }

        public string TokenSignByHash(string pin, string hashBase64, string thumbprint)
        {
            RequirePin(pin);
            return MrSignByHash(hashBase64, thumbprint);
        }

        /// <summary>
        /// xmlSigners: &lt;Signers&gt;&lt;Signer Thumbprint="…" Id="_0"/&gt;&lt;/Signers&gt;, where Id
        /// ("_0", the Body, when absent) names the element signed.
        /// </summary>
        public string SignSOAP(string docBase64, string xmlSigners)
        {
            return Com(() =>
            {
                var doc = LoadXml(docBase64);
                var signers = new XmlDocument { XmlResolver = null };
                signers.LoadXml(xmlSigners);
                foreach (XmlElement signer in signers.GetElementsByTagName("Signer"))
                {
                    var certificate = FindKey(signer.GetAttribute("Thumbprint"));
                    var id = signer.GetAttribute("Id");
                    var signed = new SoapSignedXml(doc) { SigningKey = certificate.GetRSAPrivateKey() };
                    signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
                    signed.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
                    var reference = new Reference("#" + (id.Length == 0 ? "_0" : id)) { DigestMethod = SignedXml.XmlDsigSHA256Url };
                    reference.AddTransform(new XmlDsigExcC14NTransform());
                    signed.AddReference(reference);
                    signed.KeyInfo = new KeyInfo();
                    signed.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
                    signed.ComputeSignature();
                    Header(doc).AppendChild(doc.ImportNode(signed.GetXml(), true));
                }
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.OuterXml));
            });
        }

        public CheckSgnInfo VerifySignatureSOAP(string docBase64)
        {
            return Com(() =>
            {
                var doc = LoadXml(docBase64);
                var result = new CheckSgnInfo();
                foreach (XmlElement element in doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl))
                {
                    var signed = new SoapSignedXml(doc);
                    signed.LoadXml(element);
                    var certificate = signed.KeyInfo.OfType<KeyInfoX509Data>()
                        .SelectMany(d => d.Certificates.OfType<X509Certificate2>()).FirstOrDefault();
                    var item = CheckCertificate(certificate, null);
                    item.SgnValid = certificate != null && signed.CheckSignature(certificate, true);
                    if (!item.SgnValid)
                    {
                        AddError(item, "The XML signature does not verify.");
                    }
                    result.Items.Add(item);
                }
                if (result.SgnsCount == 0)
                {
                    throw new COMException("The document carries no Signature");
                }
                return result;
            });
        }

        public string EncryptSOAP(string docBase64, PublicKeysArray recipients, PublicKeysArray senders)
        {
            return Com(() =>
            {
                var doc = LoadXml(docBase64);
                var body = Child(doc.DocumentElement, "Body");
                var certificates = Resolve(recipients).Concat(Resolve(senders)).ToList();
                if (body == null || certificates.Count == 0)
                {
                    throw new COMException("The envelope needs a Body and at least one certificate");
                }
                using (var aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    var data = new EncryptedData
                    {
                        Type = EncryptedXml.XmlEncElementContentUrl,
                        EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncAES256Url),
                        KeyInfo = new KeyInfo()
                    };
                    foreach (var certificate in certificates)
                    {
                        var key = new EncryptedKey
                        {
                            EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncRSAOAEPUrl),
                            CipherData = new CipherData(EncryptedXml.EncryptKey(aes.Key, certificate.GetRSAPublicKey(), true))
                        };
                        key.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
                        data.KeyInfo.AddClause(new KeyInfoEncryptedKey(key));
                    }
                    data.CipherData = new CipherData(new EncryptedXml().EncryptData(body, aes, true));
                    EncryptedXml.ReplaceElement(body, data, true);
                }
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.OuterXml));
            });
        }

        public string EncryptSOAPEln20(string docBase64, PublicKeysArray recipients, PublicKeysArray senders)
        {
            return EncryptSOAP(docBase64, recipients, senders);
        }

        /// <summary>
        /// A CMS EnvelopedData of the content for every certificate, the form MrDecrypt reads.
        /// </summary>
        internal static byte[] Envelope(byte[] content, IEnumerable<X509Certificate2> certificates)
        {
            var recipients = new CmsRecipientCollection();
            foreach (var certificate in certificates)
            {
                recipients.Add(new CmsRecipient(certificate));
            }
            var envelope = new EnvelopedCms(new ContentInfo(content));
            envelope.Encrypt(recipients);
            return envelope.Encode();
        }

        private string Sign(byte[] content, string thumbprint, bool detached)
        {
            var cms = new SignedCms(new ContentInfo(content), detached);
            var signer = new CmsSigner(FindKey(thumbprint))
            {
                DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"),
                IncludeOption = X509IncludeOption.EndCertOnly
            };
            signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.Now));
            cms.ComputeSignature(signer);
            return Convert.ToBase64String(cms.Encode());
        }

        /// <summary>
        /// Checks every signer of a CMS signature; a null image means an attached signature.
        /// With a non-empty allowed list a signer whose certificate is not in it fails.
        /// </summary>
        private CheckSgnInfo Check(byte[] image, string signatureBase64, List<string> allowed)
        {
            var cms = image == null ? new SignedCms() : new SignedCms(new ContentInfo(image), true);
            cms.Decode(Convert.FromBase64String(signatureBase64));
            var result = new CheckSgnInfo();
            foreach (var signer in cms.SignerInfos)
            {
                var item = CheckCertificate(signer.Certificate, cms.Certificates);
                var time = signer.SignedAttributes.Cast<CryptographicAttributeObject>()
                    .SelectMany(a => a.Values.Cast<AsnEncodedData>()).OfType<Pkcs9SigningTime>().FirstOrDefault();
                if (time != null)
                {
                    item.SgnDT = time.SigningTime.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                }
                try
                {
                    signer.CheckSignature(true);
                    item.SgnValid = true;
                }
                catch (CryptographicException e)
                {
                    AddError(item, e.Message);
                }
                if (allowed != null && allowed.Count > 0 && !allowed.Contains(item.SgnCertThumb, StringComparer.OrdinalIgnoreCase))
                {
                    item.SgnValid = false;
                    AddError(item, "The signer's certificate is not among the given ones.");
                }
                result.Items.Add(item);
            }
            if (result.SgnsCount == 0)
            {
                throw new COMException("The signature has no signers");
            }
            return result;
        }

        /// <summary>
        /// The signer's details and the check of its certificate: the chain to a trusted root with
        /// CertCheckChainFlag on (no revocation check: no CRL or OCSP server is reachable), else
        /// its validity period.
        /// </summary>
        private SgnInfo CheckCertificate(X509Certificate2 certificate, X509Certificate2Collection extra)
        {
            var item = new SgnInfo();
            if (certificate == null)
            {
                item.ErrMsg = "The signer's certificate is missing.";
                return item;
            }
            item.SgnCN = certificate.GetNameInfo(X509NameType.SimpleName, false);
            item.SgnCertThumb = certificate.Thumbprint;
            item.PublicKeyBodyInBase64 = Convert.ToBase64String(certificate.RawData);
            if (CertCheckChainFlag)
            {
                using (var chain = BuildChain(certificate, extra))
                {
                    item.CertValid = chain.ChainStatus.Length == 0;
                    item.ErrMsg = String.Join(" ", chain.ChainStatus.Select(s => s.StatusInformation.Trim()));
                }
            }
            else
            {
                item.CertValid = DateTime.Now >= certificate.NotBefore && DateTime.Now <= certificate.NotAfter;
                item.ErrMsg = item.CertValid ? "" : "The certificate is outside its validity period.";
            }
            return item;
        }

        private static Certificate Describe(X509Certificate2 certificate, X509Certificate2Collection extra)
        {
            var subject = certificate.SubjectName;
            X509Certificate2 root;
            using (var chain = BuildChain(certificate, extra))
            {
                root = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
            }
            var info = new Certificate
            {
                Cn = Rdn(subject, "2.5.4.3"),
                SerialNumber = certificate.SerialNumber,
                Issuer = Rdn(certificate.IssuerName, "2.5.4.3"),
                Thumb = certificate.Thumbprint,
                RootCN = Rdn(root.SubjectName, "2.5.4.3"),
                O = Rdn(subject, "2.5.4.10"),
                OU = Rdn(subject, "2.5.4.11"),
                Title = Rdn(subject, "2.5.4.12"),
                SurName = Rdn(subject, "2.5.4.4"),
                GivenName = Rdn(subject, "2.5.4.42"),
                Country = Rdn(subject, "2.5.4.6"),
                State = Rdn(subject, "2.5.4.8"),
                Locality = Rdn(subject, "2.5.4.7"),
                Street = Rdn(subject, "2.5.4.9"),
                Inn = Rdn(subject, "1.2.643.3.131.1.1"),
                OGRN = Rdn(subject, "1.2.643.100.1"),
                SNILS = Rdn(subject, "1.2.643.100.3"),
                RNS_FSS = Rdn(subject, "1.2.643.3.141.1.1"),
                EKU = String.Join("; ", certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>()
                    .SelectMany(e => e.EnhancedKeyUsages.Cast<Oid>()).Select(o => o.Value)),
                NotBefore = certificate.NotBefore,
                NotAfter = certificate.NotAfter,
                PublicKeyBodyInBase64 = Convert.ToBase64String(certificate.RawData)
            };
            info.IsFL63Cert = info.OGRN.Length > 0 || info.SNILS.Length > 0;
            return info;
        }

        private static void AddError(SgnInfo item, string message)
        {
            item.ErrMsg = (item.ErrMsg + " " + message).Trim();
        }

        private static string Rdn(X500DistinguishedName name, string oid)
        {
            return name.EnumerateRelativeDistinguishedNames()
                .Where(r => !r.HasMultipleElements && r.GetSingleElementType().Value == oid)
                .Select(r => r.GetSingleElementValue()).FirstOrDefault() ?? "";
        }

        private static X509Chain BuildChain(X509Certificate2 certificate, X509Certificate2Collection extra)
        {
            var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            if (extra != null)
            {
                chain.ChainPolicy.ExtraStore.AddRange(extra);
            }
            chain.Build(certificate);
            return chain;
        }

        private static string KeyAlgorithm(string certBodyBase64)
        {
            return X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certBodyBase64)).PublicKey.Oid.Value;
        }

        private static void RequirePin(string pin)
        {
            if (String.IsNullOrEmpty(pin))
            {
                throw new COMException("The token's PIN is required");
            }
        }

        private X509Certificate2Collection StoreCertificates()
        {
            using (var store = new X509Store(Store, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates;
            }
        }

        private string Store
        {
            get { return String.IsNullOrEmpty(StoreName) ? "My" : StoreName; }
        }

        private X509Certificate2 FindKey(string thumbprint)
        {
            var found = StoreCertificates().Find(X509FindType.FindByThumbprint, thumbprint ?? "", false)
                .FirstOrDefault(c => c.HasPrivateKey);
            if (found == null)
            {
                throw new COMException("No certificate with a private key and thumbprint " + thumbprint + " in store " + Store);
            }
            return found;
        }

        /// <summary>
        /// The array's certificates, and those of its thumbprints that the store holds; thumbprints
        /// not found are ignored.
        /// </summary>
        private List<X509Certificate2> Resolve(PublicKeysArray keys)
        {
            var inStore = StoreCertificates();
            return keys.Thumbprints
                .SelectMany(t => inStore.Find(X509FindType.FindByThumbprint, t, false).Take(1))
                .Concat(keys.Certificates).ToList();
        }

        private static XmlDocument LoadXml(string base64)
        {
            var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            using (var stream = new MemoryStream(Convert.FromBase64String(base64)))
            {
                doc.Load(stream);
            }
            return doc;
        }

        private static XmlElement Child(XmlElement parent, string localName)
        {
            return parent.ChildNodes.OfType<XmlElement>()
                .FirstOrDefault(e => e.LocalName == localName && e.NamespaceURI == parent.NamespaceURI);
        }

        private static XmlElement Header(XmlDocument doc)
        {
            var envelope = doc.DocumentElement;
            var header = Child(envelope, "Header");
            if (header == null)
            {
                header = doc.CreateElement(envelope.Prefix, "Header", envelope.NamespaceURI);
                envelope.PrependChild(header);
            }
            return header;
        }

        private static T Com<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (COMException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new COMException(e.Message, e);
            }
        }

        /// <summary>
        /// Finds the element a reference names by an Id attribute in any namespace (wsu:Id too).
        /// </summary>
        private sealed class SoapSignedXml : SignedXml
        {
            public SoapSignedXml(XmlDocument document) : base(document)
            {
            }

            public override XmlElement GetIdElement(XmlDocument document, string idValue)
            {
                return base.GetIdElement(document, idValue) ?? document.SelectNodes("//*").OfType<XmlElement>()
                    .FirstOrDefault(e => e.Attributes.OfType<XmlAttribute>().Any(a => a.LocalName == "Id" && a.Value == idValue));
            }
        }
    }
}
