/*
 * Writes custom properties of the field in the context from key/value pairs collected through
 * IDynamicProperties, or runs nested actions instead. Each configured key is evaluated, compared
 * with the field's current custom property and written only when the two differ. The written pairs
 * are joined into the result text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using System.Diagnostics;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Configuration of custom field properties.
    /// </summary>
    [SetupAction("Field-Properties")]
    public class FieldPropertiesSetupAction : CompositeSetupAction, IDynamicProperties
    {

        /// <summary>
        /// Filled by IDynamicProperties.SetValue; a key given twice keeps only its last value.
        /// </summary>
        private Dictionary<string, Object> properties = new Dictionary<string, Object>();

        /// <summary>
        /// Initializes a new instance of the <see cref="FieldPropertiesSetupAction" /> class.
        /// </summary>
        public FieldPropertiesSetupAction()
            : base("Field-Properties")
        {
        }

        /// <summary>
        /// Gets a value indicating whether this instance requires sub actions.
        /// </summary>
        /// <value>The require actions.</value>
        protected override bool RequiresActions
        {
            // Nested actions are demanded only when no custom property was configured.
            get { return properties.Count == 0; }
        }

        /// <summary>
        /// Ausführung der Aktion
        /// </summary>
        /// <param name="ctx">Kontext</param>
        /// <returns>Ergebnis</returns>
        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            // Property mode runs only when IsEmpty is true; otherwise the nested actions run and
            // the properties are not applied in this call.
            if (IsEmpty)
            {
                return this.ExecuteProperties(ctx);
            }
            return this.ExecuteSubactions(ctx);
        }

        private SetupActionResult ExecuteProperties(SetupContext ctx)
        {
            var field = ctx.GetSubobject<SPField>();
            if (field == null)
            {
                return SetupActionResult.Ignored;
            }
            StringBuilder results = new StringBuilder();
            bool changed = false;
            if (properties != null && properties.Count > 0) { 
                foreach(var pkv in properties)
                {
                    if (ctx.Log.IsDebugEnabled)
                    {
                        ctx.Log.Debug(String.Format("Changing custom property {1} of {0} ..", field.Title, pkv.Key));
                    }
                    var oldVal = field.GetCustomProperty(pkv.Key);
                    var newVal = Utilities.CommonUtility.GetValue(ctx, pkv.Value);
                    // object.Equals handles null on either side; an unchanged value leaves both
                    // the field and the result text untouched.
                    if (!object.Equals(oldVal, newVal))
                    {
                        field.SetCustomProperty(pkv.Key, newVal);
                        // Example: keys A and B changed to 1 and x give the result text A=1;B=x;.
                        results.AppendFormat("{0}={1};", pkv.Key, newVal);
                        changed = true;
                    }
                }
            }else if(ctx.Log.IsWarnEnabled)
            {
                ctx.Log.Warn(String.Format("Empty custom properties for field {0}", field.Title));
            }

            return SetupActionResult.Create(changed, results.ToString());
        }

        void IDynamicProperties.SetValue(string key, object val)
        {
            this.properties[key] = val;
        }
    }
}
