/*
 * Moves a list to a new url by moving its root folder. The list is looked up by the evaluated Url
 * property; IsRequired returns false when no list is found, and Execute repeats the lookup and
 * returns Ignored in that case. The target ToUrl is combined with the web through
 * SharePointUtility.ConcatUrl before the move.
 */
using System.Collections.Generic;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using Microsoft.SharePoint.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("List-Move")]
    public sealed class ListRenameSetupAction : SetupAction
    {
        public ListRenameSetupAction()
            : base("List-Move")
        {
        }

        #region Url

        /// <summary>
        /// Url of the list to move.
        /// </summary>
        public SetupProperty Url { get; set; }

        #endregion

        #region ToUrl

        public SetupProperty ToUrl { get; set; }

        #endregion

        /// <summary>
        /// Skips the action when no list exists at Url; otherwise the base class decides.
        /// </summary>
        protected override bool IsRequired(SetupContext ctx)
        {
            string url = ctx.Eval(Url);
            if (SharePointUtility.TryGetListByUrl(ctx.Web, url, false) == null)
            {
                return false;
            }
            return base.IsRequired(ctx);
        }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            string url = ctx.Eval(Url);
            SPList list = SharePointUtility.TryGetListByUrl(ctx.Web, url, false);

            // List not found. Ignored.
            if (list == null)
            {
                return SetupActionResult.Create(SetupResultLevel.Ignored);
            }

            // Any found list is reported as changed, since the move always runs.
            bool changed = true;
            string toUrl = ctx.Eval(ToUrl);
            toUrl = SharePointUtility.ConcatUrl(ctx.Web, toUrl);

            // Moving the root folder changes the url of the list itself, not just of a folder
            // within it.
            list.RootFolder.MoveTo(toUrl);
            return SetupActionResult.Create(changed, $"Moved list {list.Title} to url {toUrl}");
        }

    }
}
