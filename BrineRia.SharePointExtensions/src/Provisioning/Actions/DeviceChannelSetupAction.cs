/*
 * Provisions device channels: one action locates the channels list on the root web, and an item
 * action finds or creates a channel in that list by its alias. CompositeItemSetupAction drives
 * item work in a fixed order: the subclass finds or creates the item and fills its fields, child
 * actions run against it, then, if anything changed or the item is new, moderation approval is set
 * and the item is saved. Field changes are made in memory by FindItemOrCreate and are only
 * persisted by UpdateItem at the end of ExecuteLoop.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Utilities;


namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Channel list handled as a generic list under the web's DeviceChannels URL, and only on the
    /// root web.
    /// </summary>
    [SetupAction("DeviceChannelsList")]
    public sealed class DeviceChannelListSetupAction : CatalogListSetupAction
    {
        private const string StandardUrl = "DeviceChannels";


        public DeviceChannelListSetupAction()
            : base("DeviceChannelsList")
        {
        }

        protected override bool IsRootWebOnly(SetupContext ctx)
        {
            return true;
        }

        protected override SPListTemplateType GetCatalogType(SetupContext ctx)
        {
            return SPListTemplateType.GenericList;
        }

        protected override string GetListUrl(SetupContext ctx)
        {
            return StandardUrl;
        }
    }

    /// <summary>
    /// Base for actions that work on a single list item; subclasses only locate or create the item
    /// and set its values, while this class runs child actions, approves and saves.
    /// </summary>
    public abstract class CompositeItemSetupAction : CompositeSetupAction
    {
        internal CompositeItemSetupAction() { }

        protected CompositeItemSetupAction(string name)
            : base(name)
        {
        }

        /// <summary>
        /// Conditions choosing how the item is saved and whether it is approved; each is evaluated
        /// through the context at save time together with a fallback value.
        /// </summary>
        public ICondition OverwriteVersion { get; set; }
        public ICondition SystemUpdate { get; set; }
        public ICondition Approve { get; set; }
        public SetupProperty ApproveComment { get; set; }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SetupActionResult result = null;

            SPListItem item;
            result = FindItemOrCreate(ctx, out item);
            // No item means the subclass could not pick one, for example because of an empty key
            // or duplicates; its own result is returned, or Ignored when it gave none.
            if (item == null)
            {
                ctx.Log.Info(string.Format("No item found or created. "));
                return result ?? SetupActionResult.Create(SetupResultLevel.Ignored);
            }
            if (!IsEmpty)
            {
                ctx.Log.Debug(string.Format("Execute actions for item {0}", item.ID));
                result = SetupActionResult.Combine(result, ExecuteSubactionsForObject(ctx, item));
                // A new item has ID 0 until it is first saved, so it is always saved even if no
                // field reported a change.
                if (SetupActionResult.HasChanges(result) || item.ID == 0)
                {
                    result = SetupActionResult.Combine(result, SetModerationStatus(ctx, item));
                    result = SetupActionResult.Combine(result, UpdateItem(ctx, item, false));
                }
            }
            else if (SetupActionResult.HasChanges(result) || item.ID == 0)
            {
                result = SetupActionResult.Combine(result, SetModerationStatus(ctx, item));
                result = SetupActionResult.Combine(result, UpdateItem(ctx, item, false));
            }
            return result;
        }

        /// <summary>
        /// Approval is only set on lists with content approval enabled and when Approve evaluates
        /// true, with false as its fallback; it must run before UpdateItem because it only changes
        /// the in-memory item.
        /// </summary>
        private SetupActionResult SetModerationStatus(SetupContext ctx, SPListItem item)
        {
            if (!item.ParentList.EnableModeration)
                return null;
            bool approve = ctx.Check(Approve, false);
            if (!approve)
                return null;
            string comment = ctx.Eval(ApproveComment);
            item.ModerationInformation.Status = SPModerationStatusType.Approved;
            item.ModerationInformation.Comment = comment;
            return SetupActionResult.Create(true);
        }

        private SetupActionResult UpdateItem(SetupContext ctx, SPListItem item, bool systemUpdateDefault)
        {
            SetupActionResult result;
            bool systemUpdate = ctx.Check(SystemUpdate, systemUpdateDefault);
            // OverwriteVersion falls back to the SystemUpdate value. Example: SystemUpdate true
            // and OverwriteVersion unset gives SystemUpdate(false), saving without a new version;
            // both unset gives a plain Update().
            bool overwriteVersion = ctx.Check(OverwriteVersion, systemUpdate);

            try
            {
                // SystemUpdate's argument says whether to increment the item version, so it is the
                // inverse of overwriteVersion.
                if (systemUpdate)
                    item.SystemUpdate(!overwriteVersion);
                else if (overwriteVersion)
                    item.UpdateOverwriteVersion();
                else
                    item.Update();
                result = SetupActionResult.Create(true);
            }
            catch (Exception)
            {
                // Any save exception becomes an error result instead of propagating, so the
                // combined result in ExecuteLoop carries the failure.
                result = SetupActionResult.CreateError("Failed to update item");
            }
            return result;
        }


        protected abstract SetupActionResult FindItemOrCreate(SetupContext ctx, out SPListItem item);
    }

    [SetupAction("DeviceChannel")]
    public sealed class DeviceChannelSetupAction : CompositeItemSetupAction
    {
        /// <summary>
        /// Field ids of the device channel list; Title maps to the built-in title field.
        /// </summary>
        private class DeviceChannelFields
        {
            internal static Guid Title { get { return SPBuiltInFieldId.Title; } }
            internal static Guid ChannelIsActive { get { return new Guid("0C7CD3AA-A457-41B3-A76C-4AC09841A330"); } }
            internal static Guid ChannelAlias { get { return new Guid("B5A4E101-ED09-42BB-B6AD-F1AC2D31A8B8"); } }
            internal static Guid ChannelDescription { get { return new Guid("5E05A24C-35A3-4AB6-B68F-41A85D1892F9"); } }
            internal static Guid ChannelName { get { return new Guid("6E04D512-7A71-42EB-8F7E-F3FD88EB7A1D"); } }
            internal static Guid ChannelPriority { get { return new Guid("F0D93C70-7D82-44C1-8F9C-B51312D30319"); } }
            internal static Guid UserAgentSubstrings { get { return new Guid("BC23A71F-2D3A-4B37-91E9-05FFBBF4BB77"); } }
        }

        private const string MobileChannelViewFields = "<FieldRef Name='Created'/><FieldRef Name='ID'/><FieldRef Name='UniqueId'/><FieldRef Name='Title'/><FieldRef Name='ChannelAlias'/><FieldRef Name='ChannelDescription'/><FieldRef Name='ChannelIsActive'/><FieldRef Name='UserAgentSubstrings'/><FieldRef Name='ChannelPriority'/>";

        public DeviceChannelSetupAction()
            : base("DeviceChannel")
        {
        }

        [SetupProperty(true), Browsable(true)]
        public SetupProperty Title { get; set; }

        [SetupProperty(true), Browsable(true)]
        public SetupProperty Alias { get; set; }

        [Browsable(true), SetupProperty(false)]
        public SetupProperty Description { get; set; }

        [Browsable(true), SetupProperty(false)]
        public SetupProperty UserAgents { get; set; }

        [Browsable(true), SetupProperty(true)]
        public ICondition IsActive { get; set; }

        /// <summary>
        /// Looks up the channel by alias in the list from the context; the alias is the identity
        /// key and is only written on new items, while the other fields are written on every run.
        /// </summary>
        protected override SetupActionResult FindItemOrCreate(SetupContext ctx, out SPListItem item)
        {
            SPList list = ctx.GetSubobject<SPList>();
            item = null;
            string aliasVal = ctx.Eval(Alias);
            // Without an alias no lookup happens and item stays null, so ExecuteLoop returns this
            // warning.
            if (string.IsNullOrEmpty(aliasVal))
                return SetupActionResult.CreateWarning("No alias for device channel");

            Microsoft.SharePoint.SPQuery spQuery = new Microsoft.SharePoint.SPQuery();
            CamlQuery query = CamlQuery.NewQuery(list);
            // The single alias comparison is wrapped in an Or group and matched against the field
            // as Text.
            CamlQuery.ICamlNestedExpression ors = query.Ors();
            ors.Add(query.Eq(query.FieldRef(DeviceChannelFields.ChannelAlias, "Text"), aliasVal));
            query.Where(ors);
            spQuery.Query = query.Xml;
            ctx.Log.Debug(string.Format("Search for device channel alias {0}. {1}", aliasVal, spQuery.Query));
            // Two rows suffice to tell a unique match from duplicates; the recursive scope
            // includes items inside folders.
            spQuery.RowLimit = 2;
            spQuery.ViewAttributes = "Scope='Recursive'";
            SPListItemCollection items = list.GetItems(spQuery);
            // With duplicates the item stays null and null is returned, so ExecuteLoop reports
            // Ignored and nothing is changed.
            if (items.Count > 1)
            {
                ctx.Log.Info(string.Format("More than 1 item with title {0} found", aliasVal));
                return null;
            }
            if (items.Count == 1)
                item = items[0];

            bool changed = false;
            if (item == null)
            {
                // The new item is not saved here; its ID of 0 makes ExecuteLoop save it.
                item = list.Items.Add();
                item[DeviceChannelFields.ChannelAlias] = aliasVal;
                changed = true;
                ctx.Log.Info(string.Format("Created new device channel with alias {0}", aliasVal));
            }
            else
            {
                ctx.Log.Info(string.Format("Updating device channel {1} with alias {0}", aliasVal, item.ID));
            }
            // Each UpdateField result is OR-ed in, so one changed field marks the whole item as
            // changed.
            changed |= ItemUtilityEx.UpdateField(ctx, item, DeviceChannelFields.Title, Title);
            changed |= ItemUtilityEx.UpdateField(ctx, item, DeviceChannelFields.ChannelDescription, Description);
            changed |= ItemUtilityEx.UpdateField(ctx, item, DeviceChannelFields.UserAgentSubstrings, UserAgents);
            // IsActive is only written when a condition is set, leaving an existing value
            // untouched otherwise.
            if (IsActive != null)
                changed |= ItemUtilityEx.UpdateField(ctx, item, DeviceChannelFields.ChannelIsActive, ConditionUtility.Check(IsActive, ctx));
            return SetupActionResult.Create(changed);
        }
    }
}
