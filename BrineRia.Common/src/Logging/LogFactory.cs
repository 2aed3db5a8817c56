namespace BrineRia.Common.Logging
{
    using System;
    using System.Collections.Specialized;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;

    /// <summary>
    /// Gives out logs, and is the base of every log factory.
    /// </summary>
    /// <remarks>
    /// The factory is the one whose <see cref="LogFactoryAttribute"/> carries the name given by the
    /// appSettings key <c>BrineRia.Logging.Factory</c> ("default" when none is given). It is looked for
    /// in the loaded assemblies, then in the BrineRia assemblies of the application's folders.
    /// </remarks>
    public abstract class LogFactory
    {
        /// <summary>
        /// Configuration key naming the factory to use.
        /// </summary>
        public const string FactoryKey = "BrineRia.Logging.Factory";

        /// <summary>
        /// Configuration key of the log format that all factories share.
        /// </summary>
        protected const string LogFormatKey = "BrineRia.Logging.Format";

        /// <summary>
        /// Format used when none is configured: {0} time, {1} log name, {2} level, {3} message, {4} exception.
        /// </summary>
        protected const string DefaultLogFormat = "{0:u} [{2},{1}] {3} {4}";

        /// <summary>
        /// Also the fallback name when the configured factory is not found.
        /// </summary>
        private const string DefaultFactoryName = "default";

        private static readonly object s_lock = new object();

        /// <summary>
        /// Assigned only in EnsureFactory, once, and never replaced afterwards.
        /// </summary>
        private static LogFactory s_factory;

        private readonly LoggingConfiguration m_config;

        protected LogFactory() : this(null)
        {
        }

        protected LogFactory(LoggingConfiguration logConfig)
        {
            // A null configuration makes GetConfigurationValue read appSettings.
            this.m_config = logConfig;
        }

        #region Static api

        /// <summary>
        /// Gets the log named after the full name of <paramref name="type"/>.
        /// </summary>
        public static ILog GetLogger(Type type)
        {
            return GetLogger(type.FullName);
        }

        /// <summary>
        /// Gets the log named <paramref name="name"/> from the configured factory.
        /// </summary>
        public static ILog GetLogger(string name)
        {
            EnsureFactory();
            return s_factory.GetLog(name);
        }

        /// <summary>
        /// Creates the configured factory unless it exists.
        /// </summary>
        public static void EnsureFactory()
        {
            // The unlocked check is the fast path once the factory exists. The second check inside
            // the lock stops two threads from each creating a factory.
            if (s_factory != null)
            {
                return;
            }
            lock (s_lock)
            {
                if (s_factory == null)
                {
                    string name = ConfigurationManager.AppSettings[FactoryKey];
                    // A missing or empty value selects "default". The name is trimmed and later
                    // matched ignoring case.
                    LogFactory factory = CreateFactory(string.IsNullOrEmpty(name) ? DefaultFactoryName : name.Trim());
                    // Hooked before s_factory is set. ShutdownLogs runs when the domain unloads or
                    // the process exits, whichever this domain sees.
                    AppDomain.CurrentDomain.DomainUnload += delegate { factory.ShutdownLogs(); };
                    AppDomain.CurrentDomain.ProcessExit += delegate { factory.ShutdownLogs(); };
                    // Set last, so a thread on the fast path only sees a factory whose shutdown
                    // handlers are already hooked.
                    s_factory = factory;
                }
            }
        }

        private static LogFactory CreateFactory(string name)
        {
            // Loaded assemblies are searched first. Files are loaded from disk only when the name
            // is not found among them.
            Type type = FindFactoryType(name, AppDomain.CurrentDomain.GetAssemblies());
            if (type == null)
            {
                type = FindFactoryType(name, LoadApplicationAssemblies());
            }
            if (type == null)
            {
                LogLog(string.Format("Log factory '{0}' not found, using '{1}'.", name, DefaultFactoryName));
                // Only this assembly is searched here, where DefaultLogFactory carries "default".
                type = FindFactoryType(DefaultFactoryName, new Assembly[] { typeof(LogFactory).Assembly });
            }
            // true also allows a non-public parameterless constructor. Every factory needs a
            // parameterless constructor.
            return (LogFactory) Activator.CreateInstance(type, true);
        }

        private static Type FindFactoryType(string name, Assembly[] assemblies)
        {
            foreach (Assembly assembly in assemblies)
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // On a load failure the types that did load are kept. The ones that failed are
                    // null, hence the null check below.
                    types = ex.Types;
                }
                foreach (Type type in types)
                {
                    // false, together with Inherited = false on the attribute, means a subclass
                    // does not answer to its base's name.
                    if (type == null || type.IsAbstract || !typeof(LogFactory).IsAssignableFrom(type))
                    {
                        continue;
                    }
                    foreach (LogFactoryAttribute attribute in type.GetCustomAttributes(typeof(LogFactoryAttribute), false))
                    {
                        // The first match in assembly order wins when two factories share a name.
                        if (string.Equals(attribute.Name, name, StringComparison.OrdinalIgnoreCase))
                        {
                            return type;
                        }
                    }
                }
            }
            return null;
        }

        private static Assembly[] LoadApplicationAssemblies()
        {
            AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
            System.Collections.Generic.List<Assembly> result = new System.Collections.Generic.List<Assembly>();
            // PrivateBinPath is relative to ApplicationBase. Path.Combine returns an absolute
            // second path unchanged, so ApplicationBase itself also works.
            foreach (string folder in new string[] { setup.ApplicationBase, setup.PrivateBinPath })
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(Path.Combine(setup.ApplicationBase, folder)))
                {
                    continue;
                }
                // Only BrineRia*.dll files are loaded, to keep this search small.
                foreach (string file in Directory.GetFiles(Path.Combine(setup.ApplicationBase, folder), "BrineRia*.dll"))
                {
                    try
                    {
                        result.Add(Assembly.Load(AssemblyName.GetAssemblyName(file)));
                    }
                    catch (Exception ex)
                    {
                        // A file that fails to load is reported and skipped, so the search goes
                        // on.
                        LogLog("Failed to load " + file, ex);
                    }
                }
            }
            return result.ToArray();
        }

        #endregion

        #region Instance api

        /// <summary>
        /// Gets the log named <paramref name="name"/>.
        /// </summary>
        protected abstract ILog GetLog(string name);

        /// <summary>
        /// Called when the application ends, to close what the logs hold open.
        /// </summary>
        protected virtual void ShutdownLogs()
        {
        }

        /// <summary>
        /// Gets a configuration value from the factory's configuration, or else from appSettings.
        /// </summary>
        protected string GetConfigurationValue(string key)
        {
            // A given configuration replaces appSettings completely; keys it lacks are not looked
            // up in appSettings. A null Settings gives null for every key.
            NameValueCollection settings = this.m_config != null ? this.m_config.Settings : ConfigurationManager.AppSettings;
            return settings != null ? settings[key] : null;
        }

        protected string GetConfigurationValue(string key, string defaultValue)
        {
            string value = GetConfigurationValue(key);
            // An empty value is returned as it is; only a missing key gets the default.
            return value ?? defaultValue;
        }

        protected bool GetConfigurationValue(string key, bool defaultValue)
        {
            string value = GetConfigurationValue(key);
            // "true" or "false" in any case. Any other text throws FormatException.
            return string.IsNullOrEmpty(value) ? defaultValue : bool.Parse(value);
        }

        /// <summary>
        /// Gets the log format configured under <paramref name="key"/>, else the shared one, else the default.
        /// </summary>
        protected string GetLogFormat(string key)
        {
            return GetConfigurationValue(key) ?? GetConfigurationValue(LogFormatKey, DefaultLogFormat);
        }

        /// <summary>
        /// Reports a problem of the logging itself to the trace.
        /// </summary>
        protected static void LogLog(string message)
        {
            LogLog(message, null);
        }

        protected static void LogLog(string message, Exception ex)
        {
            // Written to Trace rather than to a log, because the logging itself may be what is
            // failing.
            Trace.WriteLine("BrineRia.Logging: " + message + (ex != null ? " " + ex : string.Empty));
        }

        #endregion
    }
}
