namespace BrineRia.Common.Logging
{
    /// <summary>
    /// MULTIPLEX logger -- will log inside all listeners registered more specific than the current key
    /// </summary>
    [LogFactory("multiplex")]
    internal sealed class MultiplexLogFactory : AbstractLogFactory
    {
        /// <summary>
        /// Default log format
        /// </summary>
        private const string DefaultLogFormat = "[{0:u}]-{2}: {3}";

        /// <summary>
        /// Creates a new <see cref="MultiplexLogFactory"/> instance.
        /// </summary>
        public MultiplexLogFactory()
        {
        }

        /// <summary>
        /// Constructs a MultiplexLogFactory with the given logConfig, if the logConfig is null default parameters will be used.
        /// </summary>
        /// <param name="logConfig">configuration for log</param>
        public MultiplexLogFactory(LoggingConfiguration logConfig) : base(logConfig)
        {
        }

        /// <summary>
        /// Create a BrineRia.Common.Logging.MultiplexTraceLog instance.
        /// </summary>
        /// <param name="name">The name of the log.</param>
        /// <returns>A BrineRia.Common.Logging.MultiplexTraceLog instance.</returns>
        protected override ILog NewLog(string name)
        {
            // Reads only the shared format key; this factory has no key of its own. Its default
            // format shows no exception. {4} is the exception message and {5} its stack trace.
            return new MultiplexTraceLog(name, GetConfigurationValue(LogFormatKey, DefaultLogFormat));
        }
    }
}
