/*
 * Writes the evaluated Content value into the content field of a wiki or publishing page, taking
 * the list item from the context either directly or through an SPFile. The field is chosen by the
 * item's content type. The item is saved with SystemUpdate only when the new value differs from
 * what is stored.
 */
using System;
using System.ComponentModel;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Konfiguration der Seiteninhalte
    /// </summary>
    [SetupAction("PageContent")]
    [DefaultProperty("Content")]
    public sealed class PageContentSetupAction : SetupAction
    {


        /// <summary>
        /// Konstruktor
        /// </summary>
        public PageContentSetupAction()
            : base("PageContent")
        {

        }
        /// <summary>
        /// Seiteninhalt
        /// </summary>
        public SetupProperty Content { get; set; }

        /// <summary>
        /// Ausführung
        /// </summary>
        /// <param name="ctx">Kontext</param>
        /// <returns>Ergebnis</returns>
        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPListItem item = ctx.GetSubobject<SPListItem>();
            if (item == null)
            {
                var file = ctx.GetSubobject<SPFile>();
                if (file == null)
                {
                    return SetupActionResult.Create(SetupResultLevel.Ignored);
                }
                // A file in the context is edited through its list item.
                item = file.Item;
            }
            bool changed = false;

            var contentField = GetContentField(ctx, item);
            if (contentField == null)
            {
                ctx.Log.Info("Can not find a content field on page");
                return SetupActionResult.Create(SetupResultLevel.Ignored);
            }
            string content = item[contentField.Id] as string;

            string val = SetupProperty.GetValue<string>(Content, ctx, content);

            // An empty result never clears existing content; it is reported as Ignored.
            if (String.IsNullOrEmpty(val))
            {
                // no content, no changes
                return SetupActionResult.Create(SetupResultLevel.Ignored);
            }

            // The comparison ignores case, so content differing only in letter case is not
            // written.
            changed = !String.Equals(content, val, StringComparison.OrdinalIgnoreCase);
            
            if (changed)
            {
                item[contentField.Id] = val;
                // SystemUpdate(false) saves without creating a new item version and without
                // changing the Modified and Editor values.
                item.SystemUpdate(false);
            }
            return SetupActionResult.Create(changed);
        }

        private SPField GetContentField(SetupContext ctx, SPListItem item)
        {
            var contentTypeId = ItemUtility.GetContentTypeId(item);

            if (contentTypeId.Equals(SPContentTypeId.Empty))
            {
                return null;
            }

            // Wiki content types are tested first, so a content type matching both checks gets the
            // wiki field.
            if (contentTypeId.IsChildOf(SPBuiltInContentTypeId.WikiDocument))
            {
                return item.Fields[SPBuiltInFieldId.WikiField];
            }
            if (contentTypeId.IsChildOf(PublishingUtility.ContentTypeIds.Page))
            {
                return item.Fields[PublishingUtility.FieldIds.PublishingPageContentField];
            }

            // Any other content type has no content field here, which the caller logs and reports
            // as Ignored.
            return null;
        }
    }
}
