/*
 * Writes key/value pairs into the property bag of a list's root folder in one of two modes.
 * Without nested actions, the keys collected through IDynamicProperties.SetValue are evaluated,
 * compared with the bag, and written, with a summary of changes in the result. With nested
 * actions, the dictionary is ignored: the children run in a child context whose object is the root
 * folder and whose UpdateByParent is false, so children such as ListProperty mark a change instead
 * of saving. The folder is then saved once if any child did.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("ListProperties")]
    public class ListPropertiesSetupAction : CompositeSetupAction, IDynamicProperties
    {
        /// <summary>
        /// Raw values by key as set through IDynamicProperties; each is evaluated through
        /// CommonUtility.GetValue only when the action runs.
        /// </summary>
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public ListPropertiesSetupAction()
            : base("ListProperties")
        {
        }

        protected override bool RequiresActions
        {
            get
            {
                // True only when no dynamic property has been set.
                return properties.Count == 0;
            }
        }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPList list = ctx.GetSubobject<SPList>();
            AssertContextObject(ctx, list);
            // IsEmpty means there are no nested actions, so the dynamic properties are applied
            // instead.
            if (IsEmpty)
            {
                return ExecuteProperties(ctx, list);
            }
            return ExecuteSubactionsWithUpdate(ctx, list);
        }

        private SetupActionResult ExecuteProperties(SetupContext ctx, SPList list)
        {
            StringBuilder sbChanges = new StringBuilder();
            bool updateRequired = false;

            var pp = this.properties;
            if (pp != null && pp.Count > 0)
            {
                if (ctx.Log.IsDebugEnabled)
                    ctx.Log.Debug($"Checking {pp.Count} list properties for list {list.Title}");

                SPFolder folder = list.RootFolder;

                // This local bag shadows the field. An existing key is overwritten only when its
                // value differs, including with null; a missing key is added only for a non-null
                // value. Example: with "a"="1" in the bag and a value of "2", the bag gets "a"="2"
                // and the summary gains "a=2;".
                Hashtable properties = folder.Properties;
                foreach (var p in pp)
                {
                    string key = p.Key;
                    string value = CommonUtility.GetValue<string>(ctx, p.Value);
                    ctx.Log.Debug($"  list property: {key}={value}");

                    if (properties.ContainsKey(key))
                    {
                        string ovalue = (string)properties[key];
                        if (ovalue != value)
                        {
                            properties[p.Key] = value;
                            sbChanges.AppendFormat("{0}={1};", key, value);
                            updateRequired = true;
                        }
                    }
                    else if (value != null)
                    {
                        properties[p.Key] = value;
                        sbChanges.AppendFormat("{0}={1};", key, value);
                        updateRequired = true;
                    }
                }

                // One folder Update after the loop saves every changed key together.
                if (updateRequired) folder.Update();
            }
            return SetupActionResult.Create(updateRequired, sbChanges.ToString());
        }

        private SetupActionResult ExecuteSubactionsWithUpdate(SetupContext ctx, SPList list)
        {
            SPFolder folder = list.RootFolder;
            SetupContext ctx2 = new SetupContext(ctx, null, folder);
            // Setting false, rather than leaving null, tells children to report changes through
            // this flag instead of saving the folder themselves.
            ctx2.UpdateByParent = false;

            SetupActionResult result = ExecuteSubactions(ctx2);

            // Holds true when at least one child changed the bag.
            if (ctx2.UpdateByParent.Value)
            {
                folder.Update();
            }

            return result;
        }

        void IDynamicProperties.SetValue(string key, object val)
        {
            // A later value for the same key replaces the earlier one.
            this.properties[key] = val;
        }
    }
}
