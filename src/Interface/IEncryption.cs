using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Jalmevo.WELTERIX.Reglament.Crypto.Interface
{
	/// <summary>Интерфейс для взаимодействия с модулем шифрования.</summary>
	public interface IEncryption
	{
		/// <summary>Зашифровать документ.</summary>
		/// <param name="docBuffer">Документ, подлежащий шифрованию.</param>
		/// <param name="certificates">Список сертификатов получателя (может быть null).</param>
		/// <param name="thumbprints">Список отпечатков сертификатов получателя (может быть null).</param>
		/// <returns>Зашифрованный конверт.</returns>
		/// <remarks>Игнорируются все не найденные сертификаты.</remarks>
		byte[] EncryptDocument(byte[] docBuffer, IEnumerable<X509Certificate2> certificates, IEnumerable<string> thumbprints);

		/// <summary>Для зашифрованного документа выделяется байтовый массив.</summary>
		/// <param name="docBuffer">Документ, подлежащий расшифрованию.</param>
		/// <returns>Расшифрованный документ.</returns>
		byte[] DecryptDocument(byte[] docBuffer);

		/// <summary>
		/// Token variant of DecryptDocument. The PIN unlocks the private key.
		/// </summary>
		byte[] TokenDecryptDocument(string pin, byte[] documentBuffer);

		//Подпись картинки.
		/// <summary>Создать подпись на присоединённой форме.</summary>
		/// <param name="docBuffer">Документ, для которого формируется подпись.</param>
		/// <param name="certificate">Закрытый ключ для создания подписи.</param>
		/// <returns>Несжатая подпись.</returns>
		byte[] SignDocument(byte[] docBuffer, X509Certificate2 certificate);

		//Подпись хэша
		/// <summary>Создать подпись на присоединённой форме для хэша документа</summary>
		/// <param name="docHashBuffer">Хэш документа, для которого формируется подпись.</param>
		/// <param name="certificate">Закрытый ключ для создания подписи.</param>
		/// <returns>Несжатая подпись.</returns>
		byte[] SignDocumentHash(byte[] docHashBuffer, X509Certificate2 certificate);

		/// <summary>Проверить подпись исходных данных <paramref name="docBuffer"/> с присоединённой (detached) подписью <paramref name="signature"/>.</summary>
		/// <param name="docBuffer">Подписаные данные.</param>
		/// <param name="signature">Подпись.</param>
		/// <returns><c>true</c> - подпись совпадает с данными, <c>false</c> - данные не актуальны или сжатая подпись не верна.</returns>
		bool CheckSign(byte[] docBuffer, byte[] signature);

		/// <summary>Проверить подпись исходных данных <paramref name="docBuffer"/> с присоединённой (detached) подписью <paramref name="signature"/>.</summary>
		/// <param name="docBuffer">Подписаные данные.</param>
		/// <param name="signature">Подпись.</param>
		/// <returns>null если данные не соответствуют, в ином случае информация о сертификате, которым подписывался данный файл</returns>
		ISignCheckResult CheckDetachedSignDetailed(byte[] docBuffer, byte[] signature);

		/// <summary>
		/// Проверить валидность всего, либо по списку отпечатков сертификатов
		/// </summary>
		/// <param name="signature">Подпись.</param>
		/// <param name="thumbprints">Отпечатки сертификата</param>
		/// <param name="certificates">Сертификаты</param>
		bool CheckSign(byte[] signature, IEnumerable<string> thumbprints = null, IEnumerable<X509Certificate2> certificates = null);

		/// <summary>Проверить подпись исходных данных <paramref name="docHashBuffer"/> с присоединённой (detached) подписью <paramref name="signature"/>.</summary>
		/// <param name="docHashBuffer">Подписаные данные.</param>
		/// <param name="signature">Подпись.</param>
		/// <returns><c>true</c> - подпись совпадает с данными, <c>false</c> - данные не актуальны или сжатая подпись не верна.</returns>
		bool CheckSignHash(byte[] docHashBuffer, byte[] signature);

		/// <summary>Проверить подпись исходных данных <paramref name="docHashBuffer"/> с присоединённой (detached) подписью <paramref name="signature"/>.</summary>
		/// <param name="docHashBuffer">Подписаные данные.</param>
		/// <param name="signature">Подпись.</param>
		/// <returns>null если данные не соответствуют, в ином случае информация о сертификате, которым подписывался данный файл</returns>
		ISignCheckResult CheckSignHashDetailed(byte[] docHashBuffer, byte[] signature);

		/// <summary>Проверить подпись исходных данных <paramref name="image"/> с приложенной (enveloping) подписью <paramref name="signature"/>.</summary>
		/// <param name="image">Подписанные данные.</param>
		/// <param name="signature">Подпись.</param>
		/// <returns>null если данные не соответствуют, в ином случае информация о сертификате, которым подписывался данный файл.</returns>
		ISignCheckResult CheckEnvelopeSign(byte[] image, byte[] signature);

		/// <summary>Проверить подпись исходных данных с приложенной (enveloping) подписью <paramref name="signature"/>.</summary>
		/// <param name="signature">Подпись.</param>
		/// <param name="certificates">Список проверяемых сертификатов.</param>
		/// <returns>null если данные не соответствуют, в ином случае информация о сертификате, которым подписывался данный файл.</returns>
		ISignCheckResult CheckEnvelopeSign(byte[] signature, IEnumerable<X509Certificate2> certificates = null);

		/// <summary>Проверить подпись исходных данных с приложенной (enveloping) подписью <paramref name="signature"/>.</summary>
		/// <param name="signature">Подпись.</param>
		/// <param name="thumbprints">Список проверяемых отпечатков сертификатов.</param>
		/// <returns>null если данные не соответствуют, в ином случае информация о сертификате, которым подписывался данный файл.</returns>
		ISignCheckResult CheckEnvelopeSign(byte[] signature, IEnumerable<string> thumbprints);

		/// <summary>
		/// Base64 string in, Base64 string out. Only this string form of unpacking exists on this
		/// interface.
		/// </summary>
		string UnpackSignedFile(string base64StringData);

		/// <summary>
		/// Checks an enveloping signature given as a pair of Base64 strings.
		/// </summary>
		ISignCheckResult CheckEnvelopeSign(string imageBase64, string signatureBase64);
	}

	/// <summary>
	/// Дополнительные функции для работы с .NET-шифрованием
	/// </summary>
	public interface INetEncrypter : ISignExtractor
	{
		/// <summary>Зашифровать документ.</summary>
		/// <param name="source">Документ, подлежащий шифрованию.</param>
		/// <param name="dataSize">Длина данных.</param>
		/// <param name="destination">Поток, куда будут записаны зашифрованные данные.</param>
		/// <param name="certificates">Список сертификатов получателя (может быть null).</param>
		void EncryptDocument(System.IO.Stream source, long dataSize, System.IO.Stream destination, IEnumerable<X509Certificate2> certificates);

		/// <summary>Проверить подпись исходных данных <paramref name="image"/> с присоединённой (detached) подписью <paramref name="signature"/>.</summary>
		/// <param name="image">Подписаные данные.</param>
		/// <param name="signature">Подпись.</param>
		/// <returns><c>true</c> - подпись совпадает с данными, <c>false</c> - данные не актуальны или сжатая подпись не верна.</returns>
		bool CheckDetachedSign(byte[] image, byte[] signature);
	}

	/// <summary>
	/// Класс, позволяющий извлекать информацию из подписи.
	/// </summary>
	public interface ISignExtractor
	{
		/// <summary>
		/// Extraction only. The result reports certificates without validating the signature.
		/// </summary>
		System.Collections.Generic.IEnumerable<Interface.ICryptoSignCertificate> GetCertsInfoFromSign(byte[] signature);
		/// <summary>
		/// String form of the extraction, for a signature held as text.
		/// </summary>
		System.Collections.Generic.IEnumerable<Interface.ICryptoSignCertificate> GetCertsInfoFromSign(string signature);
	}
}
