/*
 * Provides actions that locate an already existing list on the current web instead of creating
 * one. Each class implements GetList and IsRootWebOnly for PredefinedListSetupAction. The three
 * blog actions find their list by template type. The generic "ExistingList" action tries an id,
 * then a URL, then a template.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// The blog posts, comments and categories actions differ only in the template type they search
    /// for, and none is limited to the root web.
    /// </summary>
    [SetupAction("BlogPostsList")]
    public sealed class BlogPostsListSetupAction : PredefinedListSetupAction
    {
        public BlogPostsListSetupAction()
            : base("BlogPostsList")
        { }

        protected override bool IsRootWebOnly(SetupContext ctx)
        {
            return false;
        }

        protected override SPList GetList(SetupContext ctx)
        {
            return ListUtility.GetListByType(ctx.Web, SPListTemplateType.Posts);
        }
    }

    [SetupAction("BlogCommentsList")]
    public sealed class BlogCommentsListSetupAction : PredefinedListSetupAction
    {
        public BlogCommentsListSetupAction()
            : base("BlogCommentsList")
        { }

        protected override bool IsRootWebOnly(SetupContext ctx)
        {
            return false;
        }

        protected override SPList GetList(SetupContext ctx)
        {
            return ListUtility.GetListByType(ctx.Web, SPListTemplateType.Comments);
        }
    }

    [SetupAction("BlogCategoriesList")]
    public sealed class BlogCategoriesListSetupAction : PredefinedListSetupAction
    {
        public BlogCategoriesListSetupAction()
            : base("BlogCategoriesList")
        { }

        protected override bool IsRootWebOnly(SetupContext ctx)
        {
            return false;
        }

        protected override SPList GetList(SetupContext ctx)
        {
            return ListUtility.GetListByType(ctx.Web, SPListTemplateType.Categories);
        }
    }

    [SetupAction("ExistingList")]
    public sealed class ExistingListSetupAction : PredefinedListSetupAction
    {
        public ExistingListSetupAction()
            : base("ExistingList")
        { }

        public bool RootWebOnly { get; set; }

        /// <summary>
        /// Optional; evaluated as a Guid, and an empty Guid is logged and skipped in favour of Url.
        /// </summary>
        public SetupProperty ListId { get; set; }

        public SetupProperty Url { get; set; }

        public string Template { get; set; }

        protected override bool IsRootWebOnly(SetupContext ctx)
        {
            return RootWebOnly;
        }

        /// <summary>
        /// The three lookups form a fallback chain, and each later one runs only while list is
        /// still null. For example, with both ListId and Url set, the URL is tried only if the id
        /// lookup returned nothing.
        /// </summary>
        protected override SPList GetList(SetupContext ctx)
        {
            SPList list = null;

            if (ListId != null)
            {
                Guid id = ctx.Eval<Guid>(ListId);
                if (id != Guid.Empty)
                {
                    list = ListUtility.GetListById(ctx.Web, id);
                }
                else
                {
                    ctx.Log.Info("Empty List ID");
                }
            }

            if (list == null && Url != null)
            {
                string url = ctx.Eval(Url);

                if (!string.IsNullOrEmpty(url))
                {
                    list = ListUtility.GetListByUrl(ctx.Web, url);
                }
                else
                {
                    ctx.Log.Info("Empty List Url");
                }
            }

            if (list == null && Template != null)
            {
                // GetListType is expected to return a positive template type for a known name; any
                // value of 0 or below is logged as unknown.
                int listTemplateType = ListUtilityEx.GetListType(Template);
                if (listTemplateType > 0)
                {
                    list = ListUtility.GetListByType(ctx.Web, (SPListTemplateType)listTemplateType);
                }
                else
                {
                    ctx.Log.Info("Unknown List type");
                }
            }

            // Null is returned when every configured lookup fails or no lookup property was set.
            return list;
        }

    }
}
