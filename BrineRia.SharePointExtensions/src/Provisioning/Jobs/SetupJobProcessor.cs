/*
 * Queues and processes setup work items that carry a setup definition as their text payload. The
 * static StartJob overloads add a work item on a site's root web through CreateJob, storing the
 * definition's Url as the payload and marking the item with ItemIdForSiteUpdate. An instance built
 * from an SPWorkItem parses that payload back with SetupDefinition.Read. Run then executes it
 * through SetupProvisioner in a context opened for the item's site and web, and DeleteWorkItemFrom
 * removes the item from a work item collection. Dispose releases only the context handed to the
 * other constructor.
 */
using System;
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Actions;
using BrineRia.SharePointExtensions.Provisioning.Conditions;

namespace BrineRia.SharePointExtensions.Provisioning.Jobs
{
    public sealed class SetupJobProcessor : IDisposable
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(SetupJobProcessor));

        // instance variables
        private const int ItemIdDefault = 1;
        /// <summary>
        /// Run executes only work items with this item id. CreateJob stamps the items it adds with
        /// this value.
        /// </summary>
        private const int ItemIdForSiteUpdate = 2;

        /// <summary>
        /// Set only by the work item constructor and cleared after deletion. It is null for
        /// instances built from a context and payload, so Run does nothing for those.
        /// </summary>
        private SPWorkItem workitem;
        /// <summary>
        /// A context supplied by the caller. Dispose disposes it, so the processor takes ownership
        /// once it is passed in.
        /// </summary>
        private SharePointContext spctx;

        private SetupDefinition payload;

        public SetupDefinition Payload

        {
            get
            {
                return payload;
            }
            private set
            {
                payload = value;
            }
        }

        public SetupJobProcessor(SharePointContext spctx, SetupDefinition payload)
        {
            this.spctx = spctx;
            this.Payload = payload;
        }
        public SetupJobProcessor(SPWorkItem item)
        {
            this.workitem = item;
            // The text payload holds the definition's Url as written by CreateJob. A null result
            // makes Run return false.
            this.Payload = SetupDefinition.Read(item.TextPayload);
        }

        /// <summary>
        /// Returns true both after a successful setup and when nothing qualifies to run, such as a
        /// missing work item or a different ItemId. Any exception from the setup is logged and
        /// reported as false.
        /// </summary>
        public bool Run()
        {
            if (this.Payload == null)
                return false;

            try
            {
                if ((workitem != null) && (workitem.ItemId == ItemIdForSiteUpdate))
                {
                    // A fresh context per run is opened for the item's site and web and disposed
                    // here, independent of spctx.
                    using (SharePointContext spctx = CreateWorkItemContext())
                    {
                        SetupProvisioner.Execute(spctx, this.Payload);
                    }
                }
                return true;
            }
            catch (Exception err)
            {
                s_log.Error("Failed to run setup", err);
                return false;
            }
        }

        /// <summary>
        /// Removes this processor's work item from a sub-collection narrowed to the item's site and
        /// web. Failures are logged, not thrown. The workitem field is cleared afterwards either
        /// way, so the processor no longer refers to the item.
        /// </summary>
        public void DeleteWorkItemFrom(SPWorkItemCollection workItems)
        {
            using (SharePointContext spctx = CreateWorkItemContext())
            {
                SPSite site = spctx.Site;
                SPWeb web = spctx.Web;

                string msg = "";
                try
                {
                    // msg records the step in progress, so the logged error names the call that
                    // failed.
                    msg = "Unable to create Sub-WorkItemCollection.";
                    SPWorkItemCollection workitemSubCollection = workItems.SubCollection(site, web, 0, 1);

                    msg = "Unable to delete Item from Sub-WorkItemCollection.";
                    workitemSubCollection.DeleteWorkItem(workitem.Id);
                }
                catch (Exception e)
                {
                    if (s_log.IsErrorEnabled)
                        s_log.Error(msg, e);
                }
                workitem = null;
            }
        }

        /// <summary>
        /// Only spctx is disposed here; contexts from CreateWorkItemContext are disposed by their
        /// using blocks.
        /// </summary>
        public void Dispose()
        {
            if (spctx != null)
                spctx.Dispose();
        }

        //
        // Static Methods
        // --------------

        public static bool StartJob(SetupDefinition definition)
        {
            bool ok = false;
            // Queues through a system context from OpenAsSystem and attributes the work item to
            // that context's current user id.
            using (SharePointContext spctx = SharePointContext.OpenAsSystem(String.Empty))
            {
                ok = CreateJob(spctx.Site, definition, spctx.Web.CurrentUser.ID);
            }
            return ok;
        }

        public static bool StartJob(SharePointContext spctx, SetupDefinition definition)
        {
            if (s_log.IsDebugEnabled)
                s_log.Debug("Creating work item job ...");

            bool ok = false;
            // The site is reopened by id inside the elevated delegate, because an SPSite created
            // outside it keeps the original user's rights. The user id is still read from the
            // caller's context, so the item records the requesting user.
            SPSecurity.RunWithElevatedPrivileges(
                delegate()
                {
                    using (SPSite site = new SPSite(spctx.Site.ID))
                    {
                        ok = CreateJob(site, definition, spctx.Web.CurrentUser.ID);
                    }
                }
            );
            return ok;
        }

        /// <summary>
        /// Returns false without adding anything when the definition has no Url or when any call
        /// throws. It returns true only after AddWorkItem succeeds.
        /// </summary>
        private static bool CreateJob(SPSite site, SetupDefinition definition, int userId)
        {
            if (s_log.IsDebugEnabled)
                s_log.Debug("Creating work item job ...");

            try
            {
                SPWeb rootWeb = site.RootWeb;

                Guid workItemId = Guid.Empty;
                Guid name = Guid.Empty;
                Guid webId = rootWeb.ID;
                Guid parentId = Guid.Empty;
                Guid buildReportGuid = Guid.Empty;
                int maxLoggedErrors = Int32.MaxValue;

                // The definition's Url becomes the whole text payload; an empty one means no work
                // item is queued.
                string description = definition.Url;
                if (!String.IsNullOrEmpty(description))
                {
                    if (s_log.IsDebugEnabled)
                        s_log.Debug(string.Format("Add work item for site: '{0}'", site.Url));

                    // Scheduled at UtcNow under the setup work item type. The item uses
                    // ItemIdForSiteUpdate, the value Run checks before executing.
                    workItemId = site.AddWorkItem(
                            name
                        , DateTime.UtcNow
                        , SetupJobConstants.JobWorkItemTypeId
                        , rootWeb.ID
                        , webId
                        , ItemIdForSiteUpdate
                        , true
                        , Guid.Empty
                        , parentId
                        , userId
                        , null
                        , description
                        , buildReportGuid
                        );

                    if (s_log.IsInfoEnabled)
                        s_log.Info(string.Format("Created work item {0} with payload '{1}'.", workItemId, description));
                }
                else
                {
                    if (s_log.IsErrorEnabled)
                        s_log.Error(string.Format("No work item created due to missing payload."));

                    return false;
                }
            }
            catch (Exception err)
            {
                if (s_log.IsErrorEnabled)
                    s_log.Error(string.Format("ERROR: No work item of type '{0}' created.", SetupJobConstants.JobWorkItemTypeId), err);

                return false;
            }

            return true;
        }

        //
        // Private Methods
        // --------------

        private SharePointContext CreateWorkItemContext()
        {
            // Opens a new context for the work item's site and web; the caller must dispose it.
            return SharePointContext.Open(workitem.SiteId, workitem.WebId);
        }
        private SharePointContext GetContext()
        {
            if (spctx == null)
                spctx = SharePointContext.Open(workitem.SiteId, workitem.WebId);
            return spctx;
        }
    }
}
