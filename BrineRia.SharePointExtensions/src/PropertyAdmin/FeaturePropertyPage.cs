/*
 * Property page that edits the properties of a feature found through the page's property mapping
 * key. The feature is looked up lazily and cached. Its property collection is what PropertyPage
 * loads from and saves into, and its scope decides where the user goes after saving. When no
 * feature is found, the display properties return empty strings, nothing is loaded into the form,
 * and saving persists nothing.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Globalization;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;

using BrineRia.SharePointExtensions.PropertyAdmin;
using BrineRia.SharePointExtensions;

namespace BrineRia.SharePointExtensions.PropertyAdmin
{
    public class FeaturePropertyPage : PropertyPage
    {
        /// <summary>
        /// Only a non-null lookup result is cached, so a missing feature is searched for again on
        /// each access of Feature.
        /// </summary>
        private SPFeature m_feature;

        /// <summary>
        /// True exactly when the key or query lookup returned a feature.
        /// </summary>
        protected bool IsFeatureActivated
        {
            get { return (this.Feature != null); }
        }

        protected string FeatureDisplayName
        {
            get
            {
                return (this.Feature != null) ? this.Feature.Definition.DisplayName : string.Empty;
            }
        }

        protected string FeatureTitle
        {
            get
            {
                // The title and description are read for the current UI culture of the request
                // thread.
                return (this.Feature != null) ? this.Feature.Definition.GetTitle(CultureInfo.CurrentUICulture) : string.Empty;
            }
        }
        protected string FeatureDescription
        {
            get
            {
                return (this.Feature != null) ? this.Feature.Definition.GetDescription(CultureInfo.CurrentUICulture) : string.Empty;
            }
        }

        protected SPFeature Feature
        {
            get
            {
                if (m_feature != null)
                {
                    return m_feature;
                }

                // Retrieve using the "key" XML attribute
                string key = propertyMapping.Key;
                // Requires propertyMapping to be set, because its Key drives the lookup.
                m_feature = FeatureUtilityEx.GetFeatureByKeyOrQuery(this.Context, key);
                return m_feature;
            }
        }
        protected override object GetProperties()
        {
            // Null props match none of the store types in LoadProperties and SaveProperties, so
            // the form is left as bound.
            if (this.Feature == null)
                return null;
            return this.Feature.Properties;
        }
        /// <summary>
        /// Persists through the feature property collection itself, whereas the farm and list pages
        /// update the object that owns the properties.
        /// </summary>
        protected override void SetProperties(object props)
        {
            // Null here means GetProperties found no feature.
            if (props == null)
                return;
            ((SPFeaturePropertyCollection)props).Update();
        }
        protected override string DefaultRedirectPage
        {
            get
            {
                if (this.Feature != null)
                {
                    // Farm-scoped and web-application-scoped features send the user to central
                    // administration pages. Other scopes, and a missing feature, use
                    // PropertyPage's default of settings.aspx.
                    switch (this.Feature.Definition.Scope)
                    {
                        case SPFeatureScope.Farm:
                            return "/_admin/operations.aspx";
                        case SPFeatureScope.WebApplication:
                            return "/_admin/aplications.aspx";
                    }
                }
                return base.DefaultRedirectPage;
            }
        }

        #region Web Form Designer generated code

        private void Page_Load(object sender, System.EventArgs e)
        {

        }
        #endregion

        protected override void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            // Attaches this page's empty Load handler before PropertyPage attaches its own
            // handlers.
            base.OnInit(e);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.Load += new EventHandler(this.Page_Load);
        }
    }
}
