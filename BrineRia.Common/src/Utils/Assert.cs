using System;

namespace BrineRia.Common.Utils
{
    /// <summary>
    /// Argument checks that throw on failure.
    /// </summary>
    public static class Assert
    {
        /// <summary>
        /// Throws an <see cref="ArgumentNullException"/> with <paramref name="message"/> if <paramref name="value"/> is null.
        /// </summary>
        public static void NotNull(object value, string message)
        {
            if (value == null)
            {
                // The parameter name is left null, so the message is the only text that identifies
                // the failing argument.
                throw new ArgumentNullException(null, message);
            }
        }

        /// <summary>
        /// Throws an <see cref="ArgumentException"/> with <paramref name="message"/> if <paramref name="value"/> is null or empty.
        /// </summary>
        public static void NotEmpty(string value, string message)
        {
            // Empty means zero length; a string of spaces passes.
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException(message);
            }
        }
    }
}
