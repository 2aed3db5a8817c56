/*
 * Lets pages ask ScriptExtensionsManager for a script module, either declaratively or from code.
 * As a control, it registers Module, Version and After with the manager for the current context
 * during PreRender. The static overloads register on ScriptExtensionsManager.Current instead, for
 * code that has no control instance.
 */
using System;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using System.Reflection;
using BrineRia.Common.Logging;
using System.Web.UI.WebControls;
using BrineRia.Common.Utils;

namespace BrineRia.SharePointExtensions.WebControls
{
    [ToolboxData("<{0}:ScriptExtensionsRegistration runat=server></{0}:ScriptExtensionsRegistration>")]
    [Microsoft.SharePoint.WebControls.MdsCompliant(true)]
    public class ScriptExtensionsRegistration : WebControl
    {
        #region -- Logging ----------------------------------------------------
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(ScriptExtensionsRegistration));
        #endregion
        #region -- Members ----------------------------------------------------
        private string m_module;
        private string m_version;
        /// <summary>
        /// Passed through as the after argument of the manager's Register call.
        /// </summary>
        private string m_after;
        #endregion

        #region -- ctor -------------------------------------------------------
        public ScriptExtensionsRegistration()
        {
        #endregion
        }


        #region -- Public Properties ------------------------------------------
        [System.ComponentModel.Category("Appearance")]
        [System.ComponentModel.DefaultValue((string)null)]
        [System.ComponentModel.Bindable(true)]
        public string Module
        {
            get { return m_module; }
            set { m_module = value; }
        }


        [System.ComponentModel.DefaultValue((string)null)]
        [System.ComponentModel.Bindable(true)]
        [System.ComponentModel.Category("Appearance")]
        public string Version
        {
            get { return m_version; }
            set { m_version = value; }
        }


        [System.ComponentModel.DefaultValue((string)null)]
        [System.ComponentModel.Bindable(true)]
        [System.ComponentModel.Category("Appearance")]
        public string After
        {
            get { return m_after; }
            set { m_after = value; }
        }
        #endregion


        #region -- Protected methods ------------------------------------------
        protected override void OnPreRender(EventArgs e)
        {
            // Registration happens before base.OnPreRender, so handlers of this control's
            // PreRender event run after the module is registered.
            ScriptExtensionsManager.GetManager(Context).Register(this.Module, this.Version, this.After);
            base.OnPreRender(e);
        }
        #endregion


        #region -- Public static methods --------------------------------------
        /// <summary>
        /// Registers a module with no ordering constraint.
        /// </summary>
        public static void Register(string module, string version)
        {
            ScriptExtensionsManager.Current.Register(
                module, 
                version, 
                (VersionRange)null);
        }


        /// <summary>
        /// Same as the two-argument form, but passes after through as a string.
        /// </summary>
        public static void Register(string module, string version, string after)
        {
            ScriptExtensionsManager.Current.Register(
                module, 
                version, 
                after);
        }
        #endregion
    }
}
