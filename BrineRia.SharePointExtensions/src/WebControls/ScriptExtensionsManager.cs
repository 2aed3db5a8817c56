using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.WebControls
{
    /// <summary>
    /// Collects the script modules that the controls of a request register
    /// (<see cref="ScriptExtensionsRegistration"/>) and that a feature enables in its
    /// property <c>BrineRia.Scripts</c>, and emits them as script includes
    /// (<see cref="ScriptExtensionsUserControl"/>): <c>{ScriptBase}/{module}-{version}.js</c>.
    /// </summary>
    public sealed class ScriptExtensionsManager
    {
        #region -- Logging ----------------------------------------------------
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(ScriptExtensionsManager));
        #endregion
        #region -- Constants --------------------------------------------------
        /// <summary>
        /// Holds one manager per request in HttpContext.Items, shared by every control of that
        /// request.
        /// </summary>
        private const string ContextKey = "BrineRia.ScriptExtensionsManager";
        internal const string ScriptsProperty = "BrineRia.Scripts";
        /// <summary>
        /// Used until a non-empty base is passed to GetManager. The last non-empty base passed
        /// wins.
        /// </summary>
        private const string DefaultScriptBase = "/_layouts/15/";
        #endregion
        #region -- Members ----------------------------------------------------
        private readonly List<ScriptRegistration> m_scripts = new List<ScriptRegistration>();
        private readonly List<string> m_loadedFeatures = new List<string>();
        private string m_scriptBase;
        private Page m_page;
        #endregion


        #region -- ctor -------------------------------------------------------
        private ScriptExtensionsManager()
        {
        }
        #endregion


        #region -- Public Properties ------------------------------------------
        /// <summary>
        /// The manager of the current request.
        /// </summary>
        public static ScriptExtensionsManager Current
        {
            get { return GetManager(HttpContext.Current); }
        }


        public string ScriptBase
        {
            get { return m_scriptBase ?? DefaultScriptBase; }
            set { m_scriptBase = value; }
        }


        public bool HasScripts
        {
            get { return m_scripts.Count > 0; }
        }
        #endregion


        #region -- Public static methods --------------------------------------
        /// <summary>
        /// The manager of the request, created on first use.
        /// </summary>
        public static ScriptExtensionsManager GetManager(HttpContext context)
        {
            // context must not be null. The manager is created on the first call of the request
            // and reused after that.
            var manager = context.Items[ContextKey] as ScriptExtensionsManager;
            if (manager == null)
            {
                manager = new ScriptExtensionsManager();
                context.Items[ContextKey] = manager;
            }
            return manager;
        }


        /// <summary>
        /// The manager of the request, with the scripts that the feature
        /// <paramref name="featureId"/> of <paramref name="featureScope"/> enables.
        /// </summary>
        public static ScriptExtensionsManager GetManager(HttpContext context, string featureScope, string featureId, string scriptBase)
        {
            var manager = GetManager(context);
            if (!string.IsNullOrEmpty(scriptBase))
                manager.ScriptBase = scriptBase;

            // Each feature id is read at most once per request. The id is recorded before the
            // lookup, so a feature that is not activated is not looked up again. The ids are
            // compared case-sensitively.
            if (!string.IsNullOrEmpty(featureId) && !manager.m_loadedFeatures.Contains(featureId))
            {
                manager.m_loadedFeatures.Add(featureId);

                var feature = FeatureUtility.GetFeatureByScopeId(context, featureScope, featureId);
                if (feature == null)
                {
                    if (s_log.IsDebugEnabled)
                        s_log.Debug(string.Format("Feature {0} ({1}) is not activated, no scripts", featureId, featureScope));
                    return manager;
                }

                var prop = feature.Properties[ScriptsProperty];
                if (prop != null)
                {
                    // These versions are intersected with any range already registered for the
                    // same module.
                    foreach (var info in ParseScriptExtensions(prop.Value))
                        manager.Register(info.Key, null, info.Version);
                }
            }
            return manager;
        }


        /// <summary>
        /// Reads the script settings <c>key#version;key#version</c>.
        /// </summary>
        public static List<ScriptExtensionInfo> ParseScriptExtensions(string settings)
        {
            var result = new List<ScriptExtensionInfo>();
            if (string.IsNullOrEmpty(settings))
                return result;

            // Example: "jquery#1.8-2.0; ;knockout" gives jquery with 1.8–2.0 and knockout with no
            // version. Blank entries are skipped, text after a second '#' is ignored, and version
            // text that is not valid throws from VersionRange.Parse.
            foreach (var entry in settings.Split(';'))
            {
                if (entry.Trim().Length == 0)
                    continue;

                var parts = entry.Split('#');
                var version = parts.Length > 1 ? VersionRange.Parse(parts[1]) : null;
                result.Add(new ScriptExtensionInfo(parts[0].Trim(), version));
            }
            return result;
        }
        #endregion


        #region -- Public methods ---------------------------------------------
        /// <summary>
        /// Registers <paramref name="module"/> in the versions <paramref name="version"/>,
        /// to be loaded after the module <paramref name="after"/>.
        /// </summary>
        public void Register(string module, string version, string after)
        {
            // A non-empty after replaces the one from an earlier registration. An empty one keeps
            // it.
            var script = RegisterScript(module, VersionRange.Parse(version));
            if (script != null && !string.IsNullOrEmpty(after))
                script.After = after;
        }


        /// <summary>
        /// Registers <paramref name="module"/> in the versions <paramref name="versionRange"/>,
        /// or <paramref name="version"/> when no range is given. A module registered
        /// more than once is loaded once, in the versions that all registrations accept.
        /// </summary>
        public void Register(string module, string version, VersionRange versionRange)
        {
            // A given range takes precedence, and the version text is parsed only when the range
            // is null.
            RegisterScript(module, versionRange ?? VersionRange.Parse(version));
        }


        /// <summary>
        /// Adds a script include for each module to the page of <paramref name="control"/>,
        /// each after the module it names, once every control of the page has registered
        /// (on the page's PreRenderComplete); once for a page.
        /// </summary>
        public void RegisterScripts(Control control)
        {
            // Subscribes once per page, so later calls for the same page do nothing. Emitting on
            // PreRenderComplete includes modules registered in any control's OnPreRender.
            if (m_page == control.Page)
                return;
            m_page = control.Page;
            m_page.PreRenderComplete += delegate { EmitScripts(); };
        }
        #endregion


        #region -- Private methods --------------------------------------------
        private void EmitScripts()
        {
            var done = new List<string>();
            var pending = new List<ScriptRegistration>(m_scripts);
            while (pending.Count > 0)
            {
                // Takes the first pending module whose After is empty, already emitted, or not
                // registered. Example: A after B and B with no After gives B then A. For a cycle
                // (A after B, B after A) no module qualifies, so pending[0] is taken and the loop
                // still ends.
                var next = pending.FirstOrDefault(s => string.IsNullOrEmpty(s.After)
                    || done.Contains(s.After, StringComparer.OrdinalIgnoreCase)
                    || !pending.Any(p => string.Equals(p.Module, s.After, StringComparison.OrdinalIgnoreCase)))
                    ?? pending[0];
                pending.Remove(next);
                done.Add(next.Module);

                var url = GetScriptUrl(next);
                if (s_log.IsDebugEnabled)
                    s_log.Debug(string.Format("Registering script {0}: {1}", next.Module, url));
                // Includes are keyed by type and module. ASP.NET ignores a second registration
                // with the same key and renders includes in registration order.
                m_page.ClientScript.RegisterClientScriptInclude(typeof(ScriptExtensionsManager), next.Module, url);
            }
        }


        private ScriptRegistration RegisterScript(string module, VersionRange versionRange)
        {
            if (string.IsNullOrEmpty(module))
                return null;

            // Modules match case-insensitively. The spelling of the first registration is the one
            // used in the file name.
            var script = m_scripts.Find(s => string.Equals(s.Module, module, StringComparison.OrdinalIgnoreCase));
            if (script == null)
            {
                script = new ScriptRegistration(module);
                m_scripts.Add(script);
            }
            // Example: "1.8-" then "-2.0" gives 1.8–2.0. A null range leaves the stored range
            // unchanged. A minimum above the maximum is kept as it is.
            script.Version = script.Version == null ? versionRange : script.Version.Intersect(versionRange);
            return script;
        }


        private string GetScriptUrl(ScriptRegistration script)
        {
            // Example: jquery with range 1.8–2.0 gives "jquery-2.0.js", and with no range
            // "jquery.js", each joined to ScriptBase.
            var version = script.Version == null ? null : script.Version.GetVersion();
            var fileName = version == null ? script.Module + ".js" : string.Format("{0}-{1}.js", script.Module, version);
            return BrineRia.Common.Utils.UrlUtility.CombineUrl(ScriptBase, fileName);
        }
        #endregion


        #region -- Nested classes ---------------------------------------------
        /// <summary>
        /// A class, so changes made through the reference returned by RegisterScript land in
        /// m_scripts.
        /// </summary>
        private sealed class ScriptRegistration
        {
            internal ScriptRegistration(string module)
            {
                Module = module;
            }

            internal string Module { get; private set; }
            internal VersionRange Version { get; set; }
            internal string After { get; set; }
        }
        #endregion
    }
}
