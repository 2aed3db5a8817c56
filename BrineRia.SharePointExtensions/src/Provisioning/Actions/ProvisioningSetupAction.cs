/*
 * Runs another setup definition, taken by name from the gallery in the context options, against
 * the current web. Parameters given as dynamic properties on the action are evaluated to strings
 * and passed to the nested run, and the nested result's level becomes this action's result.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("Provision")]
    public sealed class GeneralProvisioningSetupAction : SetupAction, IDynamicProperties
    {
        private Dictionary<string, object> properties = new Dictionary<string, object>();

        public GeneralProvisioningSetupAction()
            : base("Provision")
        {
        }

        [Browsable(true)]
        [SetupProperty(true)]
        public SetupProperty Definition { get; set; }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SetupOptions options = ctx.Options;
            // Missing options, gallery or definition each end the action with an Error result
            // before anything runs.
            if (options == null)
                return SetupActionResult.Create(SetupResultLevel.Error, "Missing options");

            SetupGallery gallery = options.Gallery;
            if (gallery == null)
                return SetupActionResult.Create(SetupResultLevel.Error, "Missing gallery");

            string definition = ctx.Eval(Definition);

            if (ctx.Log.IsInfoEnabled)
                ctx.Log.Info(string.Format("Provisioning Definition {0} in web {1}", definition, ctx.Web.Url));


            SetupResult result = null;
            using(SetupDefinitionReader reader = gallery.GetSetupReader(definition))
            {
                if (reader == null)
                    return SetupActionResult.Create(SetupResultLevel.Error, "Missing definition {0}", definition);

                IDictionary props = new Dictionary<string, string>();
                foreach (KeyValuePair<string, object> prop in this.properties)
                {
                    string key = prop.Key;
                    // Each stored value is converted to a string through the context before being
                    // passed on.
                    string val = BrineRia.SharePointExtensions.Provisioning.Utilities.CommonUtility.GetValue<string>(ctx, prop.Value);
                    props.Add(key, val);
                }

                // The nested run gets its own context built from the current web.
                SharePointContext spCtx = SharePointContext.CreateContext(ctx.Web);
                SetupDefinition setup = reader.Read();
                result = SetupProvisioner.Execute(spCtx, setup, options, props);
            }

            // A nested run that returns no result is reported as Info.
            return SetupActionResult.Create(result != null ? result.Level : SetupResultLevel.Info);
        }

        void BrineRia.SharePointExtensions.Provisioning.Engine.IDynamicProperties.SetValue(string key, object val)
        {
            // Repeated keys overwrite earlier values, so the last assignment wins.
            properties[key] = val;
        }
    }
}
