/*
 * Runs a set of child actions once for each list that a subclass selects. ExecuteLoop gets the
 * lists from GetLists and gives each list its own child context. It merges the per-list results
 * into one, and records failures as error results instead of letting them escape. The "LoopLists"
 * action selects lists on the current web by hidden state, system status, template type and an
 * optional condition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Conditions;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    public abstract class LoopListsSetupAction : CompositeSetupAction
    {
        /// <summary>
        /// May return null, which is logged and yields a null result.
        /// </summary>
        protected abstract IEnumerable<SPList> GetLists(SetupContext ctx);

        internal LoopListsSetupAction(string name)
            : base (name)
        { }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPWeb web = ctx.Web;

            SetupActionResult combinedResult = null;

            IEnumerable<SPList> lists = null;

            // If collecting the lists fails, the action returns only an error result and no child
            // action runs.
            try
            {
                lists = GetLists(ctx);
            }
            catch (Exception ex)
            {
                ctx.Log.Error(string.Format("Failed to get lists in action {0}", ActionName), ex);

                return SetupActionResult.CreateError(ex.Message);
            }

            if (lists != null)
            {
                int listcount = 0;

                // One try wraps the whole loop, so an exception while enumerating or processing
                // stops the remaining lists; the error is merged with the results gathered so far.
                try
                {
                    foreach (SPList list in lists)
                    {
                        listcount++;

                        // Combine starts from null, so the first list's result seeds the combined
                        // value.
                        combinedResult = SetupActionResult.Combine(combinedResult, RunForList(ctx, list));
                    }
                }
                catch (Exception ex)
                {
                    // Record any exception in the result, but continue with provision
                    combinedResult = SetupActionResult.Combine(combinedResult, SetupActionResult.CreateError(ex.Message));
                }
            }
            else
            {
                ctx.Log.Info(string.Format("No Lists in {0} found", ActionName));
            }

            // Null when the selection was null or empty.
            return combinedResult;
        }

        /// <summary>
        /// Runs all child actions with a new context whose object is the given list.
        /// </summary>
        private SetupActionResult RunForList(SetupContext ctx, SPList list)
        {
            if (ctx.Log.IsInfoEnabled)
            {
                ctx.Log.Info(string.Format("Run for list '{0}' ... ", list.Title));
            }

            SetupActionResult combinedResult = null;

            Guid listId = list.ID;

            string listTitle = list.Title;

            SetupContext c = null;

            try
            {
                c = new SetupContext(ctx, null, list);

                combinedResult = ExecuteSubactions(c);
            }
            catch (ObjectDeletedScanException)
            {
                // list was remove by provisioning.
            }

            return combinedResult;
        }
    }

    [SetupAction("LoopLists")]
    public sealed class GenericLoopListsSetupAction : LoopListsSetupAction
    {
        public GenericLoopListsSetupAction()
            : base("LoopLists")
        { }

        /// <summary>
        /// A non-zero value takes precedence over Template.
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        public int ListType { get; set; }

        [System.ComponentModel.Browsable(true)]
        public string Template { get; set; }

        /// <summary>
        /// False by default, so hidden lists are skipped unless this is set.
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        public bool IncludeHidden { get; set; }

        [System.ComponentModel.Browsable(true)]
        public bool IncludeSystem { get; set; }

        /// <summary>
        /// Optional condition checked per list; null includes every list that passes the other
        /// filters.
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        public ICondition IncludeList { get; set; }

        protected override IEnumerable<SPList> GetLists(SetupContext ctx)
        {
            SPWeb web = ctx.Web;

            List<SPList> lists = new List<SPList>();

            int listTemplate = ListType;

            // Same parsing as list creation, except that no ListType and no Template give -1,
            // meaning any template. For example, Template "Posts" only matches blog post lists,
            // and an unparseable Template throws before any list is examined.
            if (listTemplate == 0)
            {
                if (!string.IsNullOrEmpty(Template))
                {
                    SPListTemplateType templateType;

                    if (Enum.TryParse(Template, true, out templateType))
                    {
                        listTemplate = (int)templateType;
                    }
                    else
                    {
                        listTemplate = int.Parse(Template.Trim());
                    }
                }
                else
                {
                    listTemplate = -1;
                }
            }

            bool includeHidden = IncludeHidden;
            bool includeSystem = IncludeSystem;

            // Filters run in a fixed order: hidden, system, template, then the condition, so the
            // condition is evaluated only for lists that passed the other three.
            foreach (SPList list in web.Lists)
            {
                if (!includeHidden && list.Hidden)
                {
                    continue;
                }

                if (!includeSystem && ListUtility.IsSystemList(list))
                {
                    continue;
                }

                if (listTemplate != -1 && (int)list.BaseTemplate != listTemplate)
                {
                    continue;
                }

                if (!IsIncluded(ctx, list))
                {
                    continue;
                }

                lists.Add(list);
            }

            // The count is built only when debug logging is enabled, which avoids formatting it
            // otherwise.
            if (ctx.Log.IsDebugEnabled)
            {
                ctx.Log.Debug(string.Format("Found {0} lists to loop", lists.Count));
            }

            return lists;
        }

        private bool IsIncluded(SetupContext ctx, SPList list)
        {
            if (IncludeList == null)
            {
                return true;
            }

            // The condition sees the candidate list as its context object, the same way the child
            // actions later will.
            SetupContext c = new SetupContext(ctx, null, list);

            return c.Check(IncludeList);
        }
    }
}
