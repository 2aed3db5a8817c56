/*
 * Provisioning actions that register SharePoint event receivers. The composite EventReceivers
 * action picks one receiver collection and runs its child actions against it. That collection
 * comes from a content type, a list, the site collection or the web found in the setup context. If
 * any child reports a change, it calls Update on the collection's owner so the new registrations
 * are saved. The EventReceiver and RemoteEventReceiver children evaluate their settings through
 * the context and find a target collection themselves when the parent supplied none. They hand the
 * registration to EventReceiverUtility, whose boolean result becomes the change flag.
 */
using System;
using System.Collections.Generic;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using BrineRia.Common.Logging;
using System.ComponentModel;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    [SetupAction("EventReceivers")]
    public sealed class EventReceiversSetupAction : CompositeSetupAction
    {
        /// <summary>
        /// Backing field for Scope. ExecuteLoop copies it into a local of the same name and
        /// overwrites only the local, so a run never alters the configured value.
        /// </summary>
        string scope;

        #region Public Constructors

        public EventReceiversSetupAction()
        {

        }

        /// <summary>
        /// Consulted only when the context holds neither a content type nor a list. 'site' in any
        /// letter case selects the site collection's receivers; any other non-null text selects the
        /// current web's.
        /// </summary>
        [Browsable(true)]
        public string Scope { get { return scope; } set { scope = value; } }

        #endregion Public Constructors
        #region Protected Methods

        /// <summary>
        /// Chooses the receiver collection and a scope label that decides which owner is updated
        /// afterwards. Precedence is content type, then list, then the Scope setting, then the kind
        /// of context subobject. Example: a context holding a list with Scope 'site' still yields
        /// the list's collection and label 'list', because the list test comes first.
        /// </summary>
        protected override SetupActionResult ExecuteLoop(SetupContext ctx)
        {
            SPList list = ctx.GetSubobject<SPList>();
            SPContentType ct = ctx.GetSubobject<SPContentType>();
            string scope = Scope;
            SPEventReceiverDefinitionCollection ers;
            if (ct != null)
            {
                ers = ct.EventReceivers;
                scope = "contenttype";
            }
            else if (list != null)
            {
                ers = list.EventReceivers;
                scope = "list";
            }
            else if (scope == null)
            {
                // With no Scope set, a site-collection subobject selects the site's receivers and
                // anything else falls back to the web.
                if (ctx.Subobject is SPSite)
                {
                    ers = ctx.Site.EventReceivers;
                    scope = "site";
                }
                else
                {
                    ers = ctx.Web.EventReceivers;
                    scope = "web";
                }
            }
            else if (string.Equals(scope, "site", StringComparison.OrdinalIgnoreCase))
            {
                ers = ctx.Site.EventReceivers;
            }
            else
            {
                ers = ctx.Web.EventReceivers;
            }

            // Children run with this collection in the context. EventReceiver children look it up
            // with GetSubobject and search on their own only when it is absent.
            SetupActionResult res = ExecuteSubactionsForObject(ctx, ers);

            // Owners are updated once, after all children have run, and only when a child reported
            // a change. The switch compares exactly, so an explicit Scope reaches the web case
            // only when written 'web'.
            if (SetupActionResult.HasChanges(res))
            {
                switch (scope)
                {
                    // Site-level receivers get no Update call; only the web, list and content type
                    // owners are saved here.
                    case "site":
                        break;
                    case "web":
                        ctx.Web.Update();
                        break;
                    case "list":
                        list.Update();
                        break;
                    case "contenttype":
                        ct.Update();
                        break;
                }
            }

            return res;
        }

        #endregion Protected Methods
    }

    public abstract class EventReceiverSetupAction : SetupAction
    {
        protected EventReceiverSetupAction()
        {

        }
    }

    [SetupAction("EventReceiver")]
    public sealed class GenericEventReceiverSetupAction : EventReceiverSetupAction
    {
        #region Public Constructors

        public GenericEventReceiverSetupAction()
        {

        }

        [Browsable(true)]
        public string Assembly { get; set; }

        [SetupProperty(true)]
        [Browsable(true)]
        public string Type { get; set; }

        [Browsable(true)]
        public SetupProperty Name { get; set; }

        [Browsable(true)]
        public string EventTypes { get; set; }

        [Browsable(true)]
        public string Synchronisation { get; set; }

        [Browsable(true)]
        public SetupProperty Sequence { get; set; }

        [Browsable(true)]
        public SetupProperty Data { get; set; }

        #endregion Public Constructors

        #region Protected Methods

        /// <summary>
        /// Registers a loaded receiver class for every parsed event type. A failure to parse the
        /// event types or to load the type ends the action with a warning result before anything is
        /// added.
        /// </summary>
        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPEventReceiverDefinitionCollection coll = ctx.GetSubobject<SPEventReceiverDefinitionCollection>();
            SPList list = ctx.GetSubobject<SPList>();
            SPContentType ct = ctx.GetSubobject<SPContentType>();

            string evtTypes = ctx.Eval(EventTypes);
            // A null list means the EventTypes text could not be parsed.
            IList<SPEventReceiverType> tps = EventReceiverUtility.ParseReceiverTypes(evtTypes);
            if (tps == null)
            {
                return SetupActionResult.CreateWarning("Invalid receiver types");
            }
            // Fallback when the parent supplied no collection: content type, then list, then the
            // web. This path never picks the site collection.
            if (coll == null)
            {
                if (ct != null)
                {
                    coll = ct.EventReceivers;
                }
                else if (list != null)
                {
                    coll = list.EventReceivers;
                }
                else
                {
                    coll = ctx.Web.EventReceivers;
                }
            }
            string name = ctx.Eval(Name);
            string tpName = ctx.Eval(Type);
            string assemblyName = ctx.Eval(Assembly);
            Type tp = CommonUtility.TryGetType(tpName, assemblyName);
            if (tp == null)
            {
                return SetupActionResult.CreateWarning(string.Format("Type {0} [{1}] not found", tpName, assemblyName));
            }
            SPEventReceiverSynchronization sync = SPEventReceiverSynchronization.Default;
            // Synchronisation is used as written rather than evaluated through the context, and is
            // matched to the enum ignoring case. On a failed match, TryParse writes the enum's
            // zero value to sync.
            if (!string.IsNullOrEmpty(this.Synchronisation))
            {
                Enum.TryParse<SPEventReceiverSynchronization>(Synchronisation, true, out sync);
            }
            string data = ctx.Eval(Data);
            int seq = ctx.Eval<int>(Sequence);
            // The utility reports whether it changed the collection. That flag becomes the result,
            // which the parent uses to decide on its Update.
            bool changed = EventReceiverUtility.AddEventReceivers(coll, tp, name, tps, seq, data, sync);
            return SetupActionResult.Create(changed);
        }

        #endregion Protected Methods
    }

    [SetupAction("RemoteEventReceiver")]
    public sealed class RemoteEventReceiverSetupAction : EventReceiverSetupAction
    {
        #region Public Constructors

        public RemoteEventReceiverSetupAction()
        {

        }

        [Browsable(true)]
        public SetupProperty Url { get; set; }

        [Browsable(true)]
        public SetupProperty Name { get; set; }

        [Browsable(true)]
        public string EventTypes { get; set; }

        [Browsable(true)]
        public string Synchronisation { get; set; }

        [Browsable(true)]
        public SetupProperty Sequence { get; set; }

        [Browsable(true)]
        public SetupProperty Data { get; set; }

        #endregion Public Constructors

        #region Protected Methods

        /// <summary>
        /// Same flow as the EventReceiver action, but registers an endpoint URL instead of a loaded
        /// type, so there is no type lookup and no missing-type warning.
        /// </summary>
        protected override SetupActionResult Execute(SetupContext ctx)
        {
            SPList list = ctx.GetSubobject<SPList>();
            SPContentType ct = ctx.GetSubobject<SPContentType>();

            string evtTypes = ctx.Eval(EventTypes);
            IList<SPEventReceiverType> tps = EventReceiverUtility.ParseReceiverTypes(evtTypes);
            if (tps == null)
            {
                return SetupActionResult.CreateWarning("Invalid receiver types");
            }
            SPEventReceiverDefinitionCollection coll = ctx.GetSubobject<SPEventReceiverDefinitionCollection>();
            // Every branch tests coll for null, so a collection supplied by the parent always
            // wins; otherwise the order is content type, list, web.
            if (coll == null && ct != null)
            {
                coll = ct.EventReceivers;
            }
            else if (coll == null && list != null)
            {
                coll = list.EventReceivers;
            }
            else if (coll == null)
            {
                coll = ctx.Web.EventReceivers;
            }
            string name = ctx.Eval(Name);
            string url = ctx.Eval(Url);
            SPEventReceiverSynchronization sync = SPEventReceiverSynchronization.Default;
            if (!string.IsNullOrEmpty(this.Synchronisation))
            {
                Enum.TryParse<SPEventReceiverSynchronization>(Synchronisation, true, out sync);
            }
            string data = ctx.Eval(Data);
            int seq = ctx.Eval<int>(Sequence);
            ctx.Log.Info(String.Format("Adding Remove Event Receiver '{0}': {1}", name, url));
            bool changed = EventReceiverUtility.AddRemoteEventReceivers(coll, name, url, tps, seq, data, sync);
            return SetupActionResult.Create(changed);
        }

        #endregion Protected Methods
    }
}
