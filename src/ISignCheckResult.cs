using System.Collections.Generic;

namespace Jalmevo.WELTERIX.Reglament.Crypto
{
	/// <summary>Результат проверки подписи.</summary>
	public interface ISignCheckResult : IList<ISignInfo>
	{
		#region Members

		/// <summary>Подпись прошла проверку, сертификат валиден, подпись валидна.</summary>
		bool IsSignOk { get; }

		/// <summary>Подпись прошла проверку.</summary>
		bool IsSignValid { get; }

		/// <summary>Сертификат валиден.</summary>
		/// <remarks>Имеет смысл только при <c>true == IsSignValid</c>.</remarks>
		bool IsCertificateValid { get; }

		#endregion
	}

	/// <summary>Общая информация о сертификате.</summary>
	public interface ISignInfo
	{
		/// <summary>Данные идентичны и подпись аутентична.</summary>
		bool IsSignValid { get; }

		/// <summary>Common Name.</summary>
		string CN { get; }

		/// <summary>Дата создания подписи.</summary>
		/// <remarks>Может быть <c>null</c>.</remarks>
		System.DateTime? SignDate { get; }

		/// <summary>Сертификат, встроенный в сообщение, прошёл проверку.</summary>
		bool IsCertificateValid { get; }

		/// <summary>Сертификат издателя данного сертификата указан в списке запрещенных.</summary>
		bool IsIssuerCertificateForbidden { get; }

		/// <summary>Сообщение о результате проверки.</summary>
		string ErrorMessage { get; }

		/// <summary>Отпечаток сертификата.</summary>
		/// <remarks>Может совпадать с указанным при проверке.</remarks>
		string CertificateThumbprint { get; }

		/// <summary>Открытый ключ в Base64-представлении.</summary>
		string PublicKeyBodyInBase64 { get; }

		/// <summary>Подпись прошла проверку, сертификат валиден, подпись валидна.</summary>
		bool IsSignOk { get; }
	}
}
