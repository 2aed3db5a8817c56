/*
 * Applies arbitrary named properties, collected through IDynamicProperties, to a web part via
 * CommonUtility.UpdateObjectProperties. It saves through the web part manager only when something
 * changed and whatif is off.
 */
using System.Collections.Generic;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("WebPart-Properties")]
    public sealed class WebPartPropertiesSetupAction : BaseWebPartSetupAction, IDynamicProperties
    {
        public WebPartPropertiesSetupAction()
            : base("WebPart-Properties")
        { }


        private Dictionary<string, object> properties = new Dictionary<string, object>();

        void IDynamicProperties.SetValue(string key, object val)
        {
            properties[key] = val;
        }

        protected override bool ExecuteForWebPart(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart webpart, bool whatif, out string message)
        {
            IDictionary<string, object> values = properties;

            // The changed flag is returned even in whatif mode, so a preview still reports what
            // would change.
            bool propertiesChanged = CommonUtility.UpdateObjectProperties(ctx, webpart, values);

            if (!whatif)
            {
                if (propertiesChanged)
                {
                    wpm.SaveChanges(webpart);
                }
            }

            message = null;

            return propertiesChanged;
        }
    }
}
