/*
 * Removes a content type from the list in the setup context when the list holds a copy derived
 * directly from the configured Id. BestMatch picks the closest list content type, which is deleted
 * only if its parent id equals the requested id; the action reports Success in every case.
 */
using System;
using System.ComponentModel;
using System.Linq;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("ListContentType-Remove")]
    public sealed class RemoveListContentTypeSetupAction : SetupAction
    {

        public RemoveListContentTypeSetupAction()
            : base("ListContentType-Remove")
        {
        }

        [Browsable(true)]
        public string Id { get; set; }

        [Browsable(true)]
        public string Name { get; set; }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPList list = ctx.GetSubobject<SPList>();

            SPContentTypeId listCtId = ContentTypeUtility.TryGetContentTypeId(Id);

            SPContentTypeId found = list.ContentTypes.BestMatch(listCtId);

            ctx.Log.Debug(String.Format("Check Content Type '{0}' to remove from library {0} ({1})", listCtId, list.Title));
            if (found.Parent.Equals(listCtId))
            {
                list.ContentTypes.Delete(found);
                ctx.Log.Info(String.Format("Check Content Type '{0}' to remove from library {0} ({1})", listCtId, list.Title));
            }

            return SetupActionResult.Create(SetupResultLevel.Success);
        }
    }

}
