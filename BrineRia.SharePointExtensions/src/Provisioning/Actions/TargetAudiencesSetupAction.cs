/*
 * Edits the target audience text of the object the setup run is working on. That object is a web
 * part, a navigation node, a list item, or a string value already placed in the context. Execute
 * reads the current text into a StringContextValue. UpdateAudience splits the text into audiences,
 * distribution lists and SharePoint groups, then merges or replaces each part from the configured
 * properties and rebuilds the text. Execute writes the result back only when the text changed.
 */
using System.Collections.Generic;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.WebPartPages;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("TargetAudiences")]
    public sealed class TargetAudiencesSetupAction : SetupAction
    {
        public TargetAudiencesSetupAction() : base("TargetAudiences") {}

        public SetupProperty Audiences { get; set; }

        public SetupProperty Groups { get; set; }

        public SetupProperty DistributionLists { get; set; }

        public ICondition Replace { get; set; }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            object target = null;
            // A StringContextValue in the context takes priority. Target then stays null, so only
            // the value object changes and nothing is saved to SharePoint here.
            var audience = ctx.GetSubobject<StringContextValue>();
            if (audience == null)
            {
                // Otherwise a web part, navigation node or list item found in the context becomes
                // the target, and its current audience text becomes OldValue.
                target = ctx.GetSubobjectOneOfType(typeof (System.Web.UI.WebControls.WebParts.WebPart), typeof (SPNavigationNode),
                    typeof (SPListItem));

                if (target != null)
                {
                    if (target is System.Web.UI.WebControls.WebParts.WebPart)
                    {
                        audience = new StringContextValue(AudienceUtility.GetAudienceOfWebPart((System.Web.UI.WebControls.WebParts.WebPart) target));
                    }
                    else if (target is SPNavigationNode)
                    {
                        audience = new StringContextValue(AudienceUtility.GetAudienceOfNavigation((SPNavigationNode)target));

                    }
                    else if (target is SPListItem)
                    {
                        audience = new StringContextValue(AudienceUtility.GetAudienceOfListItem((SPListItem)target));
                    }
                }
                else
                {
                    // When no supported object is found, the result is Ignored rather than an
                    // error.
                    return SetupActionResult.Create(SetupResultLevel.Ignored, "Unknown context object");
                }                
            }

            if (ctx.Log.IsDebugEnabled)
            {
                ctx.Log.Debug($"Verifing Audience: {audience.OldValue}");
            }

            UpdateAudience(ctx, audience);

            if (ctx.Log.IsInfoEnabled)
            {
                ctx.Log.Info($"New audience: {audience.NewValue}");
            }

            // Unchanged text returns a no-change result before anything is saved.
            if (!audience.HasChanges())
            {
                return SetupActionResult.Create(false);
            }

            if (target != null)
            {
                if (target is System.Web.UI.WebControls.WebParts.WebPart)
                {
                    // A web part needs two steps. The audience is set on the object, then saved
                    // through the SPLimitedWebPartManager from the context. The save happens only
                    // when SetAudienceOfWebPart returns true.
                    var result = AudienceUtility.SetAudienceOfWebPart((System.Web.UI.WebControls.WebParts.WebPart)target, audience.NewValue);
                    if (result)
                    {                        
                        var m =  (SPLimitedWebPartManager) ctx.GetSubobjectOfType(typeof (SPLimitedWebPartManager));
                        if (m == null)
                        {
                            // Without a manager the web part change is not saved, and the action
                            // reports Ignored.
                            return SetupActionResult.Create(SetupResultLevel.Ignored, "Missing webpart manager in context");
                        }
                        m.SaveChanges((System.Web.UI.WebControls.WebParts.WebPart)target);                        
                    }
                }
                else if (target is SPNavigationNode)
                {
                    // For navigation nodes and list items, the utility call is the only write;
                    // nothing more is saved here.
                    AudienceUtility.SetAudienceOfNavigation((SPNavigationNode)target, audience.NewValue);

                }
                else if (target is SPListItem)
                {
                    AudienceUtility.SetAudienceOfListItem((SPListItem)target, audience.NewValue);
                }
                
            }

            return SetupActionResult.Create(true, $"New audience: {audience.GetValue()}");
        }


        /// <summary>
        /// Each of the three parts follows the same rule. If its property is unset, the existing
        /// entries stay. If the property gives a collection, the new entries are appended to the
        /// existing ones, or replace them when Replace holds. If the property gives null, the part
        /// is cleared only when Replace holds. Example: existing groups [A] and Groups giving [B]
        /// yield [A, B] when Replace is false and [B] when it is true.
        /// </summary>
        private void UpdateAudience(SetupContext ctx, StringContextValue audience)
        {
            string[] audiences = null;
            string[] distribution = null;
            string[] groups = null;

            var replace = ConditionUtility.Check(Replace, ctx, true);
            // An empty current audience leaves all three arrays null, so merging starts from
            // nothing.
            if (!string.IsNullOrEmpty(audience.OldValue))
            {
                AudienceUtility.GetAudienceIDsFromText(audience.OldValue, out audiences, out distribution, out groups);
            }

            if (Groups != null)
            {
                var groupNames = SetupProperty.GetValueAsStringCollection(Groups, ctx);

                if (groupNames != null)
                {
                    var groupsList = new List<string>();

                    // Entries are appended without a duplicate check, so merging [A] with [A]
                    // gives [A, A].
                    if (!replace && groups != null)
                    {
                        groupsList.AddRange(groups);
                    }
                
                    foreach (var entry in groupNames)
                    {
                        // Each group entry is resolved against the web, and the resolved group's
                        // Name is stored instead of the configured text. Entries that resolve to
                        // nothing are dropped without a message.
                        var group = PrincipalUtility.FindGroupOrAssociation(ctx.Web, entry);
                        if (group != null)
                        {
                            groupsList.Add(group.Name);
                        }
                    }
                
                    groups = groupsList.ToArray();
                    if (ctx.Log.IsDebugEnabled)
                    {
                        ctx.Log.Debug($"Groups: {groups.FormatCollection()}");
                    }
                }
                else if (replace)
                {
                    groups = null;
                }

            }


            if (DistributionLists != null)
            {
                var lstDistribution = SetupProperty.GetValueAsStringCollection(DistributionLists, ctx);
                if (lstDistribution != null)
                {
                    var distributionList = new List<string>();
                    if (!replace && distribution != null)
                    {
                        distributionList.AddRange(distribution);
                    }
                    foreach (var entry in lstDistribution)
                    {
                        // Distribution list and audience entries are kept as given; only null or
                        // empty entries are skipped.
                        if (!string.IsNullOrEmpty(entry))
                        {
                            distributionList.Add(entry);
                        }
                    }
                    distribution = distributionList.ToArray();
                }
                else if (replace)
                {
                    distribution = null;
                }
            }

            if (Audiences != null)
            {
                var lstAudiences = SetupProperty.GetValueAsStringCollection(Audiences, ctx);
                if (lstAudiences != null)
                {
                    var audiencesList = new List<string>();
                    if (!replace && audiences != null)
                    {
                        audiencesList.AddRange(audiences);
                    }
                    foreach (var entry in lstAudiences)
                    {
                        if (!string.IsNullOrEmpty(entry))
                        {
                            audiencesList.Add(entry);
                        }
                    }
                    audiences = audiencesList.ToArray();
                }
                else if (replace)
                {
                    audiences = null;
                }
            }
            // Parts left null are passed as null, and the utility builds the final text from all
            // three.
            audience.NewValue = AudienceUtility.GetAudienceIDsAsText(audiences, distribution, groups);
        }
    }
}
