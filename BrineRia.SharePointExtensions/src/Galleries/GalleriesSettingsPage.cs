/*
 * Settings page that pushes the stored gallery configurations into the web application's
 * web.config and can take them out again. Save builds an XML patch that ensures configSections,
 * declares a BrineRia.Provisioning section group with a Galleries section typed by
 * GalleryConfigurationSection, and writes one add element per configuration from
 * GalleryConfigurations; WebConfigModificator then takes it. Reset asks the modificator to remove
 * everything under the same bb-gallery-<web application ID> owner and, if anything was removed,
 * applies the change to the farm's service. Both buttons are wired in OnInit only when the markup
 * declares them.
 */
using System.Web.UI;
using BrineRia.Common.Utils;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System;
using System.Text;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using System.Web;
using System.Security.Permissions;
using Security = Microsoft.SharePoint.Security;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Galleries
{
    /// <summary>
    /// Base settings page for managing galleries. 
    /// </summary>
    public class GalleriesSettingsPage : BaseGalleriesSettingsPage, IPostBackEventHandler
    {
        protected ToolBarButton buttonBack;
        protected ToolBarButton buttonAddSearchTab;
        protected ToolBarButton buttonReset;
        protected ToolBarButton buttonSave;
        static readonly BrineRia.Common.Logging.ILog s_log = BrineRia.Common.Logging.LogFactory.GetLogger(typeof(BrineRia.SharePointExtensions.Galleries.GalleriesSettingsPage));

        /// <summary>
        /// Binds data only on the first request; errors are logged and the page still renders.
        /// </summary>
        private void Page_Load(object sender, System.EventArgs e)
        {
            try
            {
                if (!Page.IsPostBack)
                {
                    Page.DataBind();
                }
            }
            catch (Exception ex)
            {
                if (s_log.IsErrorEnabled) s_log.Error("Error loading gallery list", ex);
            }
        }

        /// <summary>
        /// If the patch could not be built, web.config is left untouched; exceptions from WebApp or
        /// the modificator are not caught here.
        /// </summary>
        private void buttonSave_Click(object sender, System.EventArgs e)
        {
            WebConfigModificator modifier = new WebConfigModificator();
            modifier.Init(WebApp.Farm, WebApp);
            XmlDocument webConfigModificationXML = CreatePatchDocument();

            if (webConfigModificationXML != null)
            {
                if (s_log.IsInfoEnabled) s_log.Info(string.Format("Adding gallery modifications to webconfig '{0}'", webConfigModificationXML.InnerXml));
                modifier.AddModifications(webConfigModificationXML);
            }
        }

        /// <summary>
        /// Returns null instead of throwing: a null GalleryConfigurations makes the loop throw and
        /// malformed XML makes LoadXml throw, and both land in the catch, which logs the partial
        /// text.
        /// </summary>
        private XmlDocument CreatePatchDocument()
        {
            XmlDocument doc = new XmlDocument();
            // The owner attribute uses the same bb-gallery-<ID> form that buttonReset_Click
            // removes by, and the two must match for Reset to find what Save added.
            StringBuilder builder = new StringBuilder();

            try
            {
                // Build the patch document
                builder.AppendFormat(@"<actions owner='bb-gallery-{0}'>", WebApp.Id);

                builder.AppendLine(@"<add path=""/configuration"" name=""configSections"" modtype=""EnsureSection"" />");

                // Add sectiongroup
                builder.AppendLine(@"<add path=""/configuration/configSections"" name=""sectionGroup[@name='BrineRia.Provisioning']"">");
                builder.AppendLine(@"<sectionGroup name=""BrineRia.Provisioning""></sectionGroup>");
                builder.AppendLine(@"</add>");

                // The section type is written as the assembly-qualified name of
                // GalleryConfigurationSection, so web.config names its exact assembly.
                builder.AppendFormat(@"<add path=""/configuration/configSections/sectionGroup[@name='BrineRia.Provisioning']"" name=""section[@name='Galleries']""><section name=""Galleries"" type=""{0}"" /></add>", typeof(GalleryConfigurationSection).AssemblyQualifiedName);

                builder.AppendLine(@"<add path=""/configuration"" name=""BrineRia.Provisioning"">");
                builder.AppendLine(@"<BrineRia.Provisioning>");
                builder.AppendLine("<Galleries>");

                // Each attribute value passes through SecurityElement.Escape, which turns
                // ampersands, angle brackets, quotes and apostrophes into entities; a title A & B
                // is written as A &amp; B, which keeps the document loadable.
                foreach (GalleryConfigurationContainer config in GalleryConfigurations)
                {
                    builder.AppendLine();
                    builder.AppendFormat(@"<add name=""{0}"" title=""{1}"" type=""{2}"" url=""{3}"" list=""{4}"" view=""{5}""/>",
                        System.Security.SecurityElement.Escape(config.Name),
                        System.Security.SecurityElement.Escape(config.Title),
                        System.Security.SecurityElement.Escape(config.GalleryType),
                        System.Security.SecurityElement.Escape(config.Url),
                        System.Security.SecurityElement.Escape(config.List),
                        System.Security.SecurityElement.Escape(config.View));
                }

                builder.AppendLine("</Galleries>");
                builder.AppendLine("</BrineRia.Provisioning>");
                builder.AppendLine("</add>");

                builder.AppendLine(@"</actions>");

                doc.LoadXml(builder.ToString());
            }
            catch (Exception ex)
            {
                if (s_log.IsErrorEnabled) s_log.Error(string.Format("Failed to create patch document: '{0}'", builder.ToString()), ex);
                return null;
            }

            return doc;
        }
        /// <summary>
        /// Load and button handlers are attached before base.OnInit; the base class attaches its
        /// own Load handler afterwards, so this page's Page_Load runs first.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            InitializeComponent();
            base.OnInit(e);
        }

        private void InitializeComponent()
        {
            this.Load += new System.EventHandler(this.Page_Load);
            if (buttonSave != null)
            {
                buttonSave.Click += new System.EventHandler(buttonSave_Click);
            }
            if (buttonReset != null)
            {
                buttonReset.Click += new System.EventHandler(buttonReset_Click);
            }
        }

        /// <summary>
        /// Errors are logged, not rethrown. ApplyModificationsToService runs only when
        /// RemoveConfiguration reports removed entries; a count of 0 leaves the farm untouched.
        /// </summary>
        private void buttonReset_Click(object sender, EventArgs e)
        {
            try
            {
                WebConfigModificator modifier = new WebConfigModificator();
                int count = modifier.RemoveConfiguration(WebApp, String.Format("bb-gallery-{0}", WebApp.Id));
                if (count > 0)
                {
                    modifier.ApplyModificationsToService(WebApp.Farm);
                    if (s_log.IsInfoEnabled) s_log.Info(string.Format("Removing gallery modifications from webconfig for webapp '{0}'", WebApp.Id));
                }
            }
            catch (Exception ex)
            {
                if (s_log.IsErrorEnabled) s_log.Error(string.Format("Failed to delete gallery web.config modifications."), ex);
            }
        }

        public void RaisePostBackEvent(string eventArgument)
        {
        }
    }
}
