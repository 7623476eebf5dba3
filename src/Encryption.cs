/*
 * Each call creates a new Encrypter for the configured store, forwards to one of its methods, and
 * disposes it through a using block, so the COM object behind it is released after every
 * operation, even when the call throws. An Encryption instance holds only the store name and keeps
 * no COM state or flags between calls. The boolean check methods reduce the result to IsSignOk,
 * while the Detailed methods and CheckEnvelopeSign return the full result with its per-signature
 * entries.
 */
using System;
using System.Collections.Generic;
using Jalmevo.WELTERIX.Reglament.Crypto.Interface;

namespace Jalmevo.WELTERIX.Reglament.Crypto
{
    public class Encryption : IEncryption
    {
        /// <summary>
        /// Passed to every Encrypter created here; a null or empty name leaves the COM object on
        /// its own default store, because Encrypter sets StoreName only for a non-empty name.
        /// </summary>
        readonly string _storeName;

        public Encryption()
        {            
        }

        /// <summary>
        /// With a non-empty name, each Encrypter creates its COM object in its constructor to set
        /// StoreName, instead of waiting for first use.
        /// </summary>
        public Encryption(string storeName)
        {
            _storeName = storeName;
        }
        
        public virtual byte[] EncryptDocument(byte[] docBuffer, IEnumerable<System.Security.Cryptography.X509Certificates.X509Certificate2> certificates, IEnumerable<string> thumbprints)
        {
            using (var encrypter = CreateEncrypter())
            {
                // The bytes pass through Base64 on the way into and out of Encrypter, which turns
                // off the chain check for this one call and restores it afterwards.
                return encrypter.EncryptDocument(docBuffer, certificates, thumbprints);
            }
        }

        public virtual byte[] DecryptDocument(byte[] docBuffer)
        {
            using (var encrypter = CreateEncrypter())
            {
                return encrypter.DecryptDocument(docBuffer);
            }
        }

        public byte[] TokenDecryptDocument(string pin, byte[] documentBuffer)
        {
            using (var encrypter = CreateEncrypter())
            {
                return encrypter.TokenDecryptDocument(pin, documentBuffer);
            }
        }

        public virtual byte[] SignDocument(byte[] docBuffer, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            using (var encrypter = CreateEncrypter())
            {
                return encrypter.SignDocumentAsDetached(docBuffer, certificate);
            }
        }

        public byte[] SignDocumentHash(byte[] docHashBuffer, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            using (var encrypter = CreateEncrypter())
            {
                return encrypter.SignDocumentByHash(docHashBuffer, certificate);
            }
        }

        public virtual bool CheckSign(byte[] docBuffer, byte[] signature)
        {
            using (var encrypter = CreateEncrypter())
            {
                // Only IsSignOk is kept; CheckDetachedSignDetailed makes the same call and returns
                // the full result with per-signature error messages.
                return encrypter.CheckDetachedSign(docBuffer, signature).IsSignOk;
            }
        }

        public ISignCheckResult CheckDetachedSignDetailed(byte[] docBuffer, byte[] signature)
        {
            using (var encrypter = CreateEncrypter())
            {
                return encrypter.CheckDetachedSign(docBuffer, signature);
            }
        }

        public virtual bool CheckSign(byte[] signature, IEnumerable<string> thumbprints = null, IEnumerable<System.Security.Cryptography.X509Certificates.X509Certificate2> certificates = null)
        {
            using (var encrypter = CreateEncrypter())
            {
                // With both lists null, an empty key array is still built and passed, since
                // GetPublicKeysArray returns a new array in every case.
                return encrypter.CheckEnvelopingSign(signature, thumbprints, certificates).IsSignOk;
            }
        }

        public bool CheckSignHash(byte[] docHashBuffer, byte[] signature)
        {
            using (var encrypter = CreateEncrypter())
            {
                return encrypter.CheckDetachedSignHash(docHashBuffer, signature).IsSignOk;
            }
        }

        public ISignCheckResult CheckSignHashDetailed(byte[] docHashBuffer, byte[] signature)
        {
            using (var encrypter = CreateEncrypter())
            {
                return encrypter.CheckDetachedSignHash(docHashBuffer, signature);
            }
        }

        /// <summary>
        /// Despite the name, image and signature are handled as a detached pair: both are
        /// Base64-encoded and passed to the string overload, which calls CheckDetachedSign.
        /// </summary>
        public virtual ISignCheckResult CheckEnvelopeSign(byte[] image, byte[] signature)
        {
            return CheckEnvelopeSign(Convert.ToBase64String(image), Convert.ToBase64String(signature));
        }

        public virtual ISignCheckResult CheckEnvelopeSign(byte[] signature, IEnumerable<System.Security.Cryptography.X509Certificates.X509Certificate2> certificates = null)
        {
            using (var encrypter = CreateEncrypter())
            {
                // Thumbprints are passed as null, so only the given certificates are added to the
                // key array.
                return encrypter.CheckEnvelopingSign(signature, null, certificates);
            }
        }

        public virtual ISignCheckResult CheckEnvelopeSign(byte[] signature, IEnumerable<string> thumbprints)
        {
            using (var encrypter = CreateEncrypter())
            {
                return encrypter.CheckEnvelopingSign(signature, thumbprints);
            }
        }

        public virtual string UnpackSignedFile(string base64StringData)
        {
            using (var encrypter = CreateEncrypter())
            {
                // The data stays in Base64 here, and no byte conversion is done on either side.
                return encrypter.UnpackSignedFile(base64StringData);
            }
        }

        public virtual ISignCheckResult CheckEnvelopeSign(string imageBase64, string signatureBase64)
        {
            using (var encrypter = CreateEncrypter())
            {
                return encrypter.CheckDetachedSign(imageBase64,signatureBase64);
            }
        }

        /// <summary>
        /// A new instance is made for each call with the stored name, and the caller must dispose
        /// it, which every method here does through using.
        /// </summary>
        private IEncrypter CreateEncrypter()
        {
            return new Encrypter(_storeName);
        }
    }
}
