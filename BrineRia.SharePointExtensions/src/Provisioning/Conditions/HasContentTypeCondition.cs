/*
 * Tests whether the list item behind the context's first subobject has a given content type, as
 * the "HasContentType" setup condition. Check maps a folder, a file in a document library or a
 * list item to its SPListItem, resolves Type to a content type ID against the context's web, and
 * compares the two IDs either exactly or by inheritance.
 */
using System;
using System.ComponentModel;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
    [SetupCondition("HasContentType")]
    public sealed class HasContentTypeCondition : BaseCondition
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(HasContentTypeCondition));

        private string type;
        private bool exactmatch;

        public HasContentTypeCondition()
            : base("HasContentType")
        {
        }

        [Browsable(true)]
        public string Type
        {
            get { return type; }
            set { type = value; }
        }

        [Browsable(true)]
        public bool ExactMatch
        {
            get { return exactmatch; }
            set { exactmatch = value; }
        }

        public override bool Check(SetupContext ctx)
        {
            SPListItem item = null;

            object subobj = ctx.GetFirstSubobject();
            if (subobj is SPFolder)
            {
                item = ((SPFolder)subobj).Item;
            }
            else if (subobj is SPFile)
            {
                SPFile file = (SPFile) subobj;

                // A file outside a document library has no item, so it falls through to the
                // no-content-type branch and the condition fails.
                if (file.InDocumentLibrary)
                {
                    item = file.Item;
                }
            }
            else if (subobj is SPListItem)
            {
                item = (SPListItem)subobj;
            }

            // Any other kind of subobject also lands here, is logged at debug level and fails.
            if (item == null)
            {
                if (ctx.Log.IsDebugEnabled)
                {
                    ctx.Log.Debug(string.Format("Object {0} has no content type", subobj.GetType()));
                }

                return false;
            }

            SPContentTypeId itemCtId = item.ContentType.Id;
            SPContentTypeId condCtId = ContentTypeUtility.GetContentTypeId(ctx.Web, this.Type);

            bool match = false;
            if (this.ExactMatch)
            {
                // ExactMatch demands the same ID. Otherwise IsChildOf also accepts an item whose
                // content type derives from the resolved one.
                match = itemCtId.Equals(condCtId);
            }
            else
            {
                match = itemCtId.IsChildOf(condCtId);
            }

            return match;
        }
    }
}
