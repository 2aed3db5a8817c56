/*
 * Finds a list item by its title, or creates one, for item actions whose subclasses fill the
 * remaining fields. The list comes from the context, and the subclass's UpdateItemValues result is
 * adjusted so a newly created item always reports a change; saving is left to
 * CompositeItemSetupAction.
 */
using System.Linq;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    public abstract class TitleCompositeItemSetupAction : CompositeItemSetupAction
    {
        protected TitleCompositeItemSetupAction(string name)
            : base(name)
        {
        }

        public SetupProperty Title { get; set; }

        protected override SetupActionResult FindItemOrCreate(SetupContext ctx, out SPListItem item)
        {
            SPList list = ctx.GetSubobject<SPList>();
            // Without a Title property no lookup is made, so every run adds a new item.
            if (Title == null)
            {
                item = list.Items.Add();
                return UpdateItemValues(ctx, item, true);
            }
            item = null;
            string titleVal = ctx.Eval(Title);
            // An empty title leaves item null, so ExecuteLoop returns NoChange and nothing is
            // created.
            if (string.IsNullOrEmpty(titleVal))
                return SetupActionResult.NoChange;
            SPQuery query = new SPQuery();
            CamlQuery camlQuery = CamlQuery.NewQuery(list);
            CamlQuery.ICamlNestedExpression ors = camlQuery.Ors();
            if (!string.IsNullOrEmpty(titleVal))
                ors.Add(camlQuery.Eq("Title", titleVal));
            camlQuery.Where(ors);
            query.Query = camlQuery.Xml;
            query.RowLimit = 2;
            query.ViewAttributes = "Scope='Recursive'";
            SPListItemCollection items = list.GetItems(query);
            // Duplicate titles also leave item null and report NoChange, so neither match is
            // touched.
            if (items.Count > 1)
            {
                ctx.Log.Info(string.Format("More than 1 item with title {0} found", titleVal));
                return SetupActionResult.NoChange;
            }
            if (items.Count == 1)
                item = items[0];

            if (item == null)
            {
                item = list.Items.Add();
                item[SPBuiltInFieldId.Title] = titleVal;
                ctx.Log.Info(string.Format("Created new item with title {0}", titleVal));
                return UpdateItemValues(ctx, item, true);
            }
            return UpdateItemValues(ctx, item, false);
        }

        private SetupActionResult UpdateItemValues(SetupContext ctx, SPListItem item, bool created)
        {
            // A null or NoChange result from the subclass becomes a change when the item was
            // created; otherwise null becomes NoChange and any other result is kept as is.
            SetupActionResult bothResults = UpdateItemValues(ctx, item);
            if (bothResults == null)
                bothResults = created ? SetupActionResult.Create(true) : SetupActionResult.NoChange;
            else if (bothResults.Level == SetupResultLevel.NoChange)
            {
                if (created)
                    bothResults = SetupActionResult.Create(true);
            }
            return bothResults;
        }

        protected abstract SetupActionResult UpdateItemValues(SetupContext ctx, SPListItem item);
    }
}
