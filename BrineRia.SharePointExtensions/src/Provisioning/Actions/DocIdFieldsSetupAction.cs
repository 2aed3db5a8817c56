/*
 * Registers the document ID fields on the content type in the setup context through
 * DocumentIdUtility.RegisterFields. It reports Created when that call returns true, otherwise
 * Ignored.
 */
using System;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions {

    /// <summary>
    /// Registers the DocId fields to a content type.
    /// </summary>
    [SetupAction("DocIdFields")]
    public sealed class DocIdFieldsSetupAction : SetupAction {

        public DocIdFieldsSetupAction() {
        }

        protected override SetupActionResult Execute(SetupContext ctx) {
            var ct = ctx.GetSubobject<SPContentType>();

            ctx.Log.Debug(String.Format("Register DocID fields to content type '{0}'", ct.Name));
            var changed = DocumentIdUtility.RegisterFields(ct);

            return SetupActionResult.Create(changed ? SetupResultLevel.Created : SetupResultLevel.Ignored);
        }

    }
}
