/*
 * Deletes one field, found by Id or else by evaluated Name. It searches the current list's field
 * collection or, when no list is in context, the web's own fields. A field that cannot be found
 * gives a NoChange result rather than an error. A deletion gives a changed result and an info log
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("Field-Remove")]
    public sealed class RemoveFieldSetupAction : SetupAction
    {

        public RemoveFieldSetupAction()
            : base("Field-Remove")
        {

        }

        public Guid Id { get; set; }

        public SetupProperty Name { get; set; }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPFieldCollection c = GetFields(ctx);
            return ProcessRemoveField(ctx, c);

        }

        /// <summary>
        /// The list subobject wins over the web, so a web-level field with the same name is not
        /// touched while a list is in context.
        /// </summary>
        private SPFieldCollection GetFields(SetupContext ctx)
        {
            SPList list = ctx.GetSubobject<SPList>();
            return list != null ? list.Fields : ctx.Web.Fields;
        }

        /// <summary>
        /// Always allows the deletion and reports no change of its own. ProcessRemoveField then
        /// sets the change flag itself after deleting.
        /// </summary>
        protected bool BeforeRemoveField(SetupContext ctx, SPField field, out bool changed)
        {
            changed = false;
            return true;
        }

        SetupActionResult ProcessRemoveField(SetupContext ctx, SPFieldCollection fields)
        {
            string listName = fields.List != null ? fields.List.Title : ctx.Web.Title;
            SPWeb web = ctx.Web;

            SPField listfield = TryGetField(ctx, fields);
            
            // Having nothing to delete counts as no change, so a second run after a successful one
            // returns NoChange instead of failing.
            if (listfield == null)
            {
                return SetupActionResult.Create(SetupResultLevel.NoChange);
            }

            bool changed;
            // Deletion goes by the internal name of the field found above, whichever key found it.
            if(BeforeRemoveField(ctx, listfield, out changed))
            {
                // Delete field
                fields.Delete(listfield.InternalName);
                changed = true;

                if (ctx.Log.IsInfoEnabled)
                {
                    ctx.Log.Info($"Deleted field [{listfield.InternalName}] from {listName} in the web [{web.Url}].");
                }
            }

            return SetupActionResult.Create(changed);

        }

        /// <summary>
        /// A non-empty Id takes precedence, and Name is then used only in the log text. Lookup
        /// exceptions are swallowed, so a missing field yields null. With neither Id nor Name set,
        /// the method returns null without logging.
        /// </summary>
        protected SPField TryGetField(SetupContext ctx, SPFieldCollection fields)
        {
            string listName = fields.List != null ? fields.List.Title : "WEB";
            SPWeb web = ctx.Web;
            SPField field = null;

            if (!Id.Equals(Guid.Empty))
            {
                try
                {
                    field = fields[Id];
                }
                catch { }
                if (field == null)
                {
                    if (ctx.Log.IsDebugEnabled)
                    {
                        ctx.Log.Debug($"Field [{Name}] by ID [{Id}] not found in [{listName}].");
                    }
                    return null;

                }
            }
            else if (Name != null)
            {
                string n = ctx.Eval(Name);
                try
                {
                    field = fields.GetFieldByInternalName(n);
                }
                catch { }
                if (field == null)
                {
                    if (ctx.Log.IsWarnEnabled)
                    {
                        ctx.Log.Warn($"Field  [{n}] not found in {listName}.");
                    }
                    return null;
                }
            }

            return field;
        }

        /// <summary>
        /// Looks up a field in the web: by Id among AvailableFields, or by evaluated Name among the
        /// web's own Fields. It logs a warning and returns null when nothing is found.
        /// </summary>
        private SPField GetField(SetupContext ctx)
        {
            SPWeb web = ctx.Web;
            SPField candidate = null;

            if (!Id.Equals(Guid.Empty))
            {
                try
                {
                    candidate = web.AvailableFields[Id];
                }
                catch { }
                if (candidate == null)
                {
                    if (ctx.Log.IsWarnEnabled)
                    {
                        ctx.Log.Warn($"Field [{Name}] by ID [{Id}] not found in the web [{web.Url}].");
                    }
                    return null;
                }
            }
            else if (Name != null)
            {
                string n = ctx.Eval(Name);
                try
                {
                    candidate = web.Fields.GetFieldByInternalName(n);
                }
                catch { }
                if (candidate == null)
                {
                    if (ctx.Log.IsWarnEnabled)
                    {
                        ctx.Log.Warn($"Field [{n}] not found in the web [{web.Url}].");
                    }
                    return null;
                }
            }

            return candidate;
        }

    }
}
