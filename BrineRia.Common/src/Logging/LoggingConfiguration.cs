namespace BrineRia.Common.Logging
{
    using System.Collections.Specialized;

    /// <summary>
    /// Settings handed to a log factory in place of the application's appSettings.
    /// </summary>
    public sealed class LoggingConfiguration
    {
        /// <summary>
        /// A null collection makes every key read as unset, so defaults apply and appSettings is
        /// not used.
        /// </summary>
        private readonly NameValueCollection m_settings;

        public LoggingConfiguration(NameValueCollection settings)
        {
            this.m_settings = settings;
        }

        public NameValueCollection Settings
        {
            get { return this.m_settings; }
        }
    }
}
