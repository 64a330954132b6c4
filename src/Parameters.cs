using System;
using System.Globalization;

namespace Data
{
    /// <summary>
    /// Writes values in the form that the library's SQL reads
    /// </summary>
    public static class Parameters
    {
        /// <summary>
        /// Writes a date as yyyy-MM-dd HH:mm:ss, the form that SET DATEFORMAT ymd reads
        /// </summary>
        public static string DateTimeToString(DateTime date)
        {
            return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gives 1 for true and 0 for false
        /// </summary>
        public static int BoolToInt(bool value)
        {
            return value ? 1 : 0;
        }
    }
}
