using System;
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint.Administration;

namespace BrineRia.SharePointExtensions.Provisioning.Actions {
    /// <summary>
    /// Action to elevate site and start subordinated operations.
    /// </summary>
    /// <remarks>
    ///     Security right elevation.
    ///     De-elevation is done automatically when dispose is called.
    /// </remarks>
    [SetupAction("ElevatedSite")]
    public sealed class ElevatedSiteSetupAction : CompositeSetupAction {
        /// <summary>
        /// Initializes a new instance of the <see cref="ElevatedSiteSetupAction"/> class.
        /// </summary>
        public ElevatedSiteSetupAction() : base("ElevatedSite") { }

        /// <summary>
        /// Returns true if the action needs subactions.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [requires actions]; otherwise, <c>false</c>.
        /// </value>
        protected override bool RequiresActions {
            // The element must contain child actions.
            get {
                return true;
            }
        }

        /// <summary>
        /// Gets or sets the required property.
        /// </summary>
        /// <value>
        /// The required property.
        /// </value>
        [Browsable(true)]
        public ICondition Required { get; set; }

        /// <summary>
        /// Executes the specified CTX.
        /// </summary>
        /// <param name="ctx">The CTX.</param>
        /// <returns></returns>
        protected override SetupActionResult ExecuteLoop(SetupContext ctx) {
            // Required defaults to true, so elevation happens unless it is switched off
            // explicitly.
            var required = ConditionUtility.Check(Required, ctx, true);

            SetupActionResult result = null;
            if (required) {
                // Elevation needs an AllowElevated condition in the options that evaluates true
                // (an unset one counts as false). Otherwise a SetupException is thrown instead of
                // a result being returned.
                if (ctx.Options == null || ctx.Options.AllowElevated == null ) {
                    throw new SetupException("Elevating web without condition not allowed. ");
                }
                if (!ConditionUtility.Check(ctx.Options.AllowElevated, ctx, false)) {
                    var message = ConditionUtility.GetMessage(ctx.Options.AllowElevated, ctx);
                    throw new SetupException("Elevating web not allowed. " + message);
                }
                // The system context is opened on the site's root web and disposed when the
                // subactions finish, so objects from it must not be kept beyond this block.
                using (var elevateCtx = SharePointContext.OpenAsSystem(ctx.Site, ctx.Site.RootWeb)) {
                    var context = new SetupContext(ctx, elevateCtx);

                    result = ExecuteSubactions(context);
                }
            } else {
                // Without elevation, the subactions run in a child context that is given a null
                // web and a null subobject.
                var context = new SetupContext(ctx, null as Microsoft.SharePoint.SPWeb, null as object);

                result = this.ExecuteSubactions(context);
            }
            return result;
        }
    }
}
