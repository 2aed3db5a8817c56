/*
 * Defines provisioning actions that are looked up by the tag names in their SetupAction
 * attributes. One composite does no work of its own. One action stores a value, or the current
 * subobject, under an evaluated key in the context of a named scope. Two actions write field
 * values onto a list item: ItemValues collects any number of field/value pairs through
 * IDynamicProperties.SetValue, then sets them on the item found in the context and runs its
 * subactions. ItemValue evaluates a single field name and value against the context's subobject
 * item.
 */
using System.Collections.Generic;

using Microsoft.SharePoint;
using System.IO;

using BrineRia.SharePointExtensions.Provisioning.Engine;
using System.ComponentModel;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Utilities;


namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("Context-Actions")]
    public sealed class ContextParametersSetupAction : CompositeSetupAction
    {
        public ContextParametersSetupAction()
        {
        }


        /// <summary>
        /// Has no work of its own and returns null as its result.
        /// </summary>
        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            // Nothing to do
            return null;
        }

    }

    /// <summary>
    /// Stores a value under a key in the context of the given scope.
    /// </summary>
    /// <remarks>
    /// If no Value is set, stores the current Subobject.
    /// </remarks>
    [SetupAction("Context-Store")]
    public sealed class ContextSetupAction : SetupAction
    {
        public ContextSetupAction()
        {
        }

        string scope;

        /// <summary>
        /// Returns the scope where to save stored items.
        /// </summary>
        [Browsable(true)]
        public string Scope
        {
            get { return scope; }
            set { scope = value; }
        }

        SetupProperty key;

        /// <summary>
        /// Key is evaluated with ctx.Eval when the action runs. If the result is null or empty,
        /// nothing is stored and a warning is logged.
        /// </summary>
        [SetupProperty(true)]
        [Browsable(true)]
        public SetupProperty Key
        {
            get { return key; }
            set { key = value; }
        }

        SetupProperty value;

        /// <summary>
        /// Optional. When it is null, Execute stores the context's current Subobject instead of an
        /// evaluated value.
        /// </summary>
        [Browsable(true)]
        public SetupProperty Value
        {
            get { return this.value; }
            set { this.value = value; }
        }

        /// <summary>
        /// Resolves the target scope first, then the key, then the value. Failing to resolve the
        /// scope or the key logs a warning and returns null without throwing, so the provisioning
        /// run continues.
        /// </summary>
        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SetupContext target = ctx.GetScopeContext(Scope);
            if (target == null)
            {
                ctx.Log.Warn(string.Format("Target scope {0} not found.", Scope));
                return null;
            }
            string mappingKey = ctx.Eval(Key);
            if (string.IsNullOrEmpty(mappingKey))
            {
                ctx.Log.Warn(string.Format("No context key {0} defined.", Key));
                return null;
            }
            object subobject;
            if(Value != null)
            {
                subobject = SetupProperty.GetValue(Value, ctx);
            }
            else
            {
                subobject = ctx.Subobject;
            }
            // Writes into the resolved scope's context, which need not be ctx itself, so actions
            // running under that scope can read the value by the same key.
            target[mappingKey] = subobject;

            // The format arguments are out of order on purpose: {2} is the stored object, {1} the
            // key and {0} the scope.
            ctx.Log.Debug(string.Format("Stored {2} with key {1} in scope {0}", Scope, mappingKey, subobject));

            return null;
        }
    }

    [SetupAction("ItemValues")]
    public sealed class ItemValuesSetupAction : CompositeSetupAction, IDynamicProperties
    {

        /// <summary>
        /// Maps field names to raw values supplied as dynamic properties. The values stay
        /// unevaluated until SetProperties runs against a context.
        /// </summary>
        Dictionary<string, object> dict = new Dictionary<string, object>();

        public ItemValuesSetupAction()
        {
        }

        /// <summary>
        /// If the same field name is set twice, the later value replaces the earlier one.
        /// </summary>
        void IDynamicProperties.SetValue(string key, object val)
        {
            this.dict[key] = val;
        }

        /// <summary>
        /// Subactions are reported as required only when no field values were collected. This lets
        /// an ItemValues element that carries only field values stand without children.
        /// </summary>
        protected override bool RequiresActions
        {
            get { return dict.Count == 0; }
        }


        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPListItem item = ItemUtilityEx.GetItemInContext(ctx);
            // Field values are written before any subaction runs, and both results are merged into
            // one.
            return SetupActionResult.Combine(SetProperties(ctx, item), ExecuteSubactions(ctx));
        }


        /// <summary>
        /// Fields that TryGetField cannot find on the item are skipped with no log entry. Each
        /// stored value is evaluated against ctx just before it is written.
        /// </summary>
        private SetupActionResult SetProperties(SetupContext ctx, SPListItem item)
        {

            bool updated = false;
            foreach (KeyValuePair<string, object> pair in this.dict)
            {
                SPField field = ItemUtility.TryGetField(item, pair.Key);
                if (field != null)
                {
                    object existValue = item[field.Id];
                    object newValue = BrineRia.SharePointExtensions.Provisioning.Utilities.CommonUtility.GetValue(ctx, pair.Value);
                    if (newValue != existValue)
                    {
                        item[field.Id] = newValue;
                        // The |= keeps the result true once any field reports a change. For
                        // example, with three fields where only the second SetValue returns true,
                        // the final result is still true.
                        updated |= ItemUtilityEx.SetValue(item, field, newValue);
                    }

                }
            }
            return SetupActionResult.Create(updated);
        }

    }

    /// <summary>
    /// Provisions values in item.
    /// </summary>
    /// <example>
    /// <FileAction File="somedocument.doc">
    ///     <ItemValue Field="Field1"> Value for Field1 </ItemValue>
    ///     <ItemValue Field="Field2"> Value for Field2 </ItemValue>
    /// </FileAction>
    /// </example>
    [SetupAction("ItemValue")]
    [DefaultProperty("Value")]
    public sealed class ItemValueSetupAction : SetupAction
    {
        public ItemValueSetupAction()
        {
        }

        /// <summary>
        /// Name of the field to be provisioned
        /// </summary>
        /// <remarks>
        /// Required
        /// </remarks>
        public SetupProperty Field
        {
            get;
            set;
        }
        /// <summary>
        /// Value of the field to be provisioned
        /// </summary>
        /// <remarks>
        /// Required
        /// </remarks>
        public SetupProperty Value
        {
            get;
            set;
        }


        /// <summary>
        /// The item is the context's typed subobject. Unlike ItemValues, this action marks the
        /// result as updated whenever the new value differs from the old one, with no helper
        /// deciding that.
        /// </summary>
        protected override SetupActionResult Execute(SetupContext ctx)
        {
            bool updated = false;
            SPListItem item = ctx.GetSubobject<SPListItem>();
            string fieldName = ctx.Eval(Field);
            SPField field = ItemUtility.TryGetField(item, fieldName);
            if (field != null)
            {
                object existValue = item[field.Id];
                object newValue = SetupProperty.GetValue(Value, ctx);
                if (newValue != existValue)
                {
                    item[field.Id] = newValue;
                    updated = true;
                }
            }
            else
            {
                // A missing field is logged only at Debug level, and the result is created with
                // updated still false.
                ctx.Log.Debug(string.Format("Field {0} not found", fieldName));
            }
            return SetupActionResult.Create(updated);
        }

    }
}
