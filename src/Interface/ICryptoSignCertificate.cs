/*
 * Read-only description of a certificate found in a signature; IEncrypter and ISignExtractor
 * return a sequence of these from GetCertsInfoFromSign, given the signature as bytes or as a
 * string.
 */
using System;

namespace Jalmevo.WELTERIX.Reglament.Crypto.Interface
{
	public interface ICryptoSignCertificate
	{
		string Cn { get; }
		string SerialNumber { get; }
		DateTime NotBefore { get; }
		DateTime NotAfter { get; }
		string Issuer { get; }
		string Thumb { get; }
		string RootCn { get; }
		string O { get; }
		string Inn { get; }
		string RnsFss { get; }
		string Eku { get; }
		string SurName { get; }
		string GivenName { get; }
		string Country { get; }
		string State { get; }
		string Locality { get; }
		string Street { get; }
		string Ou { get; }
		string Title { get; }
		string Ogrn { get; }
		string Snils { get; }
		bool IsFl63Cert { get; }
		/// <summary>
		/// Carries the key as Base64 text, like ISignInfo.PublicKeyBodyInBase64 in signature check
		/// results.
		/// </summary>
		string PublicKeyBodyInBase64 { get; }
		/// <summary>Дата создания подписи.</summary>
		/// <remarks>Может содержать <c>null</c>.</remarks>
		DateTime? SignDate { get; }
	}
}
