/*
 * Edits one script library's setting as a checkbox, labelled with the library name, plus a version
 * text box. When it sits on a ScriptExtensionsSettingsPage, it registers itself with that page
 * during init. LoadSettings fills both controls from a ScriptExtensionInfo. SaveSettings turns
 * them back into one, or into null when the box is unchecked. Both methods create the child
 * controls first, so they work before the normal control creation point.
 */
using System;
using System.Web.UI.WebControls;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.WebControls;

namespace BrineRia.SharePointExtensions.Pages
{
    /// <summary>
    /// The setting of one script library on the <see cref="ScriptExtensionsSettingsPage"/>:
    /// whether it is loaded, and in which versions.
    /// </summary>
    public class ScriptExtensionsSettingsControl : CompositeControl
    {
        #region -- Logging ----------------------------------------------------
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(ScriptExtensionsSettingsControl));
        #endregion
        #region -- Members ----------------------------------------------------
        private string m_libraryName;
        private CheckBox m_enabled;
        private TextBox m_version;
        #endregion


        #region -- Public Properties ------------------------------------------
        public string LibraryName
        {
            get { return m_libraryName; }
            set { m_libraryName = value; }
        }
        #endregion


        #region -- Public methods ---------------------------------------------
        public void LoadSettings(ScriptExtensionInfo libInfo)
        {
            EnsureChildControls();
            // A null Key means the library is not loaded, which leaves the box unchecked.
            m_enabled.Checked = libInfo.Key != null;
            // A missing version shows as an empty text box.
            m_version.Text = libInfo.Version == null ? string.Empty : libInfo.Version.ToString();
        }


        /// <summary>
        /// The library with its versions, or null when it is not loaded.
        /// </summary>
        public ScriptExtensionInfo? SaveSettings()
        {
            EnsureChildControls();
            if (!m_enabled.Checked)
                return null;

            // Builds the library info from LibraryName and the parsed version text. It is reached
            // only when the box is checked.
            return new ScriptExtensionInfo(LibraryName, VersionRange.Parse(m_version.Text));
        }
        #endregion


        #region -- Protected methods ------------------------------------------
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // The control registers only on a ScriptExtensionsSettingsPage; on any other page it
            // stays unregistered.
            var page = Page as ScriptExtensionsSettingsPage;
            if (page != null)
                page.RegisterLibraryControl(this);
        }


        protected override void CreateChildControls()
        {
            m_enabled = new CheckBox();
            // The fixed IDs are made unique by the CompositeControl's naming container, so each
            // library's posted values come back to its own controls.
            m_enabled.ID = "Enabled";
            // The label is read once, when the children are created, so LibraryName must be set
            // before that to appear.
            m_enabled.Text = LibraryName;
            Controls.Add(m_enabled);

            m_version = new TextBox();
            m_version.ID = "Version";
            Controls.Add(m_version);
        }
        #endregion
    }
}
