/*
 * Applies declared settings to one web part taken from the setup context, and saves them through
 * the web part manager only when a value actually changed. Execute, or ExecuteLoop in the
 * composite variant, pulls the web part and its SPLimitedWebPartManager out of the context and
 * returns Ignored if either is absent. It then calls the six-argument ExecuteForWebPart with
 * whatif false. That overload sets deleted to false and forwards to the abstract five-argument
 * form. The layout and XSLT actions implement that form: they compare each configured property
 * with the current value, set it when it differs, and call SaveChanges once at the end if anything
 * marked the part dirty. The boolean they return becomes the action result, so true means the web
 * part was modified.
 */
using System;
using System.ComponentModel;
using System.Web.UI.WebControls.WebParts;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// Base for actions that work on a single web part already resolved into the context;
    /// subclasses supply only the five-argument ExecuteForWebPart.
    /// </summary>
    public abstract class BaseWebPartSetupAction : SetupAction
    {
        protected BaseWebPartSetupAction(string name)
            : base(name)
        {
        }

        /// <summary>
        /// Both lookups must succeed before any subclass code runs. A missing web part or manager
        /// is reported as Ignored rather than as an error, so the action is skipped on pages
        /// without that object.
        /// </summary>
        protected override SetupActionResult Execute(SetupContext ctx)
        {
            var webpart = (WebPart)ctx.GetSubobjectOfType(typeof(WebPart));
            if (webpart == null)
            {
                return SetupActionResult.Create(SetupResultLevel.Ignored, "Missing webpart in context");
            }
            var wpm = (SPLimitedWebPartManager)ctx.GetSubobjectOfType(typeof(SPLimitedWebPartManager));
            if (wpm == null)
            {
                return SetupActionResult.Create(SetupResultLevel.Ignored, "Missing webpart manager in context");
            }

            string message;
            bool deleted;
            var wpid = SetupContext.GetObjectIdentifier(webpart);

            // whatif is passed as false here, so subclasses save their changes. res is true when
            // at least one setting changed.
            var res = ExecuteForWebPart(ctx, wpm, webpart, false, out message, out deleted);

            if (res)
            {
                var parentctx = ctx.GetParentContext<SPFile>();
            }

            // The layout and XSLT actions return a null message whenever they get past their type
            // checks, so the result then carries no text.
            return SetupActionResult.Create(res, message);
        }

        /// <summary>
        /// Hook for subclasses that may remove the web part. The default reports deleted as false
        /// and delegates to the abstract overload.
        /// </summary>
        protected virtual bool ExecuteForWebPart(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart webpart, bool whatif, out string message, out bool deleted)
        {
            deleted = false;
            return ExecuteForWebPart(ctx, wpm, webpart, whatif, out message);
        }

        protected abstract bool ExecuteForWebPart(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart webpart, bool whatif, out string message);
    }

    /// <summary>
    /// Same flow as BaseWebPartSetupAction, but built on CompositeSetupAction, so it runs through
    /// ExecuteLoop instead of Execute.
    /// </summary>
    public abstract class BaseCompositeWebPartSetupAction : CompositeSetupAction
    {
        protected BaseCompositeWebPartSetupAction(string name)
            : base(name)
        {
        }
        /// <summary>
        /// Same lookups, Ignored results and dispatch as BaseWebPartSetupAction.Execute.
        /// </summary>
        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            var webpart = (WebPart)ctx.GetSubobjectOfType(typeof(WebPart));
            if (webpart == null)
            {
                return SetupActionResult.Create(SetupResultLevel.Ignored, "Missing webpart in context");
            }
            var wpm = (SPLimitedWebPartManager)ctx.GetSubobjectOfType(typeof(SPLimitedWebPartManager));
            if (wpm == null)
            {
                return SetupActionResult.Create(SetupResultLevel.Ignored, "Missing webpart manager in context");
            }

            string message;
            bool deleted;

            var wpid = SetupContext.GetObjectIdentifier(webpart);

            var res = ExecuteForWebPart(ctx, wpm, webpart, false, out message, out deleted);

            if (res)
            {
                var parentctx = ctx.GetParentContext<SPFile>();
            }

            return SetupActionResult.Create(res, message);
        }

        protected virtual bool ExecuteForWebPart(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart webpart, bool whatif, out string message, out bool deleted)
        {
            deleted = false;
            return ExecuteForWebPart(ctx, wpm, webpart, whatif, out message);
        }

        protected abstract bool ExecuteForWebPart(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart webpart, bool whatif, out string message);
    }

    /// <summary>
    /// Webpart Layout setup action
    /// </summary>
    [SetupAction("WebPart-Settings")]
    public sealed class WebPartLayoutSetupAction : BaseWebPartSetupAction
    {
        public WebPartLayoutSetupAction()
            : base("WebPart-Settings")
        {
        }

        /// <summary>
        /// The four SetupProperty settings are evaluated by the context against the web part's
        /// current value. Null means leave that property untouched.
        /// </summary>
        [Browsable(true)]
        public SetupProperty Title { get; set; }
        [Browsable(true)]
        public SetupProperty TitleUrl { get; set; }
        [Browsable(true)]
        public SetupProperty HelpUrl { get; set; }
        [Browsable(true)]
        public SetupProperty CatalogIconUrl { get; set; }
        /// <summary>
        /// Height
        /// </summary>
        [Browsable(true)]
        public string Height { get; set; }
        /// <summary>
        /// Width
        /// </summary>
        [Browsable(true)]
        public string Width { get; set; }
        /// <summary>
        /// ChromeType must name a PartChromeType value in the exact case, because the TryParse
        /// overload used is case-sensitive. An unrecognised value is skipped without error.
        /// </summary>
        [Browsable(true)]
        public string ChromeType { get; set; }
        /// <summary>
        /// Nullable flags: null leaves the web part's setting as it is, and true or false is
        /// applied only when it differs.
        /// </summary>
        [Browsable(true)]
        public bool? AllowClose { get; set; }
        [Browsable(true)]
        public bool? AllowConnect { get; set; }
        [Browsable(true)]
        public bool? AllowEdit { get; set; }
        [Browsable(true)]
        public bool? AllowHide { get; set; }
        [Browsable(true)]
        public bool? AllowMinimize { get; set; }
        [Browsable(true)]
        public bool? AllowZoneChange { get; set; }
        /// <summary>
        /// ExportMode is parsed case-insensitively against WebPartExportMode. Unlike ChromeType, an
        /// unknown name throws from Enum.Parse and fails the action.
        /// </summary>
        [Browsable(true)]
        public string ExportMode { get; set; }

        protected override bool ExecuteForWebPart(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart webpart, bool whatif, out string message)
        {
            // Set by every branch that changes a value. It decides both whether SaveChanges runs
            // and what the method returns.
            var isDirty = false;

            ctx.Log.Info(string.Format("Updating webpart {0} [{1}]", webpart.Title, webpart.ID));

            if (Title != null)
            {
                bool change;
                // Eval returns the value to assign and reports through change whether it differs
                // from the current one, so an unchanged title does not mark the part dirty.
                webpart.Title = ctx.Eval(Title, webpart.Title, out change);
                isDirty |= change;
            }
            if (TitleUrl != null)
            {
                bool change;
                webpart.TitleUrl = ctx.Eval(TitleUrl, webpart.TitleUrl, out change);
                isDirty |= change;
            }
            if (HelpUrl != null)
            {
                bool change;
                webpart.HelpUrl = ctx.Eval(HelpUrl, webpart.HelpUrl, out change);
                isDirty |= change;
            }
            if (CatalogIconUrl != null)
            {
                bool change;
                webpart.CatalogIconImageUrl = ctx.Eval(CatalogIconUrl, webpart.CatalogIconImageUrl, out change);
                isDirty |= change;
            }
            if (ChromeType != null)
            {
                PartChromeType type;
                bool change = false;
                // A value TryParse rejects leaves change false, so a misspelt chrome type is
                // ignored rather than failing the action.
                if (Enum.TryParse(ChromeType, out type))
                {
                    if (webpart.ChromeType != type)
                    {
                        webpart.ChromeType = type;
                        change = true;
                    }
                }
                isDirty |= change;
            }

            // Height and Width exist only on the SharePoint WebPart type, so for other ASP.NET web
            // parts these settings are skipped. The CSS lengths are compared as plain strings, so
            // "100px" and "100 px" count as different.
            if (Height != null && webpart is Microsoft.SharePoint.WebPartPages.WebPart)
            {
                // Css value
                if (((Microsoft.SharePoint.WebPartPages.WebPart)webpart).Height != Height)
                {
                    ((Microsoft.SharePoint.WebPartPages.WebPart)webpart).Height = Height;
                    isDirty = true;
                }
            }
            if (Width != null && webpart is Microsoft.SharePoint.WebPartPages.WebPart)
            {
                // Css value
                if (((Microsoft.SharePoint.WebPartPages.WebPart)webpart).Width != Width)
                {
                    ((Microsoft.SharePoint.WebPartPages.WebPart)webpart).Width = Width;
                    isDirty = true;
                }
            }

            if (AllowClose != null)
            {
                if (webpart.AllowClose != AllowClose.Value)
                {
                    webpart.AllowClose = AllowClose.Value;
                    isDirty = true;
                }
            }

            if (AllowConnect != null)
            {
                if (webpart.AllowConnect != AllowConnect.Value)
                {
                    webpart.AllowConnect = AllowConnect.Value;
                    isDirty = true;
                }
            }

            if (AllowEdit != null)
            {
                if (webpart.AllowEdit != AllowEdit.Value)
                {
                    webpart.AllowEdit = AllowEdit.Value;
                    isDirty = true;
                }
            }

            if (AllowHide != null)
            {
                if (webpart.AllowHide != AllowHide.Value)
                {
                    webpart.AllowHide = AllowHide.Value;
                    isDirty = true;
                }
            }

            if (AllowMinimize != null)
            {
                if (webpart.AllowMinimize != AllowMinimize.Value)
                {
                    webpart.AllowMinimize = AllowMinimize.Value;
                    isDirty = true;
                }
            }

            if (AllowZoneChange != null)
            {
                if (webpart.AllowZoneChange != AllowZoneChange.Value)
                {
                    webpart.AllowZoneChange = AllowZoneChange.Value;
                    isDirty = true;
                }
            }

            if (ExportMode != null)
            {
                var exportMode = (WebPartExportMode)Enum.Parse(typeof(WebPartExportMode), ExportMode, true);
                // Compared before assigning, so the dirty flag reflects the old value. Assigning
                // an equal mode again changes nothing.
                isDirty |= webpart.ExportMode != exportMode;
                webpart.ExportMode = exportMode;
            }
            // Nothing is saved in whatif mode, but the return value still reports whether changes
            // would have been made.
            if (!whatif)
            {
                if (isDirty)
                {
                    wpm.SaveChanges(webpart);
                }
            }

            message = null;
            return isDirty;
        }
    }

    [SetupAction("WebPart-XsltSettings")]
    public sealed class WebPartXsltSettingsSetupAction : BaseWebPartSetupAction
    {
        public WebPartXsltSettingsSetupAction()
            : base("WebPart-XsltSettings")
        {
        }
        /// <summary>
        /// List is a list URL resolved against ctx.Web. ViewName is either a view name or a braced
        /// view ID string. Neither is marked Browsable.
        /// </summary>
        public string List { get; set; }
        public string ViewName { get; set; }

        [Browsable(true)]
        public string XslLink { get; set; }
        [Browsable(true)]
        public bool? ServerRender { get; set; }
        [Browsable(true)]
        public bool? DisableViewSelectorMenu { get; set; }
        [Browsable(true)]
        public bool? DisableSaveAsNewViewButton { get; set; }
        [Browsable(true)]
        public bool? ShowTimelineIfAvailable { get; set; }
        [Browsable(true)]
        public bool? InplaceSearchEnabled { get; set; }


        protected override bool ExecuteForWebPart(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart webpart, bool whatif, out string message)
        {
            // Any other web part type returns false with a message, which Execute turns into the
            // action result instead of throwing.
            if (!(webpart is BaseXsltListWebPart))
            {
                message = "Not a xslt list view webpart";
                return false;
            }

            var isDirty = false;

            ctx.Log.Info(string.Format("Updating webpart {0} [{1}]", webpart.Title, webpart.ID));

            var xsltwp = (BaseXsltListWebPart)webpart;

            SPList list = null;

            if (List != null)
            {
                // A List that cannot be resolved throws SetupException and stops the action before
                // anything is changed.
                list = SharePointUtility.TryGetListByUrl(ctx.Web, List, true);
                if (list == null)
                {
                    throw new SetupException("Failed to find list");
                }

                var listid = list.ID;

                if (xsltwp.ListId != listid)
                {
                    xsltwp.ListId = listid;
                    isDirty = true;
                }
            }

            if (ViewName != null)
            {
                string viewid;

                viewid = string.Empty;
                // A value starting with "{" is taken as a view ID and used verbatim. Any other
                // value is looked up by name in the list.
                if (ViewName.StartsWith("{"))
                {
                    viewid = ViewName;
                }
                else
                {
                    // Without a List setting, the list is found from the web part's current
                    // ListId, formatted with braces and upper-case hex.
                    if (list == null)
                    {
                        list = SharePointUtility.GetList(ctx.Web, xsltwp.ListId.ToString("B").ToUpper());
                        if (list == null)
                        {
                            throw new SetupException(string.Format("Failed to find list '{0}'", xsltwp.ListName));
                        }
                    }
                    var view = SharePointUtility.GetView(list, ViewName);
                    if (view == null)
                    {
                        throw new SetupException(string.Format("Failed to find view '{0}'", ViewName));
                    }
                    // The ID is formatted with braces and upper-case hex. ViewGuid is compared
                    // below as an ordinal string, so the same ID in a different letter case counts
                    // as a change.
                    viewid = view.ID.ToString("B").ToUpper();
                }

                if (xsltwp.ViewGuid != viewid)
                {
                    xsltwp.ViewGuid = viewid;
                    isDirty = true;
                }
            }

            if (XslLink != null)
            {
                string xslLink;

                // XslLink goes through ctx.ResolveUrl before the comparison, so the stored value
                // is the resolved URL rather than the raw setting.
                xslLink = ctx.ResolveUrl(XslLink);
                if (xsltwp.XslLink != xslLink)
                {
                    xsltwp.XslLink = xslLink;
                    isDirty = true;
                }
            }

            if (ServerRender != null)
            {
                // ServerRender is the inverse of IsClientRender: ServerRender true sets
                // IsClientRender false, and ServerRender false sets it true.
                if (xsltwp.IsClientRender != !ServerRender.Value)
                {
                    xsltwp.IsClientRender = !ServerRender.Value;
                    isDirty = true;
                }
            }

            // The remaining four options exist only on XsltListViewWebPart. For other
            // BaseXsltListWebPart types they are ignored.
            if (webpart is XsltListViewWebPart)
            {
                var xsltviewwp = (XsltListViewWebPart)webpart;

                if (DisableSaveAsNewViewButton != null)
                {
                    if (xsltviewwp.DisableSaveAsNewViewButton != DisableSaveAsNewViewButton.Value)
                    {
                        xsltviewwp.DisableSaveAsNewViewButton = DisableSaveAsNewViewButton.Value;
                        isDirty = true;
                    }
                }
                if (DisableViewSelectorMenu != null)
                {
                    if (xsltviewwp.DisableViewSelectorMenu != DisableViewSelectorMenu.Value)
                    {
                        xsltviewwp.DisableViewSelectorMenu = DisableViewSelectorMenu.Value;
                        isDirty = true;
                    }
                }
                if (InplaceSearchEnabled != null)
                {
                    if (xsltviewwp.InplaceSearchEnabled != InplaceSearchEnabled.Value)
                    {
                        xsltviewwp.InplaceSearchEnabled = InplaceSearchEnabled.Value;
                        isDirty = true;
                    }
                }
                if (ShowTimelineIfAvailable != null)
                {
                    if (xsltviewwp.ShowTimelineIfAvailable != ShowTimelineIfAvailable.Value)
                    {
                        xsltviewwp.ShowTimelineIfAvailable = ShowTimelineIfAvailable.Value;
                        isDirty = true;
                    }
                }
            }

            // Same save rule as the layout action: persist once, and only when something changed
            // and whatif is off.
            if (!whatif)
            {
                if (isDirty)
                {
                    wpm.SaveChanges(webpart);
                }
            }

            message = null;
            return isDirty;
        }
    }
}
