namespace BrineRia.SharePointExtensions.Mail
{
    /// <summary>
    /// Defines how the mail sender behaved .
    /// </summary>
    public sealed class MessageResult
    {
        private string m_message;
        /// <summary>
        /// Missing is only the field default; both constructors overwrite it.
        /// </summary>
        private Level m_level = Level.Missing;
        public enum Level
        {
            Done,
            Warnings,
            Missing,
            Error,
            Fatal,
        }
        internal MessageResult(Level level)
        {
            m_level = level;
        }

        internal MessageResult(Level level, string message)
        {
            m_level = level;
            m_message = message;
        }

        /// <summary>
        /// Gets a value indicating whether this mailresult was sent .
        /// </summary>
        public bool IsSent
        {
            // Only Done and Warnings count as sent; Missing, Error and Fatal do not.
            get { return m_level == Level.Done || m_level == Level.Warnings; }
        }

        /// <summary>
        /// Gets the message of this mail result .
        /// </summary>
        public string Message
        {
            get { return m_message; }
        }

    }
}
