/*
 * Writes the metadata, body and flags of a reusable content list item through the UpdateItemValues
 * hook of the base class. Optional fields are written only when their property is set. The body
 * goes to the HTML field or the plain text field, depending on the content type. Every field
 * update is ORed into one flag, and that flag becomes the changed result.
 */
using System;
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("ReusableContent")]
    public sealed class ReusableContentSetupAction : TitleCompositeItemSetupAction
    {
        /// <summary>
        /// Column IDs used below. Title and Comments are built-in fields; the others are fixed
        /// column GUIDs.
        /// </summary>
        class ReusableContentFields
        {
            #region fields
            internal static Guid Title => SPBuiltInFieldId.Title;
            internal static Guid Comments => SPBuiltInFieldId.Comments;
            internal static Guid ContentCategory => new Guid("3A4B7F98-8D14-4800-8BF5-9AD1DD6A82EE");
            internal static Guid AutomaticUpdate => new Guid("E977ED93-DA24-4FCC-B77D-AC34EEA7288F");
            internal static Guid ShowInRibbon => new Guid("32E03F99-6949-466A-A4A6-057C21D4B516");
            internal static Guid ReusableHtml => new Guid("82DD22BF-433E-4260-B26E-5B8360DD9105");
            internal static Guid ReusableText => new Guid("890E9D41-5A0E-4988-87BF-0FB9D80F60DF");

            #endregion
        }

        #region Constructors

        public ReusableContentSetupAction() : base("ReusableContent") {}

        #endregion

        [Browsable(true)]
        [SetupProperty(false)]
        public SetupProperty ContentCategory { get; set; }

        [Browsable(true)]
        [SetupProperty(false)]
        public SetupProperty Comments { get; set; }

        [Browsable(true)]
        [SetupProperty(false)]
        public ICondition AutomaticUpdate { get; set; }

        [Browsable(true)]
        [SetupProperty(false)]
        public ICondition ShowInRibbon { get; set; }
        
        /// <summary>
        /// Its evaluated value becomes the item body, in whichever of the two body fields is
        /// chosen.
        /// </summary>
        [Browsable(true)]
        [SetupProperty(true)]
        public SetupProperty ReusableContent { get; set; }

        [Browsable(true)]
        [SetupProperty(false)]
        public ICondition IsHtmlContent { get; set; }

        protected override SetupActionResult UpdateItemValues(SetupContext ctx, SPListItem item)
        {
            bool flag = false;

            flag |= ItemUtilityEx.UpdateField(ctx, item, ReusableContentFields.Comments, Comments);
            flag |= ItemUtilityEx.UpdateField(ctx, item, ReusableContentFields.ContentCategory, ContentCategory);

            var content = ctx.Eval(ReusableContent);

            bool isHtml;
            // When IsHtmlContent is set, its result picks the HTML or text reusable content type.
            // The item is reassigned to that type, and a reassignment counts as a change.
            if (IsHtmlContent != null)
            {
                isHtml = ctx.Check(IsHtmlContent, true);
                var contentType = isHtml ? PublishingUtility.ContentTypeIds.ReusableContentHtml : PublishingUtility.ContentTypeIds.ReusableContentText;
                if (ContentTypeUtility.AssignContentType(item, contentType))
                {
                    flag = true;
                }
            }
            else
            {
                // Otherwise the current type decides. An item whose type derives from the HTML
                // reusable content type gets the HTML field; any other item gets the text field.
                isHtml = PublishingUtility.ContentTypeIds.ReusableContentHtml.IsParentOf(item.ContentTypeId);
            }

            // The body is written to exactly one of the two fields.
            flag |= ItemUtilityEx.UpdateField(ctx, item, isHtml ? ReusableContentFields.ReusableHtml : ReusableContentFields.ReusableText, content);

            // The flag fields are written only when their condition is set; otherwise the existing
            // values stay.
            if (AutomaticUpdate != null)
            {
                flag |= ItemUtilityEx.UpdateField(ctx, item, ReusableContentFields.AutomaticUpdate, ConditionUtility.Check(AutomaticUpdate, ctx));
            }

            if (ShowInRibbon != null)
            {
                flag |= ItemUtilityEx.UpdateField(ctx, item, ReusableContentFields.ShowInRibbon, ConditionUtility.Check(ShowInRibbon, ctx));
            }

            return SetupActionResult.Create(flag);
        }
    }
}
