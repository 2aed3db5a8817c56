/*
 * Applies content approval and required check-out settings to the list held in the setup context.
 * Each setting is written only when it was given and differs from the list's current value. All
 * changes are saved by one list update.
 */
using System.Xml.Schema;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("ListApproval")]
    public sealed class ListApprovalSetupAction : SetupAction
    {
        public ListApprovalSetupAction()
            : base("ListApproval")
        { }

        /// <summary>
        /// Null leaves the list's moderation setting as it is; only true or false is ever applied.
        /// </summary>
        public bool? EnableModeration { get; set; }

        public bool? ForceCheckout { get; set; }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPList list = ctx.GetSubobject<SPList>();

            bool changed = false;

            if (EnableModeration.HasValue)
            {
                if (list.EnableModeration != EnableModeration.Value)
                {
                    list.EnableModeration = EnableModeration.Value;
                    changed = true;
                    // The log line is written only when the value actually changes, so reruns with
                    // the same settings stay silent.
                    ctx.Log.Info(string.Format("Approval: {0}", EnableModeration));
                }
            }
            if (ForceCheckout.HasValue)
            {
                if (list.ForceCheckout != ForceCheckout.Value)
                {
                    list.ForceCheckout = ForceCheckout.Value;
                    changed = true;
                    ctx.Log.Info(string.Format("RequiresCheckout: {0}", ForceCheckout));
                }
            }

            // Both settings are saved by a single Update, and none is issued when nothing
            // differed.
            if (changed)
            {
                list.Update();
            }

            // No result object is returned, even when the list was changed.
            return null;
        }
    }

}
