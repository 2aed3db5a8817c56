/*
 * A web control that writes one stylesheet link tag for Link. It passes Link through
 * UrlUtility.BuildCacheSafeURL and writes nothing when the link is empty or that call returns
 * null. When HideForAnonymous is set, OnLoad makes the control visible only to authenticated
 * users. Render checks Visible again, so hidden controls produce no output.
 */
using System;
using System.Web.UI;
using System.Runtime.CompilerServices;
using System.Resources;
using System.ComponentModel;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Utilities;

using SPWeb = Microsoft.SharePoint.SPWeb;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.WebControls
{
    [ToolboxData("<{0}:SafeCssLink runat=server></{0}:SafeCssLink>")]
    public class SafeCssLink : WebControl
    {
        #region -- Logging ----------------------------------------------------
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(SafeCssLink));
        #endregion
        #region -- Members ----------------------------------------------------
        private bool m_hideForAnonymous = false;
        /// <summary>
        /// Passed to BuildCacheSafeURL as its second argument.
        /// </summary>
        private bool m_quiet = false;
        private string m_link;
        private string m_media;
        #endregion

        #region -- ctor -------------------------------------------------------
        public SafeCssLink()
        {
        #endregion
        }


        #region -- Public Properties ------------------------------------------
        [Category("Behavior"), DefaultValue(false)]
        [Description("Inherit values from root web")]
        public bool HideForAnonymous
        {
            get { return this.m_hideForAnonymous; }
            set { this.m_hideForAnonymous = value; }
        }


        /// <summary>
        /// The existing description of HideForAnonymous does not match its use: OnLoad reads it
        /// only to hide the control for anonymous users.
        /// </summary>
        [Category("Behavior"), DefaultValue(false)]
        [Description("Do not log warnings")]
        public bool Quiet
        {
            get { return this.m_quiet; }
            set { this.m_quiet = value; }
        }


        [Bindable(true)]
        [Category("Appearance")]
        [DefaultValue((string)null)]
        public string Link
        {
            get { return m_link; }
            set { m_link = value; }
        }

        [Bindable(true)]
        [Category("Appearance")]
        [DefaultValue((string)null)]
        public string Media
        {
            get { return m_media; }
            set { m_media = value; }
        }
        #endregion


        protected override void Render(System.Web.UI.HtmlTextWriter output)
        {
            // Render only if visible and link path is specified.
            if (!this.Visible || string.IsNullOrEmpty(m_link))
                return;

            // A null result means no usable URL was built, and then nothing is rendered.
            string cssUrl = UrlUtility.BuildCacheSafeURL(m_link, m_quiet);
            if (cssUrl != null)
            {
                RenderSingleCssLink(output, cssUrl, m_media);
            }
        }


        /// <summary>
        /// Writes, for example, &lt;link rel="stylesheet" type="text/css" media="print"
        /// href="..."/&gt; followed by a newline.
        /// </summary>
        private static void RenderSingleCssLink(HtmlTextWriter output, string cssUrl, string media)
        {
            output.Write("<link rel=\"stylesheet\" type=\"text/css\"");
            // A null media omits the attribute, but an empty string still writes media="".
            if (media != null)
            {
                output.Write(" media=\"");
                output.Write(media);
                output.Write("\"");
            }
            output.Write(" href=\"");
            // Only the href value is encoded, using SharePoint's URL attribute encoding.
            output.Write(SPHttpUtility.HtmlUrlAttributeEncode(cssUrl));
            output.Write("\"/>\n");
        }


        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (HideForAnonymous)
            {
                // This overwrites any Visible value set earlier, so authenticated users see the
                // control even if markup hid it.
                this.Visible = this.Context.User.Identity.IsAuthenticated;
            }
        }
    }
}
