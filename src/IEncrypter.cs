using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Jalmevo.WELTERIX.Reglament.Crypto
{
	#region Enums

	/// <summary>Тип сертификата (ключа).</summary>
	public enum CertificateType
	{
		/// <summary>ГОСТ Р 34.10-2001.</summary>
		Gost2001 = 0,

		/// <summary>ГОСТ Р 34.10-2012 256 бит.</summary>
		Gost2012_256Bytes = 1,

		/// <summary>ГОСТ Р 34.10-2012 512 бит.</summary>
		Gost2012_512Bytes = 2
	}

	#endregion

	/// <summary>Интерфейс выполнения крипто-действий.</summary>
	public interface IEncrypter : IDisposable
	{
		#region Encryption, signing, etc.

		/// <summary>Зашифровать документ в виде Base64 строки.</summary>
		/// <param name="docBuffer">Документ в Base64-представлении, подлежащий шифрованию.</param>
		/// <param name="certificates">Список сертификатов получателя (может быть null).</param>
		/// <param name="thumbprints">Список отпечатков сертификатов получателя (может быть null).</param>
		/// <returns>Зашифрованный конверт в Base64-представлении.</returns>
		/// <remarks>Игнорируются все не найденные сертификаты.</remarks>
		string EncryptDocument(string docBuffer, IEnumerable<X509Certificate2> certificates, IEnumerable<string> thumbprints);

		/// <summary>Зашифровать документ.</summary>
		/// <param name="docBuffer">Документ, подлежащий шифрованию.</param>
		/// <param name="certificates">Список сертификатов получателя (может быть null).</param>
		/// <param name="thumbprints">Список отпечатков сертификатов получателя (может быть null).</param>
		/// <returns>Зашифрованный конверт.</returns>
		/// <remarks>Игнорируются все не найденные сертификаты.</remarks>
		byte[] EncryptDocument(byte[] docBuffer, IEnumerable<X509Certificate2> certificates, IEnumerable<string> thumbprints);

		/// <summary>
		/// Counterpart of the Base64 EncryptDocument. It takes the envelope as a Base64 string and
		/// returns the decrypted document as a string.
		/// </summary>
		string DecryptDocument(string base64Document);

		/// <summary>
		/// Takes the envelope produced by the byte[] EncryptDocument and returns the plain document
		/// bytes.
		/// </summary>
		byte[] DecryptDocument(byte[] documentBuffer);

		/// <summary>
		/// Returns only the signature in Base64, so callers must keep the original document to
		/// check it later with CheckDetachedSign.
		/// </summary>
		string SignDocumentAsDetached(string base64Document, X509Certificate2 certificate);

		/// <summary>
		/// Byte form of the detached signing. The result holds the signature alone, without the
		/// document.
		/// </summary>
		byte[] SignDocumentAsDetached(byte[] documentBuffer, X509Certificate2 certificate);

		/// <summary>
		/// Selects the signer certificate by thumbprint instead of by an X509Certificate2 instance.
		/// </summary>
		string SignDocumentAsDetached(string base64Document, string thumbprint);

		/// <summary>
		/// Both filters default to null, so callers may pass neither, either or both. Overloads of
		/// this interface treat thumbprints and certificates as parallel ways of naming the same
		/// certificates.
		/// </summary>
		ISignCheckResult CheckEnvelopingSign(string base64SignatureData, IEnumerable<string> thumbprints = null, IEnumerable<X509Certificate2> certificates = null);

		/// <summary>
		/// Byte form of the enveloping check. The signature buffer carries the signed document
		/// inside it.
		/// </summary>
		ISignCheckResult CheckEnvelopingSign(byte[] signature, IEnumerable<string> thumbprints = null, IEnumerable<X509Certificate2> certificates = null);

		/// <summary>
		/// Returns the document embedded in an enveloping signature. It takes the same input shape
		/// as CheckEnvelopingSign, but this signature itself returns no check result.
		/// </summary>
		byte[] UnpackSignedFile(byte[] signatureWithDocument);

		/// <summary>
		/// Base64 form of UnpackSignedFile.
		/// </summary>
		string UnpackSignedFile(string base64SignatureWithDocument);

		/// <summary>
		/// Проверить подпись исходных данных "image" с присоединённой (detached) подписью "signature".
		/// </summary>
		/// <param name="image">Подписаные данные.</param>
		/// <param name="signature">Подпись.</param>
		ISignCheckResult CheckDetachedSign(byte[] image, byte[] signature);

		/// <summary>
		/// The image here is a precomputed hash rather than the document, which pairs it with
		/// SignDocumentByHash.
		/// </summary>
		ISignCheckResult CheckDetachedSignHash(byte[] image, byte[] signature);

		/// <summary>
		/// Base64 form of CheckDetachedSign. Both arguments are Base64 strings.
		/// </summary>
		ISignCheckResult CheckDetachedSign(string imageBase64, string signatureBase64);

		/// <summary>
		/// Base64 form of CheckDetachedSignHash. The image string holds a hash, not the document.
		/// </summary>
		ISignCheckResult CheckDetachedSignHash(string imageBase64, string signatureBase64);

		/// <summary>
		/// Returns details of the certificates carried in the signature, one entry per certificate.
		/// </summary>
		IEnumerable<Interface.ICryptoSignCertificate> GetCertsInfoFromSign(byte[] signature);

		/// <summary>
		/// String form of GetCertsInfoFromSign, taking the same signature as a string.
		/// </summary>
		IEnumerable<Interface.ICryptoSignCertificate> GetCertsInfoFromSign(string signature);

		/// <summary>
		/// The hash produced here is the input expected by SignDocumentByHash and
		/// CheckDetachedSignHash.
		/// </summary>
		string CalculateHash(string imageBase64);

		/// <summary>
		/// Byte form of CalculateHash.
		/// </summary>
		byte[] CalculateHash(byte[] image);

		/// <summary>
		/// certBody is a string, which allows the hash algorithm to follow the certificate's key
		/// type; see GetCertificateType.
		/// </summary>
		string CalculateHashCert(string imageBase64, string certBody);

		/// <summary>
		/// Byte form of CalculateHashCert. The certificate is still passed as a string.
		/// </summary>
		byte[] CalculateHashCert(byte[] image, string certBody);

		/// <summary>
		/// Signs a hash computed beforehand instead of the document, so the hash must come from the
		/// algorithm that matches the certificate.
		/// </summary>
		string SignDocumentByHash(string base64Hash, X509Certificate2 certificate);

		/// <summary>
		/// Byte form of SignDocumentByHash.
		/// </summary>
		byte[] SignDocumentByHash(byte[] hashBuffer, X509Certificate2 certificate);

		/// <summary>
		/// Streaming form of EncryptDocument. The result is written to destination rather than
		/// returned.
		/// </summary>
		void EncryptDocument(Stream source, Stream destination, IEnumerable<X509Certificate2> certificates, IEnumerable<string> thumbprints);

		/// <summary>
		/// Streaming form of the enveloping check. It takes the same optional thumbprint and
		/// certificate filters as the other overloads.
		/// </summary>
		ISignCheckResult CheckEnvelopingSign(Stream signatureWithDocument, IEnumerable<string> thumbprints = null, IEnumerable<X509Certificate2> certificates = null);

		/// <summary>
		/// Streaming form of the detached check. The document and the signature come from separate
		/// streams.
		/// </summary>
		ISignCheckResult CheckDetachedSign(Stream document, Stream signature);

		/// <summary>
		/// Writes the embedded document into the stream supplied by the caller.
		/// </summary>
		void UnpackSignedFile(Stream signatureWithDocument, Stream document);

		/// <summary>
		/// Hashes a stream, so the whole document need not be held in memory.
		/// </summary>
		byte[] CalculateHash(Stream image);

		#endregion

		#region Tokens

		/// <summary>
		/// Token variant of DecryptDocument. The PIN opens the key held on the token.
		/// </summary>
		byte[] TokenDecryptDocument(string pin, byte[] documentBuffer);

		/// <summary>
		/// Base64 form of the token decryption.
		/// </summary>
		string TokenDecryptDocument(string pin, string base64Document);

		/// <summary>
		/// Token variant of SignDocumentByHash. The PIN is passed with each call.
		/// </summary>
		string TokenSignDocumentByHash(string pin, string base64Hash, X509Certificate2 certificate);

		#endregion

		/// <summary>
		/// Создать подпись на присоединённой форме.
		/// </summary>
		/// <param name="base64Document">Документ в Base64-формате.</param>
		/// <param name="thumbprint">Отпечаток сертификата для создания подписи.</param>
		string SignDocumentAsAttached(string base64Document, string thumbprint);

		/// <summary>
		/// Distinguishes the three GOST key variants listed in CertificateType. The body is given
		/// in Base64.
		/// </summary>
		CertificateType GetCertificateType(string base64body);
		/// <summary>
		/// The signers are passed as an XML string, not as certificates.
		/// </summary>
		string SignSoap(string base64Document, string xmlSigners);
		/// <summary>
		/// Takes both recipient and sender certificates, unlike the plain EncryptDocument.
		/// </summary>
		byte[] EncryptSoap(byte[] docBuffer, IEnumerable<X509Certificate2> certificates, IEnumerable<X509Certificate2> senderCertificates);
		/// <summary>
		/// Same arguments as EncryptSoap. A caller picks one of the two SOAP encryption forms by
		/// name.
		/// </summary>
		byte[] EncryptSoapEln20(byte[] docBuffer, IEnumerable<X509Certificate2> certificates, IEnumerable<X509Certificate2> senderCertificates);

	}
}
