/*
 * Two page-level pieces built around ScriptExtensionsManager and a feature property that holds
 * script settings. ScriptExtensionsUserControl obtains the manager from its feature scope, feature
 * id and script base, then has it register scripts during PreRender when any exist.
 * ScriptExtensionsSettingsPage is a layouts page that edits that feature property. On the first
 * request it loads the stored string into a text box and into any registered library controls.
 * When Save is clicked, it builds a new string from the text box or the controls, writes it back,
 * and redirects. Library controls have to call RegisterLibraryControl before OnLoad for
 * LoadSettings to see them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using System.Reflection;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.WebControls
{
    [MdsCompliant(true)]
    public class ScriptExtensionsUserControl : UserControl
    {
        #region -- Logging ----------------------------------------------------
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(ScriptExtensionsUserControl));
        #endregion
        #region -- Members ----------------------------------------------------
        /// <summary>
        /// These four values are always passed together to ScriptExtensionsManager.GetManager.
        /// </summary>
        private string m_scriptBase;
        private string m_loaderscript;
        private string m_featureScope;
        private string m_featureId;
        #endregion


        #region -- ctor -------------------------------------------------------

        public ScriptExtensionsUserControl()
        {
        #endregion
        }


        #region -- Public Properties ------------------------------------------

        public string ScriptBase
        {
            get { return m_scriptBase; }
            set { m_scriptBase = value; }
        }

        /// <summary>
        /// The name of the script loader script to be called from the StartupScript
        /// field
        /// </summary>
        /// <value>Name of the loader method.</value>
        /// 
        public string LoaderScript
        {
            get { return m_loaderscript; }
            set { m_loaderscript = value; }
        }


        public string FeatureScope
        {
            get { return m_featureScope; }
            set { m_featureScope = value; }
        }


        public string FeatureId
        {
            get { return m_featureId; }
            set { m_featureId = value; }
        }
        #endregion


        #region -- Protected methods ------------------------------------------
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // The returned manager is not kept. OnPreRender asks for it again with the same
            // arguments, so these properties must keep their values from Init through PreRender.
            ScriptExtensionsManager.GetManager(Context, FeatureScope, FeatureId, ScriptBase);
        }


        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
 			var manager = ScriptExtensionsManager.GetManager(Context, FeatureScope, FeatureId, ScriptBase);
            // Scripts are only registered with this control when the manager reports it has some.
            if (manager.HasScripts)
            {
                manager.RegisterScripts(this);
            }
        }


        protected override void Render(HtmlTextWriter output)
        {
            base.Render(output);
        }
        #endregion
    }
}

namespace BrineRia.SharePointExtensions.Pages
{
    /// <summary>
    /// Settings page for the scripts property of a single feature. The feature is resolved from the
    /// request, and error output goes to lblError when the page has it.
    /// </summary>
    public class ScriptExtensionsSettingsPage : Microsoft.SharePoint.WebControls.LayoutsPageBase
    {
        #region -- Members ----------------------------------------------------
        /// <summary>
        /// Filled in lazily by the Feature getter and then reused for the rest of the request.
        /// </summary>
        private Microsoft.SharePoint.SPFeature m_feature;
        /// <summary>
        /// Filled by RegisterLibraryControl. LoadSettings and SaveSettings walk it in registration
        /// order.
        /// </summary>
        private IList<ScriptExtensionsSettingsControl> libraryControls = new List<ScriptExtensionsSettingsControl>();
        #endregion

        /// <summary>
        /// Controls bound from page markup. Any of them may be null, and the code checks for that
        /// before using them.
        /// </summary>
        protected System.Web.UI.WebControls.Button Save;
        protected System.Web.UI.WebControls.TextBox TxtSettings;
        protected System.Web.UI.WebControls.Label lblError;
        #region -- Logging ----------------------------------------------------
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(ScriptExtensionsSettingsPage));
        #endregion


        protected bool IsFeatureActivated
        {
            get
            {
                // Reading Feature runs the lookup and its Assert.NotNull check the first time.
                return this.Feature != null;
            }
        }


        protected string FeatureDisplayName
        {
            get
            {
                if (this.Feature == null)
                    return string.Empty;
                return this.Feature.Definition.DisplayName;
            }
        }

        protected string FeatureTitle
        {
            get
            {
                if (this.Feature == null)
                    return string.Empty;
                return this.Feature.Definition.GetTitle(System.Threading.Thread.CurrentThread.CurrentUICulture);
            }
        }

        protected string FeatureDescription
        {
            get
            {
                if (this.Feature == null)
                    return string.Empty;
                return this.Feature.Definition.GetDescription(System.Threading.Thread.CurrentThread.CurrentUICulture);
            }
        }

        protected Microsoft.SharePoint.SPFeature Feature
        {
            get
            {
                // When the lookup returns null, the field stays null, so every later access
                // repeats the lookup.
                if (this.m_feature == null)
                {
                    this.m_feature = GetFeature();
                    Common.Utils.Assert.NotNull(this.m_feature, "Missing Feature");
                    if (s_log.IsDebugEnabled)
                        s_log.Debug(string.Format("Using feature {0}", this.m_feature.DefinitionId));
                }
                return this.m_feature;
            }
        }


        /// <summary>
        /// Returns false and changes nothing when no settings string is stored. Otherwise the raw
        /// string goes into the text box, and it is parsed once only if library controls exist.
        /// </summary>
        private bool LoadSettings()
        {
            var library = GetScriptSettings();
            if (string.IsNullOrEmpty(library))
                return false;

            if (TxtSettings != null)
                TxtSettings.Text = library;

            if (this.libraryControls.Any())
            {
                var feats = WebControls.ScriptExtensionsManager.ParseScriptExtensions(library);

                foreach (ScriptExtensionsSettingsControl ltb in this.libraryControls)
                {
                    var libraryName = ltb.LibraryName;
                    // Keys are matched ignoring case. If nothing matches, Find returns the element
                    // type's default value, and that value is passed to the control unchanged.
                    var libInfo = feats.Find((info) =>
                        {
                            return string.Equals(info.Key, libraryName, StringComparison.OrdinalIgnoreCase);
                        });
                    ltb.LoadSettings(libInfo);
                }
            }
            return true;
        }

        /// <summary>
        /// An editable, visible text box takes priority, and its text is saved verbatim. Otherwise
        /// each control's entry is joined with ";", and "#" plus the version text is appended only
        /// when a min or max version is set. For example, entries jquery (min set) and knockout (no
        /// version) give "jquery#" + ver.ToString() + ";knockout". Controls that return null add
        /// nothing, not even a separator.
        /// </summary>
        private bool SaveSettings()
        {
            var sb = new System.Text.StringBuilder();

            if (TxtSettings != null && TxtSettings.Visible && !TxtSettings.ReadOnly)
            {
                sb.Append(TxtSettings.Text);
            }
            else
            {
                foreach (ScriptExtensionsSettingsControl ltb in this.libraryControls)
                {
                    var libraryName = ltb.LibraryName;
                    var libInfo = ltb.SaveSettings();
                    if (libInfo != null)
                    {
                        if (sb.Length > 0)
                            sb.Append(";");

                        sb.Append(libInfo.Value.Key);
                        var ver = libInfo.Value.Version;
                        if (ver != null)
                        {
                            if (ver.MinVersion != null || ver.MaxVersion != null)
                            {
                                sb.Append("#");
                                sb.Append(ver.ToString());
                            }
                        }
                    }
                }
            }

            // Stays false when SaveScriptSettings throws or returns false, and Save_Click then
            // skips the redirect.
            var saved = false;
            try
            {
                saved = this.SaveScriptSettings(sb.ToString());
                s_log.Info("Successfull saved script settings: " + sb.ToString());
            }
            catch(Exception exc)
            {
                // The exception is logged, and DisplayError either shows a message or redirects to
                // the error page.
                s_log.Error("Error saving settings", exc);
                this.DisplayError("Could not save settings");
            }
            return saved;
        }


        protected virtual Microsoft.SharePoint.SPFeature GetFeature()
        {
            // Virtual so that a subclass can resolve the feature some other way. By default it is
            // taken from the request query.
            return FeatureUtility.GetFeatureByQuery(this.Context);
        }

        protected virtual string GetScriptSettings()
        {
            if (this.Feature == null)
            {
                s_log.Info("No feature defined");
                return null;
            }
            // Returns null both when the feature has no such property and when the feature is
            // missing.
            var prop = this.Feature.Properties[WebControls.ScriptExtensionsManager.ScriptsProperty];
            return prop == null ? null : prop.Value;
        }


        protected virtual bool SaveScriptSettings(string script)
        {
            if (this.Feature == null)
            {
                s_log.Info("No feature defined");
                return false;
            }

            var properties = this.Feature.Properties;
            // Creates the property the first time settings are saved and overwrites its value on
            // later saves.
            var prop = properties[WebControls.ScriptExtensionsManager.ScriptsProperty];
            if (prop == null)
            {
                prop = new Microsoft.SharePoint.SPFeatureProperty(WebControls.ScriptExtensionsManager.ScriptsProperty, script);
                properties.Add(prop);
            }
            else
            {
                prop.Value = script;
            }

            // Update persists the property collection; without it, the change would not be saved.
            properties.Update();
            return true;
        }


        protected void Save_Click(object sender, EventArgs e)
        {
            // Redirects only after a successful save; on failure, the page stays put showing the
            // error.
            if (this.SaveSettings())
            {
                ForwardPage();
            }
        }


        protected override void OnInit(EventArgs e)
        {
            // Handlers are attached before base.OnInit raises the Init event.
            InitializeComponent();
            base.OnInit(e);
        }


        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Loading only on the first GET keeps a postback from overwriting the user's edits
            // with the stored value.
            if (!Page.IsPostBack)
            {
                LoadSettings();
            }
        }

        /// <summary>
        /// The Save button is optional. The page Error handler is always attached.
        /// </summary>
        private void InitializeComponent()
        {
            if (Save != null)
                Save.Click += new EventHandler(this.Save_Click);
            Error += new System.EventHandler(this.Page_Error);
        }


        private void ForwardPage()
        {
            var ctx = Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(Context);
            // A posted NextUsing field takes priority, and DefaultRedirectPage is used only when
            // that field is absent.
            string nextUrl = Page.Request.Form["NextUsing"];
            if (nextUrl == null)
                nextUrl = DefaultRedirectPage;

            // Server-relative URLs such as /_admin/operations.aspx are redirected as given. Any
            // other URL is redirected with UseSource, which lets a Source query parameter override
            // it.
            if (!string.IsNullOrEmpty(nextUrl) && nextUrl.StartsWith("/"))
            {
                Microsoft.SharePoint.Utilities.SPUtility.Redirect(nextUrl, Microsoft.SharePoint.Utilities.SPRedirectFlags.DoNotEncodeUrl, Context);
                return;
            }

            Microsoft.SharePoint.Utilities.SPUtility.Redirect(nextUrl, Microsoft.SharePoint.Utilities.SPRedirectFlags.UseSource | Microsoft.SharePoint.Utilities.SPRedirectFlags.DoNotEncodeUrl, Context);
        }

        protected virtual string DefaultRedirectPage
        {
            get
            {
                if (this.Feature != null)
                {
                    // Farm features go to /_admin/operations.aspx and web application features go
                    // to /_admin/applications.aspx. All other scopes, and a missing feature, get
                    // the relative settings.aspx.
                    switch (this.Feature.Definition.Scope)
                    {
                        case Microsoft.SharePoint.SPFeatureScope.Farm: return "/_admin/operations.aspx";
                        case Microsoft.SharePoint.SPFeatureScope.WebApplication: return "/_admin/applications.aspx";
                    }
                }
                return "settings.aspx";
            }
        }
        private void Page_Error(object sender, System.EventArgs e)
        {
            // Shows the message of the last unhandled server error for this request.
            var lastException = Server.GetLastError();
            this.DisplayError(lastException.Message);
        }


        private void DisplayError(string msg)
        {
            // With a label on the page, the message is shown in place. Otherwise the user is
            // redirected to the layouts error.aspx page with the message URL-encoded in ErrorText.
            if (this.lblError != null)
            {
                this.lblError.Visible = true;
                this.lblError.Text = msg;
                return;
            }
            var ctx = Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(Context);
            Microsoft.SharePoint.Utilities.SPUtility.Redirect(
                "error.aspx",
                Microsoft.SharePoint.Utilities.SPRedirectFlags.RelativeToLayoutsPage | Microsoft.SharePoint.Utilities.SPRedirectFlags.DoNotEncodeUrl | Microsoft.SharePoint.Utilities.SPRedirectFlags.UseSource,
                Context,
                "ErrorText=" + Microsoft.SharePoint.Utilities.SPEncode.UrlEncode(msg));
        }

        /// <summary>
        /// Called from the control itself and makes is possible to
        /// handle it when the page is saved/closed
        /// </summary>
        internal void RegisterLibraryControl(ScriptExtensionsSettingsControl scriptExtensionsSettingsControl)
        {
            // Controls are kept in the order they register, and SaveSettings joins their entries
            // in that order.
            this.libraryControls.Add(scriptExtensionsSettingsControl);
        }
    }
}
