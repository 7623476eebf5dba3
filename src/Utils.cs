/*
 * Parses signature time text under ru-RU rules, so the day comes before the month.
 */
using System;
using System.Globalization;

namespace Jalmevo.WELTERIX.Reglament.Crypto
{
    class Utils
    {
        public static bool TryParse(string stringToParse, out DateTime? dateTime)
        {
            var culture = CultureInfo.GetCultureInfo("ru-RU");
            dateTime = null;
            DateTime parsed;
            if(DateTime.TryParse(stringToParse, culture,DateTimeStyles.None, out parsed))
            {
                // The value is only labeled Local, not converted; on failure it stays null, and
                // CreateSignCheckResult stores that as SignDate.
                dateTime = DateTime.SpecifyKind(parsed, DateTimeKind.Local);
                return true;
            }
            return false;
        }
    }
}
