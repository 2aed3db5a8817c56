/*
 * A user control that lets a form pick a setup definition and applies it to the SPWeb the form
 * saves. On the first load it fills LstTemplate with definitions from a setup gallery. When the
 * form saves an SPWeb, it builds a SharePointContext and runs SetupProvisioner with the selected
 * definition, a freshly built gallery and an optional allow-elevated condition read from a web
 * application property, then redirects to the web. Gallery configuration comes from GalleryService
 * or, when none is registered, from a setup.xml directory listing under the control's mapped path.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using System.Collections.Generic;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using BrineRia.SharePointExtensions.Galleries;
using BrineRia.SharePointExtensions.Provisioning.Conditions;

namespace BrineRia.SharePointExtensions.Provisioning.WebControls
{
	public class NewSitePanel : System.Web.UI.UserControl, IFormDelegateControlSource
	{
		static private readonly BrineRia.Common.Logging.ILog s_log =
			BrineRia.Common.Logging.LogFactory.GetLogger(typeof(NewSitePanel));

        /// <summary>
        /// Null unless the markup declares it; BindDefinitions and GetSetupDefinitionName both
        /// handle its absence.
        /// </summary>
        protected System.Web.UI.WebControls.ListControl LstTemplate;

		// ========================================================================
		// Properties
		// ========================================================================

        public string AllowElevatedProperty { get; set; }

		// ========================================================================
		// Handled events
		// ========================================================================

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Called on every load, but BindDefinitions itself only binds on the first request.
            BindDefinitions();
        }

        public void OnFormInit(object objOfInterest)
        {
        }

        public void OnFormSave(object objOfInterest)
        {
            var web = objOfInterest as Microsoft.SharePoint.SPWeb;
            // The form may hand over other objects; only an SPWeb triggers provisioning.
            if (web == null) return;

            var ctx = SharePointContext.CreateContext(web);

            // The name is null when there is no template list, and Run then swallows failures
            // instead of rethrowing them.
            Run(ctx, GetSetupDefinitionName());
        }

		// ========================================================================
		// Methods
		// ========================================================================

        protected virtual IList<GalleryItem> GetSetupDefinitions()
        {
            return GetSetupGallery().GetGalleryItems();
        }

		protected virtual string GetSetupDefinitionName()
		{
            if (LstTemplate != null)
                return LstTemplate.SelectedValue;

            return null;
		}

		protected virtual GalleryConfiguration GetGalleryConfiguration(GalleryContext gctx)
		{
            // A configuration registered under this gallery key and name takes precedence over the
            // directory fallback.
            var configuration = GalleryService.GetConfiguration(gctx, "BrineRia.Provisioning/Galleries", "Setup");
            if (configuration == null)
            {
                var path = GetGalleryConfigurationPath(gctx);
                s_log.Debug(string.Format("Reading setup definitions from path {0}...", path));
                configuration =
                    new GalleryConfiguration(path, "", "setup.xml", GalleryType.DirectoryList);
            }

            return configuration;
		}

        protected virtual string GetGalleryConfigurationPath(GalleryContext gctx)
        {
            return MapPath(null);
        }

        /// <summary>
        /// Null stands for no condition and results when no property name is set, when the web
        /// application property is empty, or when parsing fails; a parse failure is logged rather
        /// than thrown.
        /// </summary>
        protected virtual ICondition GetAllowElevatedCondition(SharePointContext spctx)
        {
            var propertyName = GetAllowElevatedProperty(spctx);
            if (string.IsNullOrEmpty(propertyName))
                return null;

            var propertyValue = PropertyUtility.GetWebApplicationProperty(spctx.Site.WebApplication, propertyName);
            if (string.IsNullOrEmpty(propertyValue))
                return null;

            try
            {
                return ConditionFactory.Parse(propertyValue);
            }
            catch (System.Exception ex)
            {
                s_log.Error(string.Format("Failed to parse allow elevated condition from {0}: {1}", propertyName, propertyValue), ex);
            }

            return null;
        }

        protected virtual string GetAllowElevatedProperty(SharePointContext spctx)
        {
            return this.AllowElevatedProperty;
        }

        protected void HideControl(string id)
        {
            var control = FindControlRecursive(this.Page, id);
            if (control != null)
            {
                control.Visible = false;
            }
        }

        /// <summary>
        /// Searches depth-first, checking the parent before its children, so the first match in
        /// control tree order is returned.
        /// </summary>
        private static System.Web.UI.Control FindControlRecursive(System.Web.UI.Control parent, string id)
        {
            if(parent.ID == id)
            {
                return parent;
            }

            if(parent.HasControls())
            {
                foreach(System.Web.UI.Control child in parent.Controls)
                {
                    var ctrl = FindControlRecursive(child, id);
                    if (ctrl != null)
                        return ctrl;
                }
            }

            return null;
        }

		private GalleryContext GetGalleryContext()
		{
            return GalleryContext.GetContext();
		}

		private SetupGallery GetSetupGallery()
		{
            var gctx = GetGalleryContext();
            // Each call builds a new gallery, so binding and running read the configuration
            // separately.
            return SetupGallery.Create(gctx, GetGalleryConfiguration(gctx), null);
		}

        private void BindDefinitions()
        {
            if(LstTemplate == null || !LstTemplate.Visible)
            {
                s_log.Debug("No List control for templates found.");
                return;
            }

            // Binding only on the first request keeps the user's selection across postbacks, which
            // a fresh DataBind would reset.
            if (!this.IsPostBack)
            {
                s_log.Debug("Bind setup definitions ...");
                try
                {
                    LstTemplate.DataSource = GetSetupDefinitions();
                    LstTemplate.DataBind();
                }
                catch(Exception ex)
                {
                    // A failing gallery is logged and leaves the list unbound, so the page still
                    // renders.
                    s_log.Error("Failed to load setups.", ex);
                }
            }
        }

		private void Run(SharePointContext spctx, string definitionName)
		{
            try
            {
                var options = new SetupOptions();
                options.Gallery = GetSetupGallery();
                options.AllowElevated = GetAllowElevatedCondition(spctx);
                SetupProvisioner.Execute(spctx, definitionName, options);

                SPUtility.Redirect(spctx.Web.ServerRelativeUrl, SPRedirectFlags.Trusted, this.Context, null);
            }
            catch(System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch(Exception ex)
            {
                s_log.Error(string.Format("Running operation failed."), ex);
                // Without a selected definition, the error is logged and swallowed so the form
                // save goes on; with one, it propagates.
                if (!string.IsNullOrEmpty(definitionName))
                {
                    throw;
                }
            }
		}
	}
}
