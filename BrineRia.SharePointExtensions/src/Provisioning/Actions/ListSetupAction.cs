/*
 * Creates or updates a list on the current web and then runs nested actions against it.
 * ExecuteLoop looks the list up by URL, first as given and then under "Lists/". If no list is
 * found, it creates one from an evaluated title, description, template and optional feature id. If
 * a list is found, it updates only the title and description. Subclasses either fix the template
 * type in their constructors or, for the generic "List" action, change how the URL is derived from
 * the list type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Navigation;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Shared base for every list and library creation action; the name passed to
    /// CompositeSetupAction identifies the element.
    /// </summary>
    public abstract class ListSetupAction : CompositeSetupAction
    {
        internal ListSetupAction()
            : base("List")
        { }

        internal ListSetupAction(string name)
            : base(name)
        { }

        public SetupProperty Url { get; set; }

        /// <summary>
        /// A non-zero value wins over Template; 0 means the template is taken from Template or
        /// defaults to a generic list.
        /// </summary>
        public int ListType { get; set; }

        /// <summary>
        /// Either an SPListTemplateType name, matched case-insensitively, or a numeric template id
        /// as text.
        /// </summary>
        public string Template { get; set; }

        public SetupProperty Title { get; set; }

        public SetupProperty Description { get; set; }

        /// <summary>
        /// Optional feature GUID as text; a value that does not parse as a GUID is silently
        /// ignored.
        /// </summary>
        public string ListFeatureId
        {
            get;
            set;
        }

        /// <summary>
        /// Null keeps SharePoint's default quick launch behaviour when the list is created; it has
        /// no effect on an existing list.
        /// </summary>
        public bool? OnQuicklaunch { get; set; }

        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            // The URL comes from the overridable GetListUrl, so subclasses can add a "Lists/"
            // prefix before lookup and creation.
            string listUrl = GetListUrl(ctx);

            SPList list = SharePointUtility.TryGetListByUrl(ctx.Web, listUrl, true);

            // A bare name such as "Tasks" that was not found at the web root is retried as
            // "Lists/Tasks"; names that already contain a slash are not retried.
            if (list == null && !listUrl.Contains("/"))
            {
                list = SharePointUtility.TryGetListByUrl(ctx.Web, "Lists/" + listUrl, true);
            }

            if (list == null)
            {
                SPListTemplate.QuickLaunchOptions ql = SPListTemplate.QuickLaunchOptions.DefaultValue;

                if (OnQuicklaunch != null)
                {
                    ql = OnQuicklaunch.Value ? SPListTemplate.QuickLaunchOptions.On : SPListTemplate.QuickLaunchOptions.Off;
                }

                int listTemplate = ListType;

                // Resolution order when ListType is 0: a name such as "DocumentLibrary" parses to
                // its enum value; otherwise the trimmed text is parsed as an integer, e.g. " 170 "
                // gives 170. Text that is neither throws a FormatException.
                if (listTemplate == 0)
                {
                    if (!string.IsNullOrEmpty(Template))
                    {
                        SPListTemplateType templateType;

                        if (Enum.TryParse(Template, true, out templateType))
                        {
                            listTemplate = (int)templateType;
                        }
                        else
                        {
                            listTemplate = int.Parse(Template.Trim());
                        }
                    }
                    else
                    {
                        listTemplate = (int)SPListTemplateType.GenericList;
                    }
                }

                string title = ctx.Eval(Title);

                string desc = ctx.Eval(Description);

                string listFeatureItemId = null;
                if (!string.IsNullOrEmpty(ListFeatureId))
                {
                    Guid fid;
                    if (Guid.TryParse(ListFeatureId, out fid))
                    {
                        // The "B" format wraps the GUID in braces, and the result is upper-cased
                        // before it is passed to Lists.Add.
                        listFeatureItemId = fid.ToString("B").ToUpperInvariant();
                    }
                }

                // The document template argument is null; the list is created at listUrl as
                // resolved above, which may differ from a "Lists/" path that only the lookup
                // tried.
                Guid listId = ctx.Web.Lists.Add(title, desc, listUrl, listFeatureItemId, listTemplate, null, ql);

                // The new list is fetched by the id that Add returns, so the nested actions get a
                // live SPList object.
                list = ctx.Web.Lists[listId];
            }
            else
            {
                // For an existing list only the title and description are reconciled; ListType,
                // Template, ListFeatureId and OnQuicklaunch are not applied.
                if (Title != null || Description != null)
                {
                    bool changed = false;

                    // The properties are evaluated and assigned inside
                    // CultureUtilityEx.RunWithWebCulture; the flag is captured by the lambda, so
                    // it is read after the call returns.
                    CultureUtilityEx.RunWithWebCulture(ctx, () =>
                    {
                        if (Title != null)
                        {
                            string newTitle = ctx.Eval(Title);

                            // An empty evaluated title never clears the current one; only a
                            // non-empty, different value is written.
                            if (!string.IsNullOrEmpty(newTitle) && list.Title != newTitle)
                            {
                                list.Title = newTitle;

                                changed = true;
                            }
                        }

                        if (Description != null)
                        {
                            string newDesc = ctx.Eval(Description);

                            if (!string.IsNullOrEmpty(newDesc) && list.Description != newDesc)
                            {
                                list.Description = newDesc;

                                changed = true;
                            }
                        }
                    });

                    if (changed)
                    {
                        ctx.Log.Info(string.Format("Updating List {0} [{1}]", list.Title, list.Version));

                        list.Update();
                    }
                }
            }

            ctx.Log.Debug(string.Format("Execute Actions for List {0} [{1}]", list.Title, list.Version));

            // The found or created list becomes the object that every child action receives.
            return ExecuteSubactionsForObject(ctx, list);
        }

        /// <summary>
        /// The default uses the evaluated Url as it is, with no "Lists/" prefix.
        /// </summary>
        protected virtual string GetListUrl(SetupContext ctx)
        {
            return ctx.Eval(Url);
        }
    }

    [SetupAction("List")]
    public sealed class GeneralListSetupAction : ListSetupAction
    {
        public GeneralListSetupAction() 
            : base("List")
        { }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            return base.Execute(ctx);
        }

        /// <summary>
        /// A URL containing a slash is returned unchanged. Bare names are kept at the web root for
        /// the library types listed here, and every other type is placed under "Lists/". For
        /// example, "Tasks" with ListType 0 becomes "Lists/Tasks", because 0 falls to the default
        /// branch even when Template names a library.
        /// </summary>
        protected override string GetListUrl(SetupContext ctx)
        {
            string url = ctx.Eval(Url);

            if (url.IndexOf('/') >= 0)
            {
                return url;
            }

            switch ((SPListTemplateType)ListType)
            {
                case SPListTemplateType.DocumentLibrary:
                case SPListTemplateType.PictureLibrary:
                case SPListTemplateType.XMLForm:
                case SPListTemplateType.WebPageLibrary:
                case SPListTemplateType.DataConnectionLibrary:
                    return url;
                default:
                    return SPUrlUtility.CombineUrl("Lists", url);
            }
        }
    }

    /// <summary>
    /// Uses the base GetListUrl, so its Url is used exactly as evaluated, without the "Lists/"
    /// prefix.
    /// </summary>
    [SetupAction("Library")]
    public sealed class GeneralLibrarySetupAction : ListSetupAction
    {
        public GeneralLibrarySetupAction()
            : base ("Library")
        { }

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            return base.Execute(ctx);
        }
    }

    [SetupAction("DocumentLibrary")]
    public sealed class DocumentLibrarySetupAction : ListSetupAction
    {
        public DocumentLibrarySetupAction()
            : base("DocumentLibrary")
        {
            ListType = (int)SPListTemplateType.DocumentLibrary;
        }
    }

    [SetupAction("PictureLibrary")]
    public sealed class PictureLibrarySetupAction : ListSetupAction
    {
        public PictureLibrarySetupAction()
            : base("PictureLibrary")
        {
            ListType = (int)SPListTemplateType.PictureLibrary;
        }
    }

    [SetupAction("WikiLibrary")]
    public sealed class WikiLibrarySetupAction : ListSetupAction
    {
        public WikiLibrarySetupAction()
            : base("WikiLibrary")
        {
            ListType = (int)SPListTemplateType.WebPageLibrary;
        }
    }

    [SetupAction("InfopathLibrary")]
    public sealed class InfopathLibrarySetupAction : ListSetupAction
    {
        public InfopathLibrarySetupAction()
            : base("InfopathLibrary")
        {
            ListType = (int)SPListTemplateType.XMLForm;
        }
    }

    [SetupAction("DiscussionBoardList")]
    public sealed class DiscussionBoardListSetupAction : ListSetupAction
    {
        public DiscussionBoardListSetupAction()
            : base("DiscussionBoardList")
        {
            ListType = (int)SPListTemplateType.DiscussionBoard;
        }
    }

    [SetupAction("PromotedLinkList")]
    public sealed class PromotedLinkListSetupAction : ListSetupAction
    {
        /// <summary>
        /// Template id used for promoted links lists, given here as a number.
        /// </summary>
        private const int PromotedLinksTemplateType = 170;

        public PromotedLinkListSetupAction()
            : base("PromotedLinkList")
        {
            ListType = PromotedLinksTemplateType;

            // This feature id is formatted into braces and passed to Lists.Add when the list is
            // created.
            ListFeatureId = "192EFA95-E50C-475e-87AB-361CEDE5DD7F";
        }
    }
}
