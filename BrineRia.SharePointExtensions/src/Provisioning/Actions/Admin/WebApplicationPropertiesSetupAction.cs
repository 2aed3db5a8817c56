/*
 * Writes configured key/value pairs into the property bag of the context's web application. Pairs
 * arrive through IDynamicProperties.SetValue before Execute runs. Each value is resolved against
 * the context and written only when it differs from the stored string, and webApp.Update runs once
 * at the end if any pair was written. The result message lists written pairs as "key=value;".
 */
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint.Administration;
using System.Collections.Generic;
using System.Text;

namespace BrineRia.SharePointExtensions.Provisioning.Actions.Admin
{
    [SetupAction("WebApplicationProperties")]
    public class WebApplicationPropertiesSetupAction : SetupAction, IDynamicProperties
    {
        /// <summary>
        /// Holds the raw configured values keyed by property name; evaluation happens only in
        /// Execute.
        /// </summary>
        private Dictionary<string, object> properties = new Dictionary<string, object>();


        public WebApplicationPropertiesSetupAction()
            : base("WebApplicationProperties")
        {
        }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            return this.ExecuteProperties(ctx);
        }

        private SetupActionResult ExecuteProperties(SetupContext ctx)
        {
            StringBuilder sb = new StringBuilder();
            bool updated = false;
            var props = this.properties;
            if (props != null && props.Count > 0)
            {
                SPWebApplication webApp = ctx.WebApplication;
                var webProps = webApp.Properties;

                foreach (var pair in props)
                {
                    var set = Utilities.CommonUtility.GetValue<string>(ctx, pair.Value);
                    if (webProps.ContainsKey(pair.Key))
                    {
                        // The stored value is cast to string, so a non-string object already under
                        // this key throws here.
                        var value = (string)webProps[pair.Key];
                        if (value != set)
                        {
                            webProps[pair.Key] = set;
                            sb.AppendFormat("{0}={1};", pair.Key, set);
                            updated = true;
                        }
                    }
                    else if (set != null)
                    {
                        webProps[pair.Key] = set;
                        sb.AppendFormat("{0}={1};", pair.Key, set);
                        updated = true;
                    }
                }
                if (updated)
                {
                    // A single Update after the loop persists all pairs together, and it is
                    // skipped when nothing changed.
                    webApp.Update();
                }
            }
            return SetupActionResult.Create(updated, sb.ToString());
        }

        void IDynamicProperties.SetValue(string key, object val)
        {
            this.properties[key] = val;
        }
    }
}
