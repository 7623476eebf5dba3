using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalmevo.Common.Utils
{
    /// <summary>
    /// Извлечение атрибутов из строки Subject или Issuer сертификата в том виде, в каком её печатает
    /// X509Certificate2: RDN вида KEY=value через ", ", многозначный RDN через " + ", значение со
    /// спецсимволами в двойных кавычках, внутренние кавычки удвоены.
    /// Отсутствующий атрибут даёт String.Empty.
    /// </summary>
    public static class CertificateUtil
    {
        // Российские атрибуты печатаются по-разному: короткое имя OpenSSL, русское имя Windows с
        // ГОСТ-провайдером, форма OID.
        private static readonly string[] InnKeys = { "INN", "ИНН", "OID.1.2.643.3.131.1.1" };
        private static readonly string[] OgrnKeys = { "OGRN", "ОГРН", "OID.1.2.643.100.1" };
        private static readonly string[] SnilsKeys = { "SNILS", "СНИЛС", "OID.1.2.643.100.3" };
        private static readonly string[] RnsFssKeys = { "РНС ФСС", "OID.1.2.643.3.141.1.1" };

        public static string ExtractCommonNameFromSubject(string subject)
        {
            return Extract(subject, "CN");
        }

        public static string ExtractOrganizatonNameFromSubject(string subject)
        {
            return Extract(subject, "O");
        }

        public static string ExtractOUFromSubject(string subject)
        {
            return Extract(subject, "OU");
        }

        /// <summary>
        /// Должность (T). При replaceQuotes удвоенные кавычки внутри значения заменяются одной кавычкой.
        /// </summary>
        public static string ExtractPositionFromSubject(string subject, bool replaceQuotes)
        {
            var position = Extract(subject, "T");
            return replaceQuotes ? position.Replace("\"\"", "\"") : position;
        }

        public static string ExtractSurNameFromSubject(string subject)
        {
            return Extract(subject, "SN");
        }

        public static string ExtractGivenNameFromSubject(string subject)
        {
            return Extract(subject, "G");
        }

        public static string ExtractCountryFromSubject(string subject)
        {
            return Extract(subject, "C");
        }

        public static string ExtractStateFromSubject(string subject)
        {
            return Extract(subject, "S");
        }

        public static string ExtractLocalityFromSubject(string subject)
        {
            return Extract(subject, "L");
        }

        public static string ExtractStreetFromSubject(string subject)
        {
            return Extract(subject, "STREET");
        }

        public static string ExtractInnFromSubject(string subject)
        {
            return Extract(subject, InnKeys);
        }

        public static string ExtractOgrnFromSubject(string subject)
        {
            return Extract(subject, OgrnKeys);
        }

        public static string ExtractSnilsFromSubject(string subject)
        {
            return Extract(subject, SnilsKeys);
        }

        public static string ExtractRnsFssFromSubject(string subject)
        {
            return Extract(subject, RnsFssKeys);
        }

        /// <summary>
        /// Квалифицированный сертификат по 63-ФЗ несёт ОГРН или СНИЛС.
        /// </summary>
        public static bool IsFl63(string subject)
        {
            return ExtractOgrnFromSubject(subject).Length > 0 || ExtractSnilsFromSubject(subject).Length > 0;
        }

        /// <summary>
        /// CN издателя из строки Issuer.
        /// </summary>
        public static string ExtractCAFromIssuer(string issuer)
        {
            return Extract(issuer, "CN");
        }

        private static string Extract(string name, params string[] keys)
        {
            foreach (var attribute in Split(name ?? String.Empty))
            {
                var separator = attribute.IndexOf('=');
                if (separator > 0 && keys.Contains(attribute.Substring(0, separator).Trim()))
                {
                    var value = attribute.Substring(separator + 1).Trim();
                    return value.Length > 1 && value[0] == '"' && value[value.Length - 1] == '"'
                        ? value.Substring(1, value.Length - 2)
                        : value;
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// Делит имя на атрибуты по запятым и плюсам вне кавычек.
        /// </summary>
        private static IEnumerable<string> Split(string name)
        {
            var start = 0;
            var quoted = false;
            for (var i = 0; i < name.Length; i++)
            {
                if (name[i] == '"')
                {
                    quoted = !quoted;
                }
                else if (!quoted && (name[i] == ',' || name[i] == '+'))
                {
                    yield return name.Substring(start, i - start);
                    start = i + 1;
                }
            }
            yield return name.Substring(start);
        }
    }
}
