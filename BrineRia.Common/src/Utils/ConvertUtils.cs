using System;
using System.Globalization;

namespace BrineRia.Common.Utils
{
    /// <summary>
    /// Lenient conversions of configuration values.
    /// </summary>
    public static class ConvertUtils
    {
        /// <summary>
        /// True for a true boolean, a non-zero number or the text "true", "yes", "on" or "1" (any case); false otherwise.
        /// </summary>
        public static bool ParseBoolean(object value)
        {
            if (value == null)
            {
                return false;
            }
            if (value is bool)
            {
                return (bool)value;
            }
            string text = value as string;
            if (text == null)
            {
                // Numbers convert with non-zero as true; an IConvertible without a boolean form,
                // such as a DateTime or char, throws InvalidCastException here instead of
                // returning false.
                if (value is IConvertible)
                {
                    return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                }
                text = value.ToString();
            }
            // Surrounding spaces and case are ignored; any other text, such as "y" or "2", is
            // false.
            switch (text.Trim().ToLowerInvariant())
            {
                case "true":
                case "yes":
                case "on":
                case "1":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Parses <paramref name="text"/> as a date (invariant, then current culture); <paramref name="defaultValue"/> if it is no date.
        /// </summary>
        public static DateTime ParseDate(string text, DateTime defaultValue)
        {
            DateTime result;
            if (string.IsNullOrEmpty(text))
            {
                return defaultValue;
            }
            // Invariant culture wins when both could parse, so an ambiguous day/month text is read
            // month first.
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out result)
                || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out result))
            {
                return result;
            }
            return defaultValue;
        }
    }
}
