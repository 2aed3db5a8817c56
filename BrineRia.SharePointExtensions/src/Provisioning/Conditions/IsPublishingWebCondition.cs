/*
 * Reports whether the context's current web is a publishing web, delegating the decision entirely
 * to PublishingUtility.IsPublishingWeb.
 */
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    /// <summary>
    /// Check if a the current web is WCM enabled.
    /// </summary>
    [SetupCondition("IsPublishingWeb")]
    public sealed class IsPublishingWebCondition : BaseCondition
    {
        static readonly ILog s_log = LogFactory.GetLogger(typeof(IsPublishingWebCondition));

        public IsPublishingWebCondition()
            : base("IsPublishingWeb")
        {
        }

        /// <summary>
        /// Checks ctx.Web, not the site collection. The IsPublishingSite condition covers ctx.Site.
        /// </summary>
        public override bool Check(SetupContext ctx)
        {
            return PublishingUtility.IsPublishingWeb(ctx.Web);
        }
    }
}
