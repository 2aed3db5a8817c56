/*
 * Sets one key in the property bag of a list's root folder from evaluated Key and Value
 * properties. A missing key is always added, even with a null value, and an existing one is
 * replaced only when object.Equals reports a difference. When the context carries an
 * UpdateByParent value, as ListProperties provides for its children, the change is flagged there
 * and the save is left to the parent; otherwise the folder is saved here.
 */
using System;
using System.Collections;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using System.ComponentModel;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("ListProperty")]
    public class ListPropertySetupAction : SetupAction
    {
        public ListPropertySetupAction()
            : base("ListProperty")
        {
        }

        [Browsable(true)]
        public SetupProperty Key { get; set; }

        [Browsable(true)]
        public SetupProperty Value { get; set; }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPList list = ctx.GetSubobject<SPList>();
            AssertContextObject(ctx, list);

            SPFolder folder = list.RootFolder;

            Hashtable properties = folder.Properties;
            bool updateRequired = false;

            string key = ctx.Eval(Key);
            string value = ctx.Eval(Value);

            // The old value is compared as object, so a stored non-string value never equals the
            // evaluated string and is always replaced.
            if (properties.ContainsKey(key))
            {
                object ovalue = properties[key];
                if (!object.Equals(ovalue, value))
                {
                    properties[key] = value;
                    updateRequired = true;
                }
            }
            else
            {
                properties[key] = value;
                updateRequired = true;
            }

            if (updateRequired)
            {
                // A null UpdateByParent means no parent will save, so the folder is updated here.
                if (!ctx.UpdateByParent.HasValue)
                    folder.Update();
                else
                    ctx.UpdateByParent = true;
            }

            return SetupActionResult.Create(updateRequired);
        }
    }
}
