/*
 * Web part actions for list views and display settings. WebPartViewSetupAction reads the list and
 * view ids bound to an XSLT list view or data view web part. It builds list and view contexts so
 * that the CoreViewSetupAction logic runs against that view instead of creating one. The other
 * actions each adjust a single setting (JSLink, zone position, hidden state or closed state) and
 * save through the SPLimitedWebPartManager only when the value differs and whatif is false.
 */
using System;
using System.Text;
using System.Web.UI.WebControls.WebParts;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("WebPart-View")]
    public sealed class WebPartViewSetupAction : CoreViewSetupAction
    {
        public WebPartViewSetupAction()
            : base("WebPart-View")
        { }

        /// <summary>
        /// Only BaseXsltListWebPart and DataViewWebPart pass this check. Any other web part, or no
        /// web part in the context, makes the action not required.
        /// </summary>
        protected override bool IsRequired(SetupContext ctx)
        {
            WebPart webpart = (WebPart)ctx.GetSubobjectOfType(typeof(WebPart));
            if (webpart == null) return false;

            if (webpart is BaseXsltListWebPart
                || webpart is DataViewWebPart)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A missing web part, a missing manager or a missing list/view binding each produce an
        /// Ignored result with a message, rather than an error.
        /// </summary>
        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            WebPart webpart = (WebPart)ctx.GetSubobjectOfType(typeof(WebPart));
            if (webpart == null)
                return SetupActionResult.Create(SetupResultLevel.Ignored, "Missing webpart in context");

            SPLimitedWebPartManager wpm = (SPLimitedWebPartManager)ctx.GetSubobjectOfType(typeof(SPLimitedWebPartManager));
            if (wpm == null)
                return SetupActionResult.Create(SetupResultLevel.Ignored, "Missing webpart manager in context");

            Guid listId;
            Guid viewId;

            if (!WebPartUtility.GetListAndView(webpart, out listId, out viewId))
                return SetupActionResult.Create(SetupResultLevel.Ignored, "No list or view defined");

            bool changes = false;

            ctx.Log.Info(String.Format("Updating webpart {0} [{1}]", webpart.Title, webpart.ID));

            // The list is resolved by id in the current web, and the view by id in that list's
            // Views.
            SPList list = ctx.Web.Lists[listId];
            SPView view = list.Views[viewId];

            // Nesting the view context inside the list context lets GetSubobject<SPList> and
            // GetSubobject<SPView> find both objects when the base view logic runs.
            SetupContext listctx = new SetupContext(ctx, null, list);
            SetupContext viewctx = new SetupContext(listctx, null, view);

            // The base loop relies on the TryGetView and CreateView overrides below, so it works
            // on the web part's own view.
            SetupActionResult result = base.ExecuteLoop(viewctx);

            changes = SetupActionResult.HasChanges(result);

            if (changes)
            {
                SetupContext listFile = ctx.GetParentContext<SPFile>();
            }

            return result;

        }

        /// <summary>
        /// Returns null, so no new view is created for the web part.
        /// </summary>
        protected override SPView CreateView(SetupContext ctx, SPList list)
        {
            return null;
        }

        /// <summary>
        /// Prefers the SPView that ExecuteLoop placed in the context, and falls back to the base
        /// lookup only when there is none.
        /// </summary>
        protected override SPView TryGetView(SetupContext ctx, SPList list)
        {
            SPView view = ctx.GetSubobject<SPView>();
            if (view != null) return view;

            return base.TryGetView(ctx, list);
        }

        /// <summary>
        /// Builds the same list and view contexts as ExecuteLoop but runs the child actions
        /// directly with ExecuteSubactions. It returns whether any of them reported changes.
        /// </summary>
        private bool ExecuteForWebPart(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart webpart, bool whatif, out string message)
        {
            Guid listId;
            Guid viewId;

            if (!WebPartUtility.GetListAndView(webpart, out listId, out viewId))
            {
                message = "No list or view defined.";
                return false;
            }

            bool changes = false;

            ctx.Log.Info(String.Format("Updating webpart {0} [{1}]", webpart.Title, webpart.ID));

            SPList list = ctx.Web.Lists[listId];
            SPView view = list.Views[viewId];

            SetupContext listctx = new SetupContext(ctx, null, list);
            SetupContext viewctx = new SetupContext(listctx, null, view);

            SetupActionResult result = ExecuteSubactions(viewctx);

            changes = SetupActionResult.HasChanges(result);

            if (!whatif)
            {
            }

            message = null;

            return changes;
        }
    }

    /// <summary>
    /// Sets the JSLink URL of an XSLT list view web part; any other web part type is rejected with
    /// a message.
    /// </summary>
    [SetupAction("WebPart-JSLink")]
    public sealed class WebPartJsLinkSettingsSetupAction : BaseWebPartSetupAction
    {
        public WebPartJsLinkSettingsSetupAction()
            : base("WebPart-JSLink")
        { }

        [System.ComponentModel.Browsable(true)]
        [SetupProperty(true)]
        public SetupProperty Url { get; set; }

        protected override bool ExecuteForWebPart(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart webpart, bool whatif, out string message)
        {
            if (!(webpart is BaseXsltListWebPart))
            {
                message = "Not a xslt list view webpart";
                return false;
            }
            
            bool changed = false;

            ctx.Log.Info(String.Format("Updating webpart {0} [{1}]", webpart.Title, webpart.ID));

            BaseXsltListWebPart clientwp = (BaseXsltListWebPart)webpart;

            // With no Url configured, nothing changes and false is returned.
            if (Url != null)
            {
                string url = ctx.Eval(Url);

                if (clientwp.JSLink != url)
                {
                    clientwp.JSLink = url;
                    changed = true;
                }
            }

            if (!whatif)
            {
                if (changed)
                {
                    wpm.SaveChanges(webpart);
                }
            }

            message = null;

            return changed;
        }

    }

    /// <summary>
    /// Moves a web part to the configured zone and index on the page.
    /// </summary>
    [SetupAction("WebPart-Position")]
    public sealed class WebPartPositionSetupAction : BaseWebPartSetupAction
    {
        public WebPartPositionSetupAction()
            : base("WebPart-Position")
        { }

        /// <summary>
        /// Either field may be left unset, in which case that part of the position keeps the web
        /// part's current value.
        /// </summary>
        string zone;
        int? zoneIndex;

        [System.ComponentModel.Browsable(true)]
        public string Zone
        {
            get { return zone; }
            set { zone = value; }
        }

        [System.ComponentModel.Browsable(true)]
        public int? ZoneIndex
        {
            get { return zoneIndex; }
            set { zoneIndex = value; }
        }

        protected override bool ExecuteForWebPart(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart webpart, bool whatif, out string message)
        {
            string webpartzone = WebPartUtility.GetWebpartZone(wpm, webpart);
            int webpartzoneindex = webpart.ZoneIndex;

            // Example: the current position is Main#0, Zone is unset and ZoneIndex is 2. This
            // gives wantedZone Main and wantedIndex 2, so the part is moved. With both unset, the
            // position matches and nothing happens.
            string wantedZone = Zone ?? webpartzone;
            int wantedIndex = ZoneIndex ?? webpartzoneindex;

            if (wantedZone == webpartzone && wantedIndex == webpartzoneindex)
            {
                message = String.Format("Webpart already {0} in {1}#{2}", webpart.Title, wantedZone, wantedIndex);
                return false;
            }

            // The log shows the raw Zone and ZoneIndex, which are empty when left unset.
            ctx.Log.Debug(String.Format("Moving webpart {0} [{1}] to {2}#{3}", webpart.Title, webpart.ID, Zone, ZoneIndex));

            if (!whatif)
            {
                // MoveWebPart changes the position and SaveChanges persists it. Both calls are
                // skipped in whatif mode, while the message still reports the move.
                wpm.MoveWebPart(webpart, wantedZone, wantedIndex);
                wpm.SaveChanges(webpart);
            }

            message = String.Format("Moved webpart {0} into {1}#{2}", webpart.Title, wantedZone, wantedIndex);

            return true;
        }

    }

    /// <summary>
    /// Shows or hides a web part according to the Hidden condition.
    /// </summary>
    [SetupAction("WebPart-Display")]
    public sealed class WebPartDisplaySetupAction : BaseWebPartSetupAction
    {
        public WebPartDisplaySetupAction()
            : base("WebPart-Display")
        { }

        ICondition hidden;

        [System.ComponentModel.Browsable(true)]
        public ICondition Hidden
        {
            get { return hidden; }
            set { hidden = value; }
        }


        protected override bool ExecuteForWebPart(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart webpart, bool whatif, out string message)
        {
            ctx.Log.Info(String.Format("Change Display of webpart {0} [{1}]", webpart.Title, webpart.ID));

            bool changed = false;
            StringBuilder sb = new StringBuilder();

            if (Hidden != null)
            {
                // The condition is evaluated with ctx.Check. Only a difference from webpart.Hidden
                // counts, and it is then recorded in the message, for example "Hidden=True; ".
                bool hide = ctx.Check(Hidden);
                if (webpart.Hidden != hide)
                {
                    webpart.Hidden = hide;
                    sb.AppendFormat("Hidden={0}; ", hide);
                    changed = true;
                }
            }

            if (!whatif)
            {
                if (changed)
                {
                    wpm.SaveChanges(webpart);
                }
            }

            // The message is empty when nothing changed; the method returns true in both cases.
            message = sb.ToString();

            return true;
        }


    }

    /// <summary>
    /// Opens or closes a web part according to the Close condition.
    /// </summary>
    [SetupAction("WebPart-Close")]
    public sealed class WebPartCloseSetupAction : BaseWebPartSetupAction
    {
        public WebPartCloseSetupAction()
            : base("WebPart-Close")
        { }

        ICondition close;

        [System.ComponentModel.Browsable(true)]
        public ICondition Close
        {
            get { return close; }
            set { close = value; }
        }

        protected override bool ExecuteForWebPart(SetupContext ctx, SPLimitedWebPartManager wpm, WebPart webpart, bool whatif, out string message)
        {
            ctx.Log.Info(String.Format("Change Display of webpart {0} [{1}]", webpart.Title, webpart.ID));

            // closechng stays null when no condition is set or the state already matches.
            // Otherwise it holds the wanted closed state.
            bool? closechng = null;
            StringBuilder sb = new StringBuilder();

            if (Close != null)
            {
                bool close = ctx.Check(Close);
                if (webpart.IsClosed != close)
                {
                    closechng = close;
                }
            }

            // In whatif mode no call is made and the message stays empty, even when a change is
            // pending.
            if (!whatif && closechng.HasValue)
            {
                if (closechng.Value)
                {
                    wpm.CloseWebPart(webpart);
                    sb.AppendFormat("Closed {0}; ", webpart.Title);
                }
                else
                {
                    wpm.OpenWebPart(webpart);
                    sb.AppendFormat("Opened {0}; ", webpart.Title);
                }
                wpm.SaveChanges(webpart);
            }

            message = sb.ToString();

            return true;
        }


    }

}
