/*
 * Provides the edit-pane tool part that lets a page editor choose the gallery for an
 * IGalleryToolPart web part. CreateChildControls pulls the part's configuration and derives a
 * gallery type from it, then BuildLists shows and fills a drop-down or free-text boxes to suit
 * that type. RenderToolPart writes any pending error, then a table around the visible controls.
 * ApplyChanges copies the visible control values back into the same configuration object and hands
 * it to the web part. Error text is kept in two fields, shown once and then cleared.
 */
using System;
using System.Diagnostics;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls;
using System.Resources;
using System.Threading;
using System.Globalization;
using Microsoft.SharePoint.Utilities;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Galleries
{
    /// <summary>
    /// ToolPart for gallery selection.
    /// </summary>
    public sealed class GalleryToolpart : ToolPart
    {
        /// <summary>
        /// Logger and resource manager are per type; the resource manager looks up the labels and
        /// messages used below by key.
        /// </summary>
        static ILog s_log = LogFactory.GetLogger(typeof(GalleryToolpart).FullName);
        readonly ResourceManager resourceManager = new ResourceManager(typeof(GalleryToolpart));

        /// <summary>
        /// Set by BuildLists, even when it fails, so that OnPreRender only builds the controls when
        /// CreateChildControls has not run yet.
        /// </summary>
        bool m_controlsFilled;
        /// <summary>
        /// Pending error text shown at the top of the next render; detailMsg goes into an image
        /// tooltip rather than the visible text.
        /// </summary>
        string userMsg = "";
        string detailMsg = "";

        DropDownList galleryList;
        TextBox txtInternalGallery;
        TextBox txtGalleryConfig;

        /// <summary>
        /// Configuration object shared with the web part: read in GetConfigurationFromParent,
        /// changed in ApplyChanges and passed back through SetGalleryToolPartConfig.
        /// </summary>
        private GalleryToolPartConfiguration m_config;
        private GalleryType m_configType;

        public GalleryToolpart()
            : base()
        {
            Title = this.LoadResource("Title");
        }

        /// <summary>
        /// Any failure here lands in the catch, including a selected web part that is not an
        /// IGalleryToolPart. The catch turns it into the localized config error. In that case
        /// m_config and m_configType keep their earlier values.
        /// </summary>
        private void GetConfigurationFromParent()
        {
            var p = ParentToolPane;
            try
            {
                IGalleryToolPart part = p.SelectedWebPart as IGalleryToolPart;
                m_config = part.GetGalleryToolPartConfig();
                m_configType = GalleryUtility.GetType(m_config.GalleryConfiguration);
            }
            catch (Exception)
            {
                SetErrorMessage(LoadResource("errorconfig"),LoadResource("errorconfig_detail"));
            }
        }

        /// <summary>
        /// Resolves a resource key for the current thread culture. If the lookup throws, the key
        /// itself is returned, so the UI shows the key instead of failing.
        /// </summary>
        private string LoadResource(string id)
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                return resourceManager.GetString(id, culture);
            }
            catch (Exception)
            {
                return id;
            }
        }

        /// <summary>
        /// The configuration must be loaded first, because BuildLists decides control visibility
        /// from m_configType and fills the controls from m_config.
        /// </summary>
        protected override void CreateChildControls()
        {
            GetConfigurationFromParent();

            txtGalleryConfig = new TextBox();
            txtGalleryConfig.ID = "galleryconfig";
            txtGalleryConfig.MaxLength = 200;
            txtGalleryConfig.Columns = 40;
            // Both text boxes start hidden; BuildLists switches them on according to the gallery
            // type.
            txtGalleryConfig.Visible = false;

            galleryList = new DropDownList();
            galleryList.ID = "galleryList";
            galleryList.SelectedIndexChanged += galleryList_SelectedIndexChanged;
            // AutoPostBack makes each selection change post back right away and raise
            // galleryList_SelectedIndexChanged.
            galleryList.AutoPostBack = true;

            txtInternalGallery = new TextBox();
            txtInternalGallery.ID = "galleryname";
            txtInternalGallery.MaxLength = 200;
            txtInternalGallery.Columns = 40;
            txtInternalGallery.Visible = false;

            // BuildLists runs before the controls are added to the Controls collection; it only
            // sets properties, so the order does not affect the filled values.
            BuildLists(false);

            Controls.Add(galleryList);
            Controls.Add(txtInternalGallery);
            Controls.Add(txtGalleryConfig);
            base.CreateChildControls();
        }

        private IGalleryManager GetGalleryManager()
        {
            IGalleryManager galleryManager = null;
            if (s_log.IsDebugEnabled)
                s_log.Debug(String.Format("loading gallery manager, key {0}", galleryList.SelectedValue));

            var key = galleryList.SelectedValue;
            var tp = ParentToolPane.SelectedWebPart;
            galleryManager = GalleryService.Create(GalleryContext.GetContext(SPContext.Current), m_config.GalleryConfiguration, key);
            return galleryManager;
        }

        /// <summary>
        /// indexChanged is false on the first build and true when the drop-down posts back. In the
        /// second case only the messages are reset, because the selected value is read later by
        /// ApplyChanges.
        /// </summary>
        private void BuildLists(bool indexChanged)
        {
            if (s_log.IsDebugEnabled)
                s_log.Debug("BuildLists " + indexChanged);

            userMsg = "";
            detailMsg = "";

            try
            {
                if (!indexChanged)
                {
                    // Visibility rules: an Undefined type shows only the drop-down of
                    // configurations; any other type shows the gallery name text box; Server also
                    // shows the editable configuration text box. For example, for Server both text
                    // boxes are visible and the drop-down is hidden.
                    galleryList.Visible = (m_configType == GalleryType.Undefined);
                    txtInternalGallery.Visible = m_configType != GalleryType.Undefined;
                    txtGalleryConfig.Visible = m_configType == GalleryType.Server;

                    if (galleryList.Visible)
                    {
                        String galleryType = m_config.GalleryConfiguration;
                        GalleryConfiguration[] items = GalleryUtility.GetAllConfigurations(galleryType);

                        FillGalleryList(items);

                        // Preselects the stored gallery when it matches an item's value. An empty
                        // or unknown gallery leaves the first item ("Site", value "") selected.
                        if (m_config.Gallery != null && m_config.Gallery.Length > 0)
                        {
                            ListItem itm = galleryList.Items.FindByValue(m_config.Gallery);
                            if (itm != null)
                            { itm.Selected = true; }
                        }
                    }
                    if (txtGalleryConfig.Visible )
                    {
                        txtGalleryConfig.Text = m_config.GalleryConfiguration;
                    }
                    if (txtInternalGallery.Visible)
                    {
                        txtInternalGallery.Text = m_config.Gallery;
                    }
                }
            }
            catch (Exception x)
            {
                SetErrorMessage(LoadResource("msgerrorunexpected"), x.Message);
                galleryList.Visible = false;
                txtInternalGallery.Visible = false;
            }
            m_controlsFilled = true;
        }

        /// <summary>
        /// Covers the case where CreateChildControls has not yet built and filled the controls
        /// before rendering.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            if (!m_controlsFilled)
            {
                CreateChildControls();
            }
            base.OnPreRender(e);
        }

        private void SetErrorMessage(String usr)
        {
            userMsg = usr;
        }

        private void SetErrorMessage(String usr, String detail)
        {
            userMsg = usr;
            detailMsg = detail;
        }

        private void SetErrorMessage(Exception ex)
        {
            SetErrorMessage(ex, String.Format(LoadResource("msgerrorunexpected"), ex.Message));
        }

        private void SetErrorMessage(Exception ex, String usr)
        {
            userMsg = usr;
            if (ex != null)
            {
                detailMsg = ex.Message + " at " + ex.StackTrace;
            }
        }

        /// <summary>
        /// Writes the pending user message as an HTML-encoded table row and returns true; it writes
        /// nothing and returns false when there is no message.
        /// </summary>
        private bool WriteErrorMessage(HtmlTextWriter output)
        {
            if (userMsg != null && userMsg.Length > 0)
            {
                output.Write("<table>");
                output.Write("<tr><td align='left' width='100%')>");
                output.Write(SPEncode.HtmlEncode(userMsg));
                output.Write("</td>");
                if (detailMsg != null && detailMsg.Length > 0)
                {
                    // The detail text goes, encoded, into the alt attribute of an error icon, so
                    // it is only visible as the image's alternate text.
                    output.Write("<td align='center'><img src='/_layouts/images/WPERROR.GIF' alt='");
                    output.Write(SPEncode.HtmlEncode(detailMsg));
                    output.Write("'/></td>");
                }
                output.Write("</tr>");
                output.Write("</table>");
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Rebuilds the drop-down from scratch. For configurations named "A" and "B", the items are
        /// "Site" (value ""), "A" and "B", each using the configuration name as both text and
        /// value.
        /// </summary>
        private void FillGalleryList(GalleryConfiguration[] galleryItems)
        {
            galleryList.Items.Clear();
            try
            {
                galleryList.Items.Add(new ListItem("Site", ""));
                if (galleryItems != null)
                {
                    ListItem li;
                    foreach (GalleryConfiguration div in galleryItems)
                    {
                        li = new ListItem(div.Name, div.Name);
                        galleryList.Items.Add(li);
                    }
                }
                if (galleryList.Items == null || galleryList.Items.Count == 0)
                {
                    SetErrorMessage(LoadResource("no.xsls"));
                }
            }
            catch (Exception x)
            {
                SetErrorMessage(x, LoadResource("no.xsls"));
            }
        }


        /// <summary>
        /// Called when changes to the tool pane need to be applied and persisted.
        /// </summary>
        public override void ApplyChanges()
        {
            // EnsureChildControls makes sure the controls exist and hold the posted values before
            // they are read back.
            this.EnsureChildControls();
            var p = ParentToolPane;
            IGalleryToolPart part = p.SelectedWebPart as IGalleryToolPart;
            // The configuration string is only taken from the text box when it is visible, which
            // means the Server type; otherwise it stays as loaded from the web part.
            if (txtGalleryConfig.Visible)
            {
                m_config.GalleryConfiguration = txtGalleryConfig.Text;
            }

            // The drop-down takes priority; the gallery name text box is used only when the
            // drop-down is hidden.
            if (galleryList.Visible == true && galleryList.Items != null)
            {
                m_config.Gallery = galleryList.SelectedValue;
            }
            else if (txtInternalGallery.Visible == true)

            {
                m_config.Gallery = txtInternalGallery.Text;
            }
            // Hands back the changed configuration object and drops any pending messages so they
            // do not show after a successful apply.
            part.SetGalleryToolPartConfig(m_config);
            userMsg = null;
            detailMsg = null;
        }

        /// <summary>
        /// Called when changes to a Web Part are synchronized with the tool pane.
        /// </summary>
        public override void SyncChanges()
        {
        }

        /// <summary>
        /// Called when changes to the tool pane need to be discarded.
        /// </summary>
        public override void CancelChanges()
        {
        }

        /// <summary>
        /// Renders a the ToolPart.
        /// </summary>
        /// <param name="output">HtmlTextWriter</param>
        protected override void RenderToolPart(HtmlTextWriter output)
        {
            // Any pending error is written before, and outside of, the main table.
            WriteErrorMessage(output);
            try
            {
                output.Write("<table>");

                if (txtGalleryConfig.Visible == true)
                {
                    output.Write("<tr><td align='left' colspan='2'>");
                    // Label keys are built from the gallery type name, e.g.
                    // "txtGalleryConfig.Label.Server" for the Server type.
                    output.Write(LoadResource("txtGalleryConfig.Label." + m_configType));
                    output.Write("</td></tr>");
                    output.Write("<tr><td align='left' colspan='2'>");
                    txtGalleryConfig.RenderControl(output);
                    output.Write("</td></tr>");

                    output.Write("<tr><td align='left' colspan='2'>");
                    output.Write(LoadResource("txtInternalGallery.Label." + m_configType), "");
                    output.Write("</td></tr>");
                }
                else
                {
                    output.Write("<tr><td align='left' colspan='2'>");
                    // The resource string serves as a composite format, so a {0} placeholder in it
                    // receives the HTML-encoded configuration value.
                    output.Write(LoadResource("description." + m_configType), SPEncode.HtmlEncode(m_config.GalleryConfiguration));
                    output.Write("</td></tr>");
                }
                if (galleryList != null && galleryList.Visible == true )
                {
                    output.Write("<tr><td align='left'>");
                    output.Write(LoadResource("gallery.list.name"));
                    output.Write("</td><td>");
                    galleryList.RenderControl(output);
                    output.Write("</td></tr>");
                }

                if (txtInternalGallery != null && txtInternalGallery.Visible == true)
                {
                    output.Write("<tr><td align='left' colspan='2'>");
                    txtInternalGallery.RenderControl(output);
                    output.Write("</td></tr>");

                    output.Write("<tr><td align='left' colspan='2'>");
                    // Same formatting as the description row: the hint text can embed the encoded
                    // configuration value through {0}.
                    output.Write(LoadResource("txtInternalGallery.Hint"), SPEncode.HtmlEncode(m_config.GalleryConfiguration));
                    output.Write("</td></tr>");
                }


                output.Write("</table>");

                // Messages are cleared once written, so each error shows on only one render.
                userMsg = null;
                detailMsg = null;
            }
            catch (Exception)
            {
                // A failure part-way through may leave the table unclosed; only the generic
                // message is appended.
                output.Write(LoadResource("msgerrorunexpected"));
            }
        }

        /// <summary>
        /// Called whenever the index of the selected gallery has been changed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void galleryList_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only resets the messages and marks the controls filled; see BuildLists.
            BuildLists(true);
        }
    }
}
