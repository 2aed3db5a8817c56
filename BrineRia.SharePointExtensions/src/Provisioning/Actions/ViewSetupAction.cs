/*
 * Creates or brings up to date one view of the list held in the setup context, then runs child
 * actions against that view. ExecuteLoop looks the view up first by title and then by URL leaf
 * name, and creates it when neither matches. Otherwise it updates fields, query and settings in
 * place, saving only when something differed. Subclasses shape the view through four hooks (view
 * fields, query, extra configuration and a final patch), which the base leaves empty.
 * CoreViewSetupAction fills the first three from evaluated SetupProperty values.
 */
using System;
using System.ComponentModel;
using System.Collections.Specialized;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using System.Collections.Generic;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    public abstract class ViewSetupAction : CompositeSetupAction
    {
        protected ViewSetupAction(string name)
            : base(name)
        {
        }

        public SetupProperty Url { get; set; }
        public string ViewBaseId { get; set; }
        public string ViewType { get; set; }
        public SetupProperty Title { get; set; }
        /// <summary>
        /// Scope is not nullable, so UpdateViewSettings always applies it, including the enum's
        /// default value when the setting was never given.
        /// </summary>
        public SPViewScope Scope { get; set; }
        /// <summary>
        /// A RowLimit of 0 means not set: creation uses 30, and updates leave the existing limit.
        /// </summary>
        public uint RowLimit { get; set; }
        public bool? Paged { get; set; }
        public bool? Hidden { get; set; }
        public bool? Tabular { get; set; }
        public string ViewData { get; set; }
        public string ToolbarType { get; set; }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            var list = ctx.GetSubobject<SPList>();

            SetupActionResult res = null;

            // TryGetView returns null when neither Title nor Url matches. If CreateView also
            // returns null, the whole action is Ignored.
            var view = TryGetView(ctx, list);

            if (view == null)
            {
                view = CreateView(ctx, list);
                if (view == null)
                {
                    return SetupActionResult.Ignored;
                }
                // Only creation sets res here. UpdateView returns nothing, so for an existing view
                // res stays null until it is combined below.
                res = SetupActionResult.Create(true, string.Format("Created view {1} in list {0}", list.Title, view.Title));
                ctx.Log.Info(res.Message);
            }
            else
            {
                UpdateView(ctx, view);
            }

            res = SetupActionResult.Combine(res, PatchViewSettings(ctx, view));

            // Child actions run with the view as their object. view.Update is called again only
            // when they report changes, to persist what they set.
            var subres = ExecuteSubactionsForObject(ctx, view);
            if (SetupActionResult.HasChanges(subres))
            {
                view.Update();
                res = SetupActionResult.Combine(res, subres);
            }
            return res;
        }

        protected virtual SPView CreateView(SetupContext ctx, SPList list)
        {
            var viewfields = GetViewFields(ctx);
            var query = GetQuery(ctx);
            string title = null;
            // Url takes priority over Title as the name passed to view creation.
            // UpdateViewSettings then applies Title, so a view made with Url "MyView" and Title
            // "My View" ends up titled "My View".
            if (Url != null)
            {
                title = ctx.Eval(Url);
            }
            else
            {
                title = ctx.Eval(Title);
            }

            SPViewCollection.SPViewType viewType = SPViewCollection.SPViewType.Html;
            if (ViewType != null)
            {
                // ViewType is parsed case-insensitively as an SPViewType, and an unknown name
                // throws. Without it the view is created as Html.
                viewType = (SPViewCollection.SPViewType)Enum.Parse(typeof(SPViewCollection.SPViewType), ViewType, true);
            }

            // Create view
            ctx.Log.Debug(string.Format("Creating view {0} ...", title));
            var paged = Paged.GetValueOrDefault(true);
            var rowlimit = RowLimit;
            // RowLimit is unsigned, so this test only catches 0, which becomes 30. Paged defaults
            // to true.
            if (rowlimit <= 0)
            {
                rowlimit = 30;
            }
            var view = Utilities.ViewUtilityEx.AddViewWithBaseViewId(
                list,
                title,
                viewfields,
                query,
                rowlimit,
                paged,
                false,
                viewType,
                ViewBaseId);

            // Update view
            var viewUpdated = UpdateViewSettings(ctx, view);
            // Settings and subclass configuration are applied after creation and saved with a
            // single Update, only when either of them changed something.
            viewUpdated |= UpdateViewConfiguration(ctx, view);

            if (viewUpdated)
            {
                view.Update();
                ctx.Log.Info(string.Format("Updated new view {0}", view.Title));
            }
            return view;
        }

        protected virtual void UpdateView(SetupContext ctx, SPView view)
        {
            var viewUpdated = false;

            var viewfields = GetViewFields(ctx);

            // A null field list, which is the base default, leaves the view's columns untouched.
            if (viewfields != null)
            {
                var viewfields2 = view.ViewFields;
                if (!Utilities.ViewUtilityEx.CompareViewFields(viewfields2, viewfields))
                {
                    if (ctx.Log.IsDebugEnabled) ctx.Log.Debug("View Fields are different");
                    // When the field sets differ, the whole collection is cleared and rebuilt in
                    // the given order instead of adding or removing single fields.
                    viewfields2.DeleteAll();
                    for (int i = 0; i < viewfields.Count; i++)
                    {
                        viewfields2.Add(viewfields[i]);
                    }
                    viewUpdated = true;
                }
            }

            // A null query is treated as empty, so with the base GetQuery an existing query is
            // cleared. The comparison ignores case.
            var query = GetQuery(ctx) ?? String.Empty;
            if (!String.Equals(view.Query, query, StringComparison.OrdinalIgnoreCase))
            {
                view.Query = query;
                viewUpdated = true;
            }

            viewUpdated |= UpdateViewSettings(ctx, view);
            viewUpdated |= UpdateViewConfiguration(ctx, view);


            if (viewUpdated)
            {
                view.Update();
                ctx.Log.Info(string.Format("Updated view {0}", view.Title));
            }
        }
        private bool UpdateViewSettings(SetupContext ctx, SPView view)
        {
            bool isDirty = false;

            if (Title != null)
            {
                string title = ctx.Eval(Title);

                // The comparison and assignment run through CultureUtilityEx.RunWithWebCulture,
                // and the lambda sets the captured isDirty.
                BrineRia.SharePointExtensions.Provisioning.Utilities.CultureUtilityEx.RunWithWebCulture(ctx, () =>
                {
                    if (!string.Equals(view.Title, title))
                    {
                        view.Title = title;
                        isDirty = true;
                    }
                });
            }

            if (Paged != null)
            {
                var paged = Paged.Value;
                if (view.Paged != paged)
                {
                    view.Paged = paged;
                    isDirty = true;
                }
            }

            // Here 0 means keep the view's current row limit.
            if (this.RowLimit > 0 && view.RowLimit != this.RowLimit)
            {
                view.RowLimit = this.RowLimit;
                isDirty = true;
            }

            if (this.Hidden != null)
            {
                var hidden = this.Hidden.Value;
                if (view.Hidden != hidden)
                {
                    view.Hidden = hidden;
                    isDirty = true;
                }
            }

            if (this.Tabular != null)
            {
                if (view.TabularView != this.Tabular.Value)
                {
                    view.TabularView = this.Tabular.Value;
                    isDirty = true;
                }
            }

            if(view.Scope != this.Scope)
            {
                view.Scope = this.Scope;
                isDirty = true;
            }

            // A null or empty ViewData leaves the view's value alone. A non-empty one is compared
            // ordinally before it is set.
            if (!string.IsNullOrEmpty(this.ViewData))
            {
                if (!string.Equals(view.ViewData, ViewData))
                {
                    view.ViewData = ViewData;
                    isDirty = true;
                }
            }

            return isDirty;
        }

        /// <summary>
        /// Each hook defaults to a no-op: null fields, null query, no configuration change and no
        /// patch result.
        /// </summary>
        protected virtual StringCollection GetViewFields(SetupContext ctx)
        {
            return null;
        }

        protected virtual string GetQuery(SetupContext ctx)
        {
            return null;
        }

        protected virtual bool UpdateViewConfiguration(SetupContext ctx, SPView view)
        {
            return false;
        }

        protected virtual SetupActionResult PatchViewSettings(SetupContext ctx, SPView view)
        {
            return null;
        }

        /// <summary>
        /// The Views indexer throws when no view has that title. The exception is swallowed so that
        /// the lookup falls through to Url matching.
        /// </summary>
        protected virtual SPView TryGetView(SetupContext ctx, SPList list)
        {
            SPView view = null;

            if (this.Title != null)
            {
                var title = ctx.Eval(this.Title);
                try
                {
                    view = list.Views[title];
                }
                catch (Exception)
                {
                }
            }

            // Compare url file name (no extension)
            if (view == null && this.Url != null)
            {
                var url = ctx.Eval(this.Url);
                foreach (SPView v in list.Views)
                {
                    // Matches by file name without extension, ignoring case: a view at
                    // Lists/Tasks/MyView.aspx matches Url "myview".
                    var name = System.IO.Path.GetFileNameWithoutExtension(BrineRia.Common.Utils.UrlUtility.GetLeafName(v.Url));
                    if (String.Equals(name, url, StringComparison.OrdinalIgnoreCase))
                    {
                        view = v;
                        break;
                    }
                }
            }

            return view;
        }
    }

    /// <summary>
    /// Supplies the query, view fields and view data from SetupProperty values evaluated through
    /// the context.
    /// </summary>
    public abstract class CoreViewSetupAction : ViewSetupAction
    {
        protected CoreViewSetupAction(string name)
            : base(name)
        {
        }

        [Browsable(true)]
        public SetupProperty Query { get; set; }
        /// <summary>
        /// This ViewData is a separate member from the base class's string ViewData.
        /// UpdateViewSettings reads the base one, while UpdateViewConfiguration below evaluates
        /// this one.
        /// </summary>
        [Browsable(true)]
        public SetupProperty ViewData { get; set; }
        [Browsable(true)]
        public SetupProperty ViewFields { get; set; }

        protected override string GetQuery(SetupContext ctx)
        {
            return ctx.Eval(this.Query);
        }

        protected override StringCollection GetViewFields(SetupContext ctx)
        {
            if (ViewFields == null)
                return null;

            var fields = SetupProperty.GetValueAsStringCollection(ViewFields, ctx);

            // filter out null or empty fields
            var viewFields = new StringCollection();
            // When ViewFields is set the result is never null, even if every entry is blank, so
            // UpdateView still compares against it and may replace the view's columns with it.
            if (fields != null)
            {
                foreach (var field in fields)
                {
                    if (!String.IsNullOrEmpty(field))
                    {
                        viewFields.Add(field);
                    }
                }
            }
            return viewFields;
        }

        protected override bool UpdateViewConfiguration(SetupContext ctx, SPView view)
        {
            // Keeps the base result and adds the ViewData change to it.
            var viewUpdated = base.UpdateViewConfiguration(ctx, view);

            if (ViewData != null)
            {
                var viewData = ctx.Eval(ViewData);
                // The strings are compared with != (ordinal, case-sensitive), so a difference in
                // case alone rewrites ViewData.
                if (view.ViewData != viewData)
                {
                    view.ViewData = viewData;
                    ctx.Log.Debug(string.Format("Updated View Data: {0}", viewData));
                    viewUpdated = true;
                }
            }

            return viewUpdated;
        }
    }
}
