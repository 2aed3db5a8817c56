namespace BrineRia.Common.Logging
{
    /// <summary>
    /// Default logging which outputs to Trace with a message format of
    /// {DateTime} [{Log Name},{Level}] {Message} {Exception}
    /// </summary>
    [LogFactory("default")]
    internal sealed class DefaultLogFactory : AbstractLogFactory
    {
        /// <summary>
        /// Checked before the shared BrineRia.Logging.Format key, and the built-in format is used
        /// only when both are unset.
        /// </summary>
        private const string LogFormatKeyPrivate = "BrineRia.Logging.Simple.Format";

        public DefaultLogFactory()
        {
        }

        public DefaultLogFactory(LoggingConfiguration logConfig) : base(logConfig)
        {
        }

        /// <summary>
        /// Create a BrineRia.Common.Logging.SimpleTraceLog instance.
        /// </summary>
        /// <param name="name">The name of the log.</param>
        /// <returns>A BrineRia.Common.Logging.SimpleTraceLog instance.</returns>
        protected override ILog NewLog(string name)
        {
            // A log is created once per name, so a format changed later does not reach logs that
            // already exist.
            return new SimpleTraceLog(name, GetLogFormat(LogFormatKeyPrivate));
        }
    }
}
