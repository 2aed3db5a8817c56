// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// An app (add-in) package. Nothing here reads app packages; an app only makes instances of itself in webs.
    /// </summary>
    public sealed partial class SPApp
    {
        private readonly Guid m_id = Guid.NewGuid();

        public Guid Id
        {
            get { return m_id; }
        }

        /// <summary>
        /// Makes an instance of the app in the web, not yet installed; returns its id.
        /// </summary>
        public Guid CreateAppInstance(SPWeb web)
        {
            SPAppInstance instance = new SPAppInstance(this, web);
            web.AppInstances[instance.Id] = instance;
            return instance.Id;
        }
    }

    /// <summary>
    /// An app in a web.
    /// </summary>
    public sealed partial class SPAppInstance
    {
        private readonly Guid m_id = Guid.NewGuid();
        private readonly SPApp m_app;
        private readonly SPWeb m_web;

        internal SPAppInstance(SPApp app, SPWeb web)
        {
            m_app = app;
            m_web = web;
            Status = SPAppInstanceStatus.Initialized;
        }

        public Guid Id
        {
            get { return m_id; }
        }

        public SPApp App
        {
            get { return m_app; }
        }

        public SPAppInstanceStatus Status { get; private set; }

        /// <summary>
        /// Marks the instance installed (there is no app web to provision here).
        /// </summary>
        public void Install()
        {
            Status = SPAppInstanceStatus.Installed;
        }
    }

    public enum SPAppInstanceStatus
    {
        InvalidStatus = 0,
        Installing = 1,
        Canceling = 2,
        Uninstalling = 3,
        Installed = 4,
        Upgrading = 5,
        Initialized = 6
    }

    /// <summary>
    /// Finds app instances.
    /// </summary>
    public static partial class SPAppCatalog
    {
        /// <summary>
        /// The app instance of the web with the id, or null.
        /// </summary>
        public static SPAppInstance GetAppInstance(SPWeb web, Guid appInstanceId)
        {
            SPAppInstance instance;
            web.AppInstances.TryGetValue(appInstanceId, out instance);
            return instance;
        }
    }
}

namespace Microsoft.SharePoint
{
    public partial class SPWeb
    {
        private Dictionary<Guid, Microsoft.SharePoint.Administration.SPAppInstance> m_appInstances;

        internal Dictionary<Guid, Microsoft.SharePoint.Administration.SPAppInstance> AppInstances
        {
            get { return m_appInstances ?? (m_appInstances = new Dictionary<Guid, Microsoft.SharePoint.Administration.SPAppInstance>()); }
        }
    }
}
