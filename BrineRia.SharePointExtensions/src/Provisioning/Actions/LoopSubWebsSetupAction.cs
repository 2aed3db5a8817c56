/*
 * Supplies the base loop action with the direct subwebs of the context's current web that the
 * current user can access, filtered through the inherited IsIncluded check.
 */
using System.Collections.Generic;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Change the current subsite
    /// </summary>
    [SetupAction("LoopSubWebs")]
    public sealed class LoopSubWebsSetupAction : LoopWebsSetupAction
    {
        /// <summary>
        /// Initializes a new instance of <see cref="LoopSubWebsSetupAction"/>
        /// </summary>
        public LoopSubWebsSetupAction()
            : base("LoopSubWebs")
        { }

        protected override IEnumerable<SPWeb> GetWebs(SetupContext ctx)
        {
            // ctx.Web is read when enumeration starts, not when GetWebs is called, because the
            // method is an iterator.
            SPWeb parentWeb = ctx.Web;
            foreach (SPWeb web in parentWeb.GetSubwebsForCurrentUser())
            {
                if (IsIncluded(ctx, web))
                {
                    yield return web;
                }
            }
        }
    }
}
