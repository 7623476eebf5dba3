// Example: signs, checks, encrypts and decrypts files through the Encryption facade.
// Run: dotnet run --project example -- FILE...
using System;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Jalmevo.WELTERIX.Reglament.Crypto;

const string storeName = "WelterixExample";
// The same name is given to SigningCertificate's store and to both Encryption and Encrypter below,
// so all three work with one CurrentUser store.
if (args.Length == 0)
{
    Console.WriteLine("Usage: dotnet run --project example -- FILE...");
    return 1;
}
// The signer is found or made once, before the loop, and every file is signed with that one
// certificate.
var signer = SigningCertificate();
var encryption = new Encryption(storeName);
foreach (var path in args)
{
    if (!File.Exists(path))
    {
        Console.WriteLine($"{path}: no such file");
        continue;
    }
    var document = File.ReadAllBytes(path);
    var signature = encryption.SignDocument(document, signer);
    Console.WriteLine($"{path}: signature check: {(encryption.CheckSign(document, signature) ? "valid" : "INVALID")}");
    // The copy leaves the document as it was for the encryption comparison below. An empty file
    // has no byte to flip, so a one-byte zero array is checked instead, and it becomes {1} after
    // the flip.
    var changed = document.Length > 0 ? (byte[])document.Clone() : new byte[1];
    // XOR with 1 flips the lowest bit of the first byte; for example, 0x41 becomes 0x40.
    changed[0] ^= 1;
    Console.WriteLine($"{path}: check of a copy with one byte changed: {(encryption.CheckSign(changed, signature) ? "VALID" : "invalid")}");
    // Encryption is to the signer's own certificate, whose private key is in the example's store.
    var decrypted = encryption.DecryptDocument(encryption.EncryptDocument(document, new[] { signer }, null));
    Console.WriteLine($"{path}: encrypt and decrypt: {(decrypted.SequenceEqual(document) ? "same as the file" : "DIFFERENT")}");
    using (var encrypter = new Encrypter(storeName))
    {
        // First() throws if the signature yields no certificate.
        var certificate = encrypter.GetCertsInfoFromSign(signature).First();
        Console.WriteLine($"{path}: signer {certificate.Cn}, INN {certificate.Inn}, signed {certificate.SignDate:dd.MM.yyyy HH:mm:ss}");
    }
}
return 0;

// The signing certificate of the example's own store; the first run makes it, issued by a test
// root that it trusts in the CurrentUser Root store.
static X509Certificate2 SigningCertificate()
{
    using var store = new X509Store(storeName, StoreLocation.CurrentUser);
    store.Open(OpenFlags.ReadWrite);
    // With validOnly true, a signer whose chain no longer validates, for example because its root
    // was removed from Root, is not found, and a new pair is made. A certificate without its
    // private key cannot sign.
    var found = store.Certificates.Find(X509FindType.FindBySubjectName, "Welterix Example Signer", true)
        .FirstOrDefault(c => c.HasPrivateKey);
    if (found != null)
    {
        return found;
    }
    // Each run that reaches this point adds one more root to the CurrentUser Root store.
    var rootKey = RSA.Create(2048);
    var rootRequest = new CertificateRequest("CN=Welterix Example Root", rootKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    // The basic constraints mark the root as a CA with no path length limit, so a chain through it
    // to the signer can validate.
    rootRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    // The start time is set back a day, so the new root is already valid when it is used.
    var root = rootRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
    using (var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
    {
        roots.Open(OpenFlags.ReadWrite);
        // Reloading from RawData puts only the public certificate, without its private key, into
        // Root.
        roots.Add(X509CertificateLoader.LoadCertificate(root.RawData));
    }
    var name = new X500DistinguishedNameBuilder();
    name.AddCommonName("Welterix Example Signer");
    // This is the INN attribute as a NumericString, and Encrypter reports it as Inn.
    name.Add("1.2.643.3.131.1.1", "007700000000", UniversalTagNumber.NumericString);
    var key = RSA.Create(2048);
    var request = new CertificateRequest(name.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    // Create signs with the root's private key and uses the eight random bytes as the serial
    // number. Its result carries no private key, so CopyWithPrivateKey attaches the key.
    var signer = request.Create(root, DateTimeOffset.Now.AddHours(-1), DateTimeOffset.Now.AddYears(2), RandomNumberGenerator.GetBytes(8))
        .CopyWithPrivateKey(key);
    // The signer is stored with its key, so later runs find it at the lookup above.
    store.Add(signer);
    return signer;
}
