namespace BrineRia.Common.Logging
{
    using System.Collections;

    /// <summary>
    /// A log factory that creates each named log once and keeps it.
    /// </summary>
    public abstract class AbstractLogFactory : LogFactory
    {
        /// <summary>
        /// Name comparison is case-sensitive, so "A" and "a" are two logs. The lock makes sure each
        /// name is created only once when threads race.
        /// </summary>
        private readonly Hashtable m_logs = new Hashtable();

        protected AbstractLogFactory()
        {
        }

        protected AbstractLogFactory(LoggingConfiguration logConfig) : base(logConfig)
        {
        }

        /// <summary>
        /// Sealed so that subclasses supply only NewLog and the caching is always kept.
        /// </summary>
        protected sealed override ILog GetLog(string name)
        {
            lock (this.m_logs)
            {
                ILog log = (ILog) this.m_logs[name];
                if (log == null)
                {
                    log = NewLog(name);
                    this.m_logs[name] = log;
                }
                return log;
            }
        }

        /// <summary>
        /// Creates the log named <paramref name="name"/>.
        /// </summary>
        protected abstract ILog NewLog(string name);
    }
}
