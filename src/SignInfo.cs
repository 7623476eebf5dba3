using System;
using Jalmevo.WELTERIX.Reglament.Crypto.Interface;

namespace Jalmevo.WELTERIX.Reglament.Crypto
{
    /// <summary>
    /// Информация о подписи документа
    /// </summary>
    public class SignInfo : ISignInfo
    {
        /// <summary>
        /// Возвращает или задает признак валидности подписи
        /// </summary>
        public bool IsSignValid { get; set; }

        /// <summary>
        /// Возвращает или задает Common Name подписанта
        /// </summary>
        public string CN { get; set; }

        /// <summary>
        /// Возвращает или задает дату подписи
        /// </summary>
        public DateTime? SignDate { get; set; }

        /// <summary>
        /// Возвращает или задает признак валидности сертификата подписанта
        /// </summary>
        public bool IsCertificateValid { get; set; }

        /// <summary>
        /// Возвращает или задает признак является ли сертификат подписанта запрещенным
        /// </summary>
        public bool IsIssuerCertificateForbidden { get; set; }

        /// <summary>
        /// Возвращает или задает сообщение об ошибке извлечения или проверки подписи
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Возвращает или задает Отпечаток сертификата подписи
        /// </summary>
        public string CertificateThumbprint { get; set; }

        /// <summary>
        /// Возвращает или задает открытый ключ из сертификата подписи
        /// </summary>
        public string PublicKeyBodyInBase64 { get; set; }

        /// <summary>
        /// Возвращает или задает признак достаточности документа
        /// </summary>
        public bool IsSignOk { get { return IsSignValid && IsCertificateValid; } }
    }
}
