/*
 * Reports whether the context's site collection is a publishing site, delegating the decision
 * entirely to PublishingUtility.IsPublishingSite.
 */
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    /// <summary>
    /// Check if a the current site is WCM enabled.
    /// </summary>
    [SetupCondition("IsPublishingSite")]
    public sealed class IsPublishingSiteCondition : BaseCondition
    {
        static readonly ILog s_log = LogFactory.GetLogger(typeof(IsPublishingSiteCondition));

        public IsPublishingSiteCondition()
            : base("IsPublishingSite")
        {
        }

        /// <summary>
        /// Checks ctx.Site, the site collection, not ctx.Web. Use the IsPublishingWeb condition for
        /// the web.
        /// </summary>
        public override bool Check(SetupContext ctx)
        {
            return PublishingUtility.IsPublishingSite(ctx.Site);
        }
    }
}
