// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// An event receiver registered on a site collection, web, list or content type.
    /// </summary>
    public sealed partial class SPEventReceiverDefinition
    {
        private readonly SPEventReceiverDefinitionCollection m_collection;
        private readonly Guid m_id;
        private string m_name;
        private SPEventReceiverType m_type;
        // Empty, not null, for a remote receiver, as SharePoint keeps them.
        private string m_assembly = "";
        private string m_class = "";
        private string m_data;
        private string m_url;
        private int m_sequenceNumber = 10000;
        private SPEventReceiverSynchronization m_synchronization;

        internal SPEventReceiverDefinition(SPEventReceiverDefinitionCollection collection, Guid id)
        {
            m_collection = collection;
            m_id = id;
        }

        public Guid Id
        {
            get { return m_id; }
        }

        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public SPEventReceiverType Type
        {
            get { return m_type; }
            set { m_type = value; }
        }

        public string Assembly
        {
            get { return m_assembly; }
            set { m_assembly = value; }
        }

        public string Class
        {
            get { return m_class; }
            set { m_class = value; }
        }

        public string Data
        {
            get { return m_data; }
            set { m_data = value; }
        }

        /// <summary>
        /// The URL of a remote event receiver.
        /// </summary>
        public string Url
        {
            get { return m_url; }
            set { m_url = value; }
        }

        public int SequenceNumber
        {
            get { return m_sequenceNumber; }
            set { m_sequenceNumber = value; }
        }

        public SPEventReceiverSynchronization Synchronization
        {
            get { return m_synchronization; }
            set { m_synchronization = value; }
        }

        /// <summary>
        /// Keeps the receiver in its collection (a receiver made by Add is kept from its first Update).
        /// </summary>
        public void Update()
        {
            m_collection.Keep(this);
        }

        public void Delete()
        {
            m_collection.Remove(this);
        }
    }

    /// <summary>
    /// The event receivers of a site collection, web, list or content type, ordered by sequence number.
    /// </summary>
    public sealed partial class SPEventReceiverDefinitionCollection : IEnumerable<SPEventReceiverDefinition>
    {
        private readonly List<SPEventReceiverDefinition> m_receivers = new List<SPEventReceiverDefinition>();

        public SPEventReceiverDefinitionCollection()
        {
        }

        /// <summary>
        /// A new receiver; it joins the collection on its Update.
        /// </summary>
        public SPEventReceiverDefinition Add()
        {
            return new SPEventReceiverDefinition(this, Guid.NewGuid());
        }

        /// <summary>
        /// The contentType argument is ignored in this stub, which only gives the new receiver the
        /// given id, while SharePoint uses it to tie the receiver to that content type.
        /// </summary>
        public SPEventReceiverDefinition Add(Guid receiverId, SPContentType contentType)
        {
            return new SPEventReceiverDefinition(this, receiverId);
        }

        /// <summary>
        /// Registers a receiver of the type, assembly and class at once.
        /// </summary>
        public void Add(SPEventReceiverType receiverType, string assembly, string className)
        {
            SPEventReceiverDefinition receiver = Add();
            receiver.Type = receiverType;
            receiver.Assembly = assembly;
            receiver.Class = className;
            receiver.Update();
        }

        /// <summary>
        /// The receiver with the id; throws ArgumentException when there is none.
        /// </summary>
        public SPEventReceiverDefinition this[Guid eventReceiverId]
        {
            get
            {
                SPEventReceiverDefinition receiver = m_receivers.Find(r => r.Id == eventReceiverId);
                if (receiver == null)
                {
                    throw new ArgumentException("Event receiver " + eventReceiverId + " not found.", "eventReceiverId");
                }
                return receiver;
            }
        }

        public SPEventReceiverDefinition this[int index]
        {
            get { return Sorted()[index]; }
        }

        public bool EventReceiverDefinitionExist(Guid eventReceiverId)
        {
            return m_receivers.Exists(r => r.Id == eventReceiverId);
        }

        public int Count
        {
            get { return m_receivers.Count; }
        }

        internal void Keep(SPEventReceiverDefinition receiver)
        {
            if (!m_receivers.Contains(receiver))
            {
                m_receivers.Add(receiver);
            }
        }

        internal void Remove(SPEventReceiverDefinition receiver)
        {
            m_receivers.Remove(receiver);
        }

        /// <summary>
        /// The receivers of one event type, by sequence number.
        /// </summary>
        internal IList<SPEventReceiverDefinition> OfType(SPEventReceiverType type)
        {
            return Sorted().FindAll(r => r.Type == type);
        }

        private List<SPEventReceiverDefinition> Sorted()
        {
            List<SPEventReceiverDefinition> sorted = new List<SPEventReceiverDefinition>(m_receivers);
            sorted.Sort((a, b) => a.SequenceNumber.CompareTo(b.SequenceNumber));
            return sorted;
        }

        public IEnumerator<SPEventReceiverDefinition> GetEnumerator()
        {
            return Sorted().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Base of event receivers. Whether events fire is kept per thread, as SharePoint keeps it for the
    /// code that runs in a receiver.
    /// </summary>
    public abstract partial class SPEventReceiverBase
    {
        [ThreadStatic]
        private static bool t_firingDisabled;

        protected bool EventFiringEnabled
        {
            get { return !t_firingDisabled; }
            set { t_firingDisabled = !value; }
        }

        /// <summary>
        /// False while code in this thread has switched event firing off.
        /// </summary>
        internal static bool FiringEnabled
        {
            get { return !t_firingDisabled; }
        }
    }

    /// <summary>
    /// Base of list item event receivers; each event does nothing unless overridden.
    /// </summary>
    public partial class SPItemEventReceiver : SPEventReceiverBase
    {
        public virtual void ItemAdding(SPItemEventProperties properties)
        {
        }

        public virtual void ItemUpdating(SPItemEventProperties properties)
        {
        }

        public virtual void ItemDeleting(SPItemEventProperties properties)
        {
        }

        public virtual void ItemAdded(SPItemEventProperties properties)
        {
        }

        public virtual void ItemUpdated(SPItemEventProperties properties)
        {
        }

        public virtual void ItemDeleted(SPItemEventProperties properties)
        {
        }
    }

    /// <summary>
    /// What every event receiver is told.
    /// </summary>
    public abstract partial class SPEventPropertiesBase
    {
        private readonly SPEventReceiverType m_eventType;
        private SPEventReceiverStatus m_status = SPEventReceiverStatus.Continue;
        private string m_errorMessage;
        private string m_receiverData;

        internal SPEventPropertiesBase(SPEventReceiverType eventType)
        {
            m_eventType = eventType;
        }

        public SPEventReceiverType EventType
        {
            get { return m_eventType; }
        }

        public SPEventReceiverStatus Status
        {
            get { return m_status; }
            set { m_status = value; }
        }

        public string ErrorMessage
        {
            get { return m_errorMessage; }
            set { m_errorMessage = value; }
        }

        public string ReceiverData
        {
            get { return m_receiverData; }
            internal set { m_receiverData = value; }
        }
    }

    /// <summary>
    /// What a list item event receiver is told: the web, list and item, and the field values before and after.
    /// </summary>
    public sealed partial class SPItemEventProperties : SPEventPropertiesBase, IDisposable
    {
        private readonly SPWeb m_web;
        private readonly SPList m_list;
        private readonly SPListItem m_listItem;
        private readonly int m_listItemId;
        private readonly SPItemEventDataCollection m_beforeProperties = new SPItemEventDataCollection();
        private readonly SPItemEventDataCollection m_afterProperties = new SPItemEventDataCollection();

        internal SPItemEventProperties(SPEventReceiverType eventType, SPList list, SPListItem listItem, int listItemId) : base(eventType)
        {
            m_list = list;
            m_web = list == null ? null : list.ParentWeb;
            m_listItem = listItem;
            m_listItemId = listItemId;
        }

        public SPWeb Web
        {
            get { return m_web; }
        }

        public SPList List
        {
            get { return m_list; }
        }

        public Guid ListId
        {
            get { return m_list == null ? Guid.Empty : m_list.ID; }
        }

        public string ListTitle
        {
            get { return m_list == null ? null : m_list.Title; }
        }

        public SPListItem ListItem
        {
            get { return m_listItem; }
        }

        public int ListItemId
        {
            get { return m_listItemId; }
        }

        public string WebUrl
        {
            get { return m_web == null ? null : m_web.Url; }
        }

        public SPItemEventDataCollection BeforeProperties
        {
            get { return m_beforeProperties; }
        }

        public SPItemEventDataCollection AfterProperties
        {
            get { return m_afterProperties; }
        }

        /// <summary>
        /// The web of the event (the same in-memory web).
        /// </summary>
        public SPWeb OpenWeb()
        {
            return m_web;
        }

        /// <summary>
        /// The body is empty here, while SharePoint's Dispose releases the SPWeb and SPSite objects
        /// the properties opened.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Field values of an item event, by internal name.
    /// </summary>
    public sealed partial class SPItemEventDataCollection : IEnumerable
    {
        private readonly Hashtable m_values = new Hashtable(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The value of the field, or null.
        /// </summary>
        public object this[string fieldName]
        {
            get { return m_values[fieldName]; }
            set { m_values[fieldName] = value; }
        }

        public int Count
        {
            get { return m_values.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return m_values.GetEnumerator();
        }
    }

    /// <summary>
    /// What a list event receiver is told.
    /// </summary>
    public sealed partial class SPListEventProperties : SPEventPropertiesBase, IDisposable
    {
        private readonly SPList m_list;

        internal SPListEventProperties(SPEventReceiverType eventType, SPList list) : base(eventType)
        {
            m_list = list;
        }

        public SPWeb Web
        {
            get { return m_list == null ? null : m_list.ParentWeb; }
        }

        public SPList List
        {
            get { return m_list; }
        }

        public Guid ListId
        {
            get { return m_list == null ? Guid.Empty : m_list.ID; }
        }

        /// <summary>
        /// Empty in this stub, as in SPItemEventProperties, unlike SharePoint, which releases the
        /// objects the properties opened.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// What a web event receiver is told.
    /// </summary>
    public sealed partial class SPWebEventProperties : SPEventPropertiesBase, IDisposable
    {
        private readonly SPWeb m_web;

        internal SPWebEventProperties(SPEventReceiverType eventType, SPWeb web) : base(eventType)
        {
            m_web = web;
        }

        public SPWeb Web
        {
            get { return m_web; }
        }

        public string FullUrl
        {
            get { return m_web == null ? null : m_web.Url; }
        }

        public string ServerRelativeUrl
        {
            get { return m_web == null ? null : m_web.ServerRelativeUrl; }
        }

        /// <summary>
        /// Empty in this stub, unlike SharePoint, which releases the objects the properties opened.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public enum SPEventReceiverType
    {
        InvalidReceiver = -1,
        ItemAdding = 1,
        ItemUpdating = 2,
        ItemDeleting = 3,
        ItemCheckingIn = 4,
        ItemCheckingOut = 5,
        ItemUncheckingOut = 6,
        ItemAttachmentAdding = 7,
        ItemAttachmentDeleting = 8,
        ItemFileMoving = 9,
        ItemVersionDeleting = 11,
        FieldAdding = 101,
        FieldUpdating = 102,
        FieldDeleting = 103,
        ListAdding = 104,
        ListDeleting = 105,
        SiteDeleting = 201,
        WebDeleting = 202,
        WebMoving = 203,
        WebAdding = 204,
        GroupAdding = 301,
        GroupUpdating = 302,
        GroupDeleting = 303,
        GroupUserAdding = 304,
        GroupUserDeleting = 305,
        RoleDefinitionAdding = 306,
        RoleDefinitionUpdating = 307,
        RoleDefinitionDeleting = 308,
        RoleAssignmentAdding = 309,
        RoleAssignmentDeleting = 310,
        InheritanceBreaking = 311,
        InheritanceResetting = 312,
        WorkflowStarting = 501,
        ItemAdded = 10001,
        ItemUpdated = 10002,
        ItemDeleted = 10003,
        ItemCheckedIn = 10004,
        ItemCheckedOut = 10005,
        ItemUncheckedOut = 10006,
        ItemAttachmentAdded = 10007,
        ItemAttachmentDeleted = 10008,
        ItemFileMoved = 10009,
        ItemFileConverted = 10010,
        ItemVersionDeleted = 10011,
        FieldAdded = 10101,
        FieldUpdated = 10102,
        FieldDeleted = 10103,
        ListAdded = 10104,
        ListDeleted = 10105,
        SiteDeleted = 10201,
        WebDeleted = 10202,
        WebMoved = 10203,
        WebProvisioned = 10204,
        GroupAdded = 10301,
        GroupUpdated = 10302,
        GroupDeleted = 10303,
        GroupUserAdded = 10304,
        GroupUserDeleted = 10305,
        RoleDefinitionAdded = 10306,
        RoleDefinitionUpdated = 10307,
        RoleDefinitionDeleted = 10308,
        RoleAssignmentAdded = 10309,
        RoleAssignmentDeleted = 10310,
        InheritanceBroken = 10311,
        InheritanceReset = 10312,
        WorkflowStarted = 10501,
        WorkflowPostponed = 10502,
        WorkflowCompleted = 10503,
        EntityInstanceAdded = 10601,
        EntityInstanceUpdated = 10602,
        EntityInstanceDeleted = 10603,
        AppInstalled = 10701,
        AppUpgraded = 10702,
        AppUninstalling = 10703,
        EmailReceived = 20000,
        ContextEvent = 32766
    }

    public enum SPEventReceiverSynchronization
    {
        Default = 0,
        Synchronous = 1,
        Asynchronous = 2
    }

    public enum SPEventReceiverStatus
    {
        Continue = 0,
        CancelNoError = 1,
        CancelWithError = 2,
        CancelWithRedirectUrl = 3
    }
}
