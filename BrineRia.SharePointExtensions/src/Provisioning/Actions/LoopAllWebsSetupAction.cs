/*
 * Supplies the base loop action with every web in the context's site collection, filtered through
 * the inherited IsIncluded check.
 */
using System.Collections.Generic;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Change the current subsite
    /// </summary>
    [SetupAction("LoopAllWebs")]
    public sealed class LoopAllWebsSetupAction : LoopWebsSetupAction
    {
        /// <summary>
        /// Initializes a new instance of <see cref="LoopAllWebsSetupAction"/>
        /// </summary>
        public LoopAllWebsSetupAction()
            : base("LoopAllWebs")
        { }

        /// <summary>
        /// The iterator body runs lazily: webs are enumerated only as the caller pulls them, so
        /// ctx.Site must still be usable then.
        /// </summary>
        protected override IEnumerable<SPWeb> GetWebs(SetupContext ctx)
        {
            foreach (SPWeb web in ctx.Site.AllWebs)
            {
                if (IsIncluded(ctx, web))
                {
                    yield return web;
                }
            }
        }
    }
}
