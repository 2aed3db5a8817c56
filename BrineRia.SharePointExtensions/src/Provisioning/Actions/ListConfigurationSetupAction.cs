/*
 * Applies up to eight optional on/off settings to the list taken from the setup context, writing
 * only the settings that were given and that differ from the list's current value. Each setting
 * that is written is logged. The list is saved with a single Update at the end, and only if at
 * least one setting changed, so an action with no values, or with values that already match,
 * leaves the list unsaved.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("ListConfiguration")]
    public sealed class ListConfigurationSetupAction : SetupAction
    {
        public ListConfigurationSetupAction()
            : base("ListConfiguration")
        {
        }

        /// <summary>
        /// Each setting is nullable: null leaves the list's current value alone, while true or
        /// false forces that value.
        /// </summary>
        public bool? Hidden { get; set; }
        public bool? AllowEveryoneViewItems { get; set; }
        public bool? EnableFolderCreation { get; set; }
        public bool? EnableAttachments { get; set; }
        public bool? EnableThrottling { get; set; }
        public bool? EnablePeopleSelector { get; set; }
        public bool? ExcludeFromOfflineClient { get; set; }
        public bool? EnableAssignToEmail { get; set; }


        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPList list = ctx.GetSubobject<SPList>();
            // Becomes true once any setting is written, so that Update below runs at most once
            // however many settings change.
            bool changed = false;

            // Comparing before assigning means an already matching value is neither written nor
            // logged and does not force a save; the same pattern repeats for every setting below.
            if (AllowEveryoneViewItems.HasValue)
            {
                if (list.AllowEveryoneViewItems != AllowEveryoneViewItems.Value)
                {
                    list.AllowEveryoneViewItems = AllowEveryoneViewItems.Value;
                    changed = true;
                    // The nullable value prints as True or False in the log line, e.g.
                    // "AllowEveryoneViewItems: True".
                    ctx.Log.Info($"AllowEveryoneViewItems: {AllowEveryoneViewItems}");
                }
            }
            if (Hidden.HasValue)
            {
                if (list.Hidden != Hidden.Value)
                {
                    list.Hidden = Hidden.Value;
                    changed = true;
                    ctx.Log.Info($"Hidden: {Hidden}");
                }
            }
            if (EnableFolderCreation.HasValue)
            {
                if (list.EnableFolderCreation != EnableFolderCreation.Value)
                {
                    list.EnableFolderCreation = EnableFolderCreation.Value;
                    changed = true;
                    ctx.Log.Info($"EnableFolderCreation: {EnableFolderCreation}");
                }
            }
            if (EnableAssignToEmail.HasValue)
            {
                if (list.EnableAssignToEmail != EnableAssignToEmail.Value)
                {
                    list.EnableAssignToEmail = EnableAssignToEmail.Value;
                    changed = true;
                    ctx.Log.Info($"EnableAssignToEmail: {EnableAssignToEmail}");
                }
            }
            if (EnableAttachments.HasValue)
            {
                if (list.EnableAttachments != EnableAttachments.Value)
                {
                    list.EnableAttachments = EnableAttachments.Value;
                    changed = true;
                    ctx.Log.Info($"EnableAttachments: {EnableAttachments}");
                }
            }
            if (EnablePeopleSelector.HasValue)
            {
                if (list.EnablePeopleSelector != EnablePeopleSelector.Value)
                {
                    list.EnablePeopleSelector = EnablePeopleSelector.Value;
                    changed = true;
                    ctx.Log.Info($"EnablePeopleSelector: {EnablePeopleSelector}");
                }
            }
            if (EnableThrottling.HasValue)
            {
                if (list.EnableThrottling != EnableThrottling.Value)
                {
                    list.EnableThrottling = EnableThrottling.Value;
                    changed = true;
                    ctx.Log.Info($"EnableThrottling: {EnableThrottling}");
                }
            }
            if (ExcludeFromOfflineClient.HasValue)
            {
                if (list.ExcludeFromOfflineClient != ExcludeFromOfflineClient.Value)
                {
                    list.ExcludeFromOfflineClient = ExcludeFromOfflineClient.Value;
                    changed = true;
                    ctx.Log.Info($"ExcludeFromOfflineClient: {ExcludeFromOfflineClient}");
                }
            }
            // A single Update persists all of the assignments above together; when nothing
            // differed, no save is made.
            if (changed)
            {
                list.Update();
            }
            return null;
        }
    }
}
