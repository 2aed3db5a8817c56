/*
 * Registers the plain "WebPart" action, which adds no behavior of its own. Finding, creating,
 * placing and running the subactions all come from WebPartSetupAction, and its ConfigureWebPart
 * hook stays at the base version, which does nothing and returns null.
 */
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;

using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using Microsoft.SharePoint;

using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Generic web part setup action
    /// </summary>
    [SetupAction("WebPart")]
    public sealed class GenericWebPartSetupAction : WebPartSetupAction
    {
        #region Fields
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(GenericWebPartSetupAction));
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public GenericWebPartSetupAction()
            : base("WebPart")
        {
        }
        #endregion
    }
}
