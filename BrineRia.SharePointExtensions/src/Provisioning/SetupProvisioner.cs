using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using System.IO;
using System.Collections;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;

namespace BrineRia.SharePointExtensions.Provisioning
{
    /// <summary>
    /// Provide provisioning infrastructure for automatically provision and verify configuration of SharePoint environments.
    /// </summary>
    public sealed class SetupProvisioner
    {
        static ILog s_log = LogFactory.GetLogger(typeof(SetupProvisioner));

        #region Read

        /// <summary>
        /// Reads and parses the definition document 
        /// </summary>
        /// <param name="path">Path to definition file</param>
        /// <returns>Returns an SetupDefinition instance or <c>null</c></returns>
        public static SetupDefinition Read(string path)
        {
            return SetupDefinition.Read(path);
        }

        /// <summary>
        /// Reads and parses the definition document
        /// </summary>
        /// <param name="path">Path to definition file</param>
        /// <param name="options">Options while reading the definition</param>
        /// <returns>Returns an SetupDefinition instance or <c>null</c></returns>
        public static SetupDefinition Read(string path, SetupEnvironment options)
        {
            return SetupDefinition.Read(path, options);
        }

        /// <summary>
        /// Reads and parses the definition document
        /// </summary>
        /// <param name="stream">A stream which will be read to string.</param>
        /// <returns>Returns an SetupDefinition instance or <c>null</c></returns>
        public static SetupDefinition Read(Stream stream)
        {
            return Read(stream, null);
        }

        /// <summary>
        /// Reads and parses the definition document
        /// </summary>
        /// <param name="stream">A stream which will be read to string.</param>
        /// <param name="options">Options while reading the definition</param>
        /// <returns>Returns an SetupDefinition instance or <c>null</c></returns>
        public static SetupDefinition Read(Stream stream, SetupEnvironment options)
        {
            return SetupDefinition.Read(stream, options);
        }

        #endregion Read

        #region Execute

        /// <summary>
        /// Executes the setup with SharePoint context given by URL.
        /// </summary>
        /// <param name="url">URL to a SharePoint object (site or child)</param>
        /// <param name="definitionPath">Path to the definition file.</param>
        public static SetupResult Execute(string url, string definitionPath)
        {
            // The log sits beside the definition, e.g. "C:\setup\site.xml" gives
            // "C:\setup\site.log".
            string logPath = Path.ChangeExtension(definitionPath, ".log");
            using (SharePointContext spctx = SharePointContext.Open(url))
            {
                using (FileLog log = new FileLog(logPath, "Setup", "4", null))
                {
                    // The log is disposed before the context; both live only until Execute
                    // returns.
                    return Execute(spctx, Read(definitionPath), log, null);
                }
            }
        }

        /// <summary>
        /// Executes the setup with SharePoint by using a URL
        /// </summary>
        /// <param name="url">URL to a SharePoint object</param>
        /// <param name="definition">Setup definition document</param>
        /// <returns>The setup result.</returns>
        public static SetupResult Execute(string url, SetupDefinition definition)
        {
            // An empty url falls back to the definition's default URL. If that is empty too, the
            // run fails before any context is opened.
            if (string.IsNullOrEmpty(url))
                url = definition.GetDefaultUrl();
            if (string.IsNullOrEmpty(url))
                throw new SetupException("Missing URL for context");

            if (s_log.IsInfoEnabled)
                s_log.Info(string.Format("Provisioning URL {0} ...", url));

            using (SharePointContext spctx = SharePointContext.Open(url))
            {
                return Execute(spctx, definition);
            }
        }

        /// <summary>
        /// Executes the setup with SharePoint by using a URL
        /// </summary>
        /// <param name="url">URL to a SharePoint object</param>
        /// <param name="definition">Setup definition document</param>
        /// <param name="log">A log interface</param>
        /// <param name="parameters">Additional parameters to substitue in the definition file for preparing.
        /// This will overwrite default parameters defined in the definition document.</param>
        /// <returns>The setup result.</returns>
        public static SetupResult Execute(string url, SetupDefinition definition, ILog log, IDictionary parameters)
        {
            if (string.IsNullOrEmpty(url))
                url = definition.GetDefaultUrl();
            if (string.IsNullOrEmpty(url))
                throw new SetupException("Missing URL for context");

            // A null log uses the class log for this message; the Execute called below applies the
            // same fallback.
            if ((log ?? s_log).IsInfoEnabled)
                (log ?? s_log).Info(string.Format("Provisioning URL {0} ...", url));

            using (SharePointContext spctx = SharePointContext.Open(url))
            {
                return Execute(spctx, definition, log, parameters);
            }
        }


        public static SetupResult Execute(string url, SetupDefinition definition, SetupOptions options)
        {
            if (string.IsNullOrEmpty(url))
                url = definition.GetDefaultUrl(options);
            if (string.IsNullOrEmpty(url))
                throw new SetupException("Missing URL for context");

            var log = (options != null && options.Log != null) ? options.Log : s_log;

            if (log.IsInfoEnabled)
                log.Info(string.Format("Provisioning URL {0} ...", url));

            using (SharePointContext spctx = SharePointContext.Open(url))
            {
                return Execute(spctx, definition, options);
            }
        }
         

        /// <summary>
        /// Executes the setup with SharePoint context given as a procedere
        /// </summary>
        /// <param name="spctx">SharePoint Context</param>
        /// <param name="definitionPath">Path to the definition file.</param>
        public static SetupResult Execute(SharePointContext spctx, string definitionPath)
        {
            // The cast selects the SetupOptions overload; a bare null would be ambiguous between
            // the ILog, IDictionary and SetupOptions overloads.
            return Execute(spctx, Read(definitionPath), (SetupOptions)null);
        }

        public static SetupResult Execute(SharePointContext spctx, string definitionPath, SetupOptions options)
        {
            SetupDefinition definition = null;
            // With a gallery, definitionPath is a definition name looked up in it; otherwise it is
            // read as a file path.
            if (options != null && options.Gallery != null)
            {
                definition = options.Gallery.GetSetup(definitionPath);
            }
            else
            {
                definition = Read(definitionPath);
            }

            return Execute(spctx, definition, options);
        }


        /// <summary>
        /// Executes the setup with a given SharePoint context
        /// </summary>
        /// <param name="spctx">SharePoint context</param>
        /// <param name="definition">Setup definition document</param>
        /// <returns>The setup result</returns>
        public static SetupResult Execute(SharePointContext spctx, SetupDefinition definition)
        {
            // The cast selects the SetupOptions overload among the three-argument ones.
            return Execute(spctx, definition, (SetupOptions)null);
        }

        /// <summary>
        /// Executes the setup with a given SharePoint context
        /// </summary>
        /// <param name="spctx">SharePoint context</param>
        /// <param name="definition">Setup definition document</param>
        /// <param name="parameters">Additional parameters to substitue in the definition file for preparing</param>
        /// <returns>The setup result</returns>
        public static SetupResult Execute(SharePointContext spctx, SetupDefinition definition, IDictionary parameters)
        {
            // The cast selects the four-argument overload with a null log.
            return Execute(spctx, definition, (ILog)null, parameters);
        }

        /// <summary>
        /// Executes the setup with a given SharePoint context
        /// </summary>
        /// <param name="spctx">SharePoint context</param>
        /// <param name="definition">Setup definition document</param>
        /// <param name="log">Log object</param>
        /// <returns>The setup result</returns>
        public static SetupResult Execute(SharePointContext spctx, SetupDefinition definition, ILog log)
        {
            return Execute(spctx, definition, log, null);
        }

        /// <summary>
        /// Executes the setup with a given SharePoint context
        /// </summary>
        /// <param name="spctx">SharePoint context</param>
        /// <param name="definition">Setup definition document</param>
        /// <param name="log">Log object</param>
        /// <param name="parameters">Additional parameters to substitue in the definition file for preparing</param>
        /// <returns>The setup result</returns>
        public static SetupResult Execute(SharePointContext spctx, SetupDefinition definition, ILog log, IDictionary parameters)
        {
            SetupOptions options = null;
            // Options are built only when a log or parameters were given. Null options mean the
            // class log and no overrides.
            if (log != null || parameters != null )
            {
                options = new SetupOptions();
                options.Log = log;
                options.Parameters = parameters;
            }

            return Execute(spctx, definition, options);
        }

        /// <summary>
        /// Executes the setup with a given SharePoint context and options
        /// </summary>
        /// <param name="spctx">SharePoint context</param>
        /// <param name="definition">Setup definition document</param>
        /// <param name="options">A set of options </param>
        /// <returns>The setup result</returns>
        public static SetupResult Execute(SharePointContext spctx, SetupDefinition definition, SetupOptions options)
        {
            ILog log = (options != null && options.Log != null) ? options.Log : s_log;

            SetupContext ctx = new SetupContext(definition, spctx, log);
            ctx.Options = options;
            // Parameters go into the root context ctx before the list and item contexts are
            // derived from it.
            FillContext(ctx, definition, null, options != null ? options.Parameters : null);

            //
            // Evaluate properties for fetched properties which are the current list and/or item
            //
            SetupContext ctxWeb = ctx;
            // When the URL addressed a list, or an item in it, the definition runs in a child
            // context for that list and then that item. The result is still taken from the root
            // ctx.
            if (spctx.List != null)
            {
                ctxWeb = new SetupContext(ctx, null, spctx.List);

                if (spctx.Item != null)
                {
                    ctxWeb = new SetupContext(ctxWeb, null, spctx.Item);
                }
            }

            // Access-denied errors during the run surface as exceptions instead of redirecting the
            // request to the access-denied page.
            using (new SPSecurity.SuppressAccessDeniedRedirectInScope())
            {
                definition.Execute(ctxWeb);
            }

            return ctx.Result;
        }

        /// <summary>
        /// Same as the public overload, except that overrides come from parameters rather than
        /// options.Parameters.
        /// </summary>
        internal static SetupResult Execute(SharePointContext spctx, SetupDefinition definition, SetupOptions options, IDictionary parameters)
        {
            ILog log = (options != null && options.Log != null) ? options.Log : s_log;

            SetupContext ctx = new SetupContext(definition, spctx, log);
            ctx.Options = options;
            FillContext(ctx, definition, null, parameters);

            //
            // Evaluate properties for fetched properties which are the current list and/or item
            //
            SetupContext ctxWeb = ctx;
            if (spctx.List != null)
            {
                ctxWeb = new SetupContext(ctx, null, spctx.List);

                if (spctx.Item != null)
                {
                    ctxWeb = new SetupContext(ctxWeb, null, spctx.Item);
                }
            }

            using (new SPSecurity.SuppressAccessDeniedRedirectInScope())
            {
                definition.Execute(ctxWeb);
            }

            return ctx.Result;
        }

        /// <summary>
        /// Executes the setup with a given SharePoint context
        /// </summary>
        /// <param name="spctx">SharePoint context</param>
        /// <param name="definition">Setup definition document</param>
        public static SetupResult Execute(SPContext spctx, SetupDefinition definition)
        {
            return Execute(spctx, definition, null);
        }

        /// <summary>
        /// Executes the setup with a given SharePoint context
        /// </summary>
        /// <param name="spctx">SharePoint context</param>
        /// <param name="definition">Setup definition document</param>
        /// <param name="log">Log object</param>
        /// <returns>The setup result</returns>
        public static SetupResult Execute(SPContext spctx, SetupDefinition definition, ILog log)
        {
            // Unlike the SharePointContext overloads, no options are set and no parameters are
            // filled into the context.
            SetupContext ctx = new SetupContext(definition, spctx, log ?? s_log);
            definition.Execute(ctx);

            return ctx.Result;
        }


        #endregion Execute

        #region Verify 

        /// <summary>
        /// Executes the verify with SharePoint context given by URL.
        /// </summary>
        /// <param name="url">URL to a SharePoint object (site or child)</param>
        /// <param name="definitionPath">Path to the definition file.</param>
        public static SetupResult Verify(string url, string definitionPath)
        {
            // The log is placed beside the definition with a .log extension.
            string logPath = Path.ChangeExtension(definitionPath, ".log");
            using (SharePointContext spctx = SharePointContext.Open(url))
            {
                using (FileLog log = new FileLog(logPath))
                {
                    return Verify(spctx, Read(definitionPath), log);
                }
            }
        }

        /// <summary>
        /// Executes the verify with SharePoint by using a URL
        /// </summary>
        /// <param name="url">URL to a SharePoint object</param>
        /// <param name="definition">Setup definition document</param>
        /// <returns>The setup result.</returns>
        public static SetupResult Verify(string url, SetupDefinition definition)
        {
            using (SharePointContext spctx = SharePointContext.Open(url))
            {
                return Verify(spctx, definition);
            }
        }

        /// <summary>
        /// Executes the verify with a given SharePoint context
        /// </summary>
        /// <param name="spctx">SharePoint context</param>
        /// <param name="definition">Setup definition document</param>
        /// <returns>The setup result</returns>
        public static SetupResult Verify(SharePointContext spctx, SetupDefinition definition)
        {
            return Verify(spctx, definition, null);
        }

        /// <summary>
        /// Executes the verify with a given SharePoint context
        /// </summary>
        /// <param name="spctx">SharePoint context</param>
        /// <param name="definition">Setup definition document</param>
        /// <param name="log">Log object</param>
        /// <returns>The setup result</returns>
        public static SetupResult Verify(SharePointContext spctx, SetupDefinition definition, ILog log)
        {
            SetupContext ctx = new SetupContext(definition, spctx, log ?? s_log);
            // Check verifies instead of executing; the outcome is collected in ctx.Result.
            definition.Check(ctx);

            return ctx.Result;
        }

        /// <summary>
        /// Executes the verify with a given SharePoint context
        /// </summary>
        /// <param name="spctx">SharePoint context</param>
        /// <param name="definition">Setup definition document</param>
        public static SetupResult Verify(SPContext spctx, SetupDefinition definition)
        {
            return Verify(spctx, definition, null);
        }

        /// <summary>
        /// Executes the verify with a given SharePoint context
        /// </summary>
        /// <param name="spctx">SharePoint context</param>
        /// <param name="definition">Setup definition document</param>
        /// <param name="log">Log object</param>
        /// <returns>The setup result</returns>
        public static SetupResult Verify(SPContext spctx, SetupDefinition definition, ILog log)
        {
            SetupContext ctx = new SetupContext(definition, spctx, log ?? s_log);
            definition.Check(ctx);

            return ctx.Result;
        }

        #endregion Verify

        #region Configuration
        /// <summary>
        /// Gets the current configuration.
        /// </summary>
        /// <param name="url">URL to a SharePoint object (site or child)</param>
        /// <param name="definitionPath">Path to the definition file.</param>
        public static SetupConfiguration GetConfiguration(string url, string definitionPath)
        {
            // The log is placed beside the definition with a .log extension.
            string logPath = Path.ChangeExtension(definitionPath, ".log");
            using (SharePointContext spctx = SharePointContext.Open(url))
            {
                using (FileLog log = new FileLog(logPath, "FileLog", "4", null))
                {
                    return GetConfiguration(spctx, Read(definitionPath), log);
                }
            }
        }

        /// <summary>
        /// Gets the current configuration.
        /// </summary>
        /// <param name="url">URL to a SharePoint object</param>
        /// <param name="definition">Setup definition document</param>
        /// <returns>Returns the configuration.</returns>
        public static SetupConfiguration GetConfiguration(string url, SetupDefinition definition)
        {
            using (SharePointContext spctx = SharePointContext.Open(url))
            {
                return GetConfiguration(spctx, definition);
            }
        }

        /// <summary>
        /// Gets the current configuration.
        /// </summary>
        /// <param name="spctx">SharePoint context</param>
        /// <param name="definition">Setup definition document</param>
        /// <returns>Returns the configuration.</returns>
        public static SetupConfiguration GetConfiguration(SharePointContext spctx, SetupDefinition definition)
        {
            return GetConfiguration(spctx, definition, null);
        }

        /// <summary>
        /// Gets the current configuration.
        /// </summary>
        /// <param name="spctx">SharePoint context</param>
        /// <param name="definition">Setup definition document</param>
        /// <param name="log">Log object. </param>
        public static SetupConfiguration GetConfiguration(SharePointContext spctx, SetupDefinition definition, ILog log)
        {
            // No parameters are filled in first, so the configuration reflects the definition's
            // defaults.
            SetupContext ctx = new SetupContext(definition, spctx, log ?? s_log);
            return definition.GetConfiguration(ctx);
        }

        /// <summary>
        /// Gets the current configuration.
        /// </summary>
        /// <param name="spctx">SharePoint context</param>
        /// <param name="definition">Setup definition document</param>
        public static SetupConfiguration GetConfiguration(SPContext spctx, SetupDefinition definition)
        {
            return GetConfiguration(spctx, definition, null);
        }

        /// <summary>
        /// Gets the current configuration.
        /// </summary>
        /// <param name="spctx">SharePoint context</param>
        /// <param name="definition">Setup definition document</param>
        /// <param name="log">Log object. </param>
        public static SetupConfiguration GetConfiguration(SPContext spctx, SetupDefinition definition, ILog log)
        {
            SetupContext ctx = new SetupContext(definition, spctx, log ?? s_log);
            return definition.GetConfiguration(ctx);
        }


        #region Fill setup context


        private static void FillContext(SetupContext ctx, SetupDefinition definition, SetupConfiguration cfg)
        {
            if (cfg == null)
                cfg = definition.GetConfiguration(ctx);

            foreach (BrineRia.SharePointExtensions.Provisioning.SetupConfigurationParameter param in cfg.Parameters)
            {
                ctx[param.Name] = param.Value;
            }
        }

        private static void FillContext(SetupContext ctx, SetupDefinition definition, SetupConfiguration cfg, IDictionary parameters)
        {
            // A null cfg is computed with ctx as it stands, before any override has been written.
            if (cfg == null)
                cfg = definition.GetConfiguration(ctx);

            // Defaults are written first and overrides after, so a key in parameters replaces its
            // default.
            if (cfg.Parameters != null)
            {
                foreach (BrineRia.SharePointExtensions.Provisioning.SetupConfigurationParameter param in cfg.Parameters)
                {
                    ctx.Log.Debug(string.Format("Parameter {0}={1} [default]", param.Name, param.Value));
                    ctx[param.Name] = param.Value;
                }
            }

            //
            // Replace parameters by KEY.
            //  These parameters will override the default values. 
            //
            if (parameters != null)
            {
                foreach (DictionaryEntry entry in parameters)
                {
                    // Keys are matched as strings, so the key object's ToString decides which
                    // parameter it overrides.
                    var key = entry.Key.ToString();
                    var value = entry.Value;

                    BrineRia.SharePointExtensions.Provisioning.Parameters.ISetupParameter param;
                    // A key that matches a declared parameter is converted by it; an unknown key
                    // is stored unconverted.
                    if (definition.Parameters.TryGetByKey(key, out param))
                    {
                        value = param.ConvertValue(ctx, value);
                    }

                    ctx[key] = value;
                    // Logged after conversion, so the log shows the value actually stored.
                    ctx.Log.Debug(string.Format("Parameter {0}={1} [overwrite]", key, value));
                }
            }
        }
        #endregion Fill setup context




        #endregion Configuration

    }
}
