using System;
using System.Globalization;

namespace Ralvivel.Objects {

    internal static class DateTimeHelpers {

        /// <summary>
        /// Reads an API date such as "2019-04-26" or "2019-04-26T10:00:00Z"; null when the text is
        /// empty or not a date.
        /// </summary>
        public static DateTime? ParseApiDateTime(string value) {
            if (string.IsNullOrEmpty(value)) return null;

            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime result)
                ? result
                : (DateTime?)null;
        }
    }
}
