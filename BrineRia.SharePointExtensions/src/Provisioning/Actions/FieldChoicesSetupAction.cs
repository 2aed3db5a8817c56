/*
 * Sets the allowed values of a choice or multi-choice field to a configured list when they differ
 * from the current ones. IsRequired skips the action for any other subobject. Execute replaces the
 * field's Choices collection in place and calls no Update itself.
 */
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using Microsoft.SharePoint;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("Field-Choices")]
    [DefaultProperty(nameof(Choices))]
    public sealed class FieldChoicesSetupAction : DictionarySetupAction
    {

        public FieldChoicesSetupAction()
            : base("Field-Choices")
        {

        }
        
        [Browsable(true)]
        public SetupProperty Choices { get; set; }

        /// <summary>
        /// Runs only when the current subobject is an SPFieldChoice or SPFieldMultiChoice; for any
        /// other subobject the base check is never reached.
        /// </summary>
        protected override bool IsRequired(SetupContext ctx)
        {
            SPField field = ctx.GetSubobject<SPField>();
            if (field == null || !((field is SPFieldChoice) || (field is SPFieldMultiChoice)))
            {
                return false;
            }
            return base.IsRequired(ctx);
        }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPField field = ctx.GetSubobject<SPField>();

            bool changed = false;

            // A null list ends the action with a warning and a null result, and the field's
            // choices stay untouched.
            IList<string> values = SetupProperty.GetValueAsStringCollection(Choices, ctx);
            if (values == null)
            {
                ctx.Log.Warn("No choices defined");
                return null;
            }
            StringCollection options;
            if (field is SPFieldChoice)
            {
                options = ((SPFieldChoice)field).Choices;
            }
            else if(field is SPFieldMultiChoice)
            {
                options = ((SPFieldMultiChoice)field).Choices;
            }
            else
            {
                throw new SetupException("Wrong field type");
            }

            // Update choices
            changed = !CommonUtility.CompareStringList(options, values);

            // Clear then AddRange rebuilds the collection in the order of the configured values.
            // Nothing is written when CompareStringList reports the two lists as equal.
            if (changed)
            {
                ctx.Log.Info($"Update {values.Count} choices for field {field.Title}");
                options.Clear();
                options.AddRange(values.ToArray());
            }
                

            return SetupActionResult.Create(changed);
        }

    }
}
