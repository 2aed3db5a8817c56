// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using AspWebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>
    /// The web parts of one page, without a page request. Each manager opened on a page makes fresh
    /// web part objects from what the page keeps; AddWebPart, SaveChanges, MoveWebPart, CloseWebPart,
    /// OpenWebPart, DeleteWebPart and SPConnectWebParts write back into the page.
    /// </summary>
    public sealed partial class SPLimitedWebPartManager : IDisposable
    {
        private readonly SPWeb m_web;
        private readonly WebPartPageState m_page;
        private readonly PersonalizationScope m_scope;
        private readonly List<AspWebPart> m_parts = new List<AspWebPart>();
        private readonly Dictionary<AspWebPart, StoredWebPart> m_entries = new Dictionary<AspWebPart, StoredWebPart>();

        internal SPLimitedWebPartManager(SPWeb web, WebPartPageState page, PersonalizationScope scope)
        {
            m_web = web;
            m_page = page;
            m_scope = scope;
            foreach (StoredWebPart entry in page.Parts.OrderBy(p => p.ZoneId, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.ZoneIndex))
            {
                AspWebPart part = entry.State.Create();
                entry.ApplyTo(part);
                m_parts.Add(part);
                m_entries.Add(part, entry);
            }
        }

        public SPWeb Web
        {
            get { return m_web; }
        }

        public PersonalizationScope Scope
        {
            get { return m_scope; }
        }

        public SPLimitedWebPartCollection WebParts
        {
            get { return new SPLimitedWebPartCollection(m_parts); }
        }

        /// <summary>
        /// The connections between the web parts of the page.
        /// </summary>
        public SPWebPartConnectionCollection SPWebPartConnections
        {
            get
            {
                List<SPWebPartConnection> connections = new List<SPWebPartConnection>();
                foreach (StoredConnection stored in m_page.Connections)
                {
                    AspWebPart provider = WebParts[stored.ProviderId];
                    AspWebPart consumer = WebParts[stored.ConsumerId];
                    connections.Add(new SPWebPartConnection(stored, provider, consumer,
                        FindPoint(GetProviderConnectionPoints(provider), stored.ProviderConnectionPointId),
                        FindPoint(GetConsumerConnectionPoints(consumer), stored.ConsumerConnectionPointId)));
                }
                return new SPWebPartConnectionCollection(connections);
            }
        }

        /// <summary>
        /// Adds the web part to the zone at the index and keeps it in the page.
        /// </summary>
        public void AddWebPart(AspWebPart webPart, string zoneId, int zoneIndex)
        {
            if (webPart == null)
            {
                throw new ArgumentNullException("webPart");
            }
            if (string.IsNullOrEmpty(webPart.ID) || WebParts[webPart.ID] != null)
            {
                webPart.ID = "g_" + Guid.NewGuid().ToString().Replace('-', '_');
            }
            StoredWebPart entry = new StoredWebPart();
            entry.Id = webPart.ID;
            entry.ZoneId = zoneId;
            entry.ZoneIndex = zoneIndex;
            entry.State = WebPartState.Capture(webPart);
            entry.ApplyTo(webPart);
            m_page.Parts.Add(entry);
            m_parts.Add(webPart);
            m_entries[webPart] = entry;
        }

        /// <summary>
        /// Keeps the current settings of the web part in the page.
        /// </summary>
        public void SaveChanges(AspWebPart webPart)
        {
            StoredWebPart entry = GetEntry(webPart);
            entry.State = WebPartState.Capture(webPart);
        }

        public void MoveWebPart(AspWebPart webPart, string zoneId, int zoneIndex)
        {
            StoredWebPart entry = GetEntry(webPart);
            entry.ZoneId = zoneId;
            entry.ZoneIndex = zoneIndex;
            entry.ApplyTo(webPart);
        }

        public void CloseWebPart(AspWebPart webPart)
        {
            StoredWebPart entry = GetEntry(webPart);
            entry.IsClosed = true;
            entry.ApplyTo(webPart);
        }

        public void OpenWebPart(AspWebPart webPart)
        {
            StoredWebPart entry = GetEntry(webPart);
            entry.IsClosed = false;
            entry.ApplyTo(webPart);
        }

        /// <summary>
        /// Removes the web part (and its connections) from the page.
        /// </summary>
        public void DeleteWebPart(AspWebPart webPart)
        {
            StoredWebPart entry = GetEntry(webPart);
            m_page.Parts.Remove(entry);
            m_page.Connections.RemoveAll(c => c.ProviderId == entry.Id || c.ConsumerId == entry.Id);
            m_parts.Remove(webPart);
            m_entries.Remove(webPart);
        }

        public string GetZoneID(AspWebPart webPart)
        {
            return GetEntry(webPart).ZoneId;
        }

        /// <summary>
        /// Makes a web part from a .webpart (v3) or .dwp (v2) definition: the type it names, with the properties it sets.
        /// The part is not added to the page.
        /// </summary>
        public AspWebPart ImportWebPart(XmlReader reader, out string errorMessage)
        {
            errorMessage = null;
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(reader);
            WebPartState state = WebPartState.Parse(doc.DocumentElement);
            return state.Create();
        }

        /// <summary>
        /// Writes the web part as a .webpart (v3) definition.
        /// </summary>
        public void ExportWebPart(AspWebPart webPart, XmlWriter writer)
        {
            WebPartState.Capture(webPart).Write(writer);
        }

        /// <summary>
        /// Connects a provider to a consumer and keeps the connection in the page.
        /// The transformer (SharePoint types it WebPartTransformer, which Mono's System.Web lacks) is kept as it is.
        /// </summary>
        public SPWebPartConnection SPConnectWebParts(AspWebPart provider, ProviderConnectionPoint providerConnectionPoint, AspWebPart consumer, ConsumerConnectionPoint consumerConnectionPoint, object transformer)
        {
            StoredWebPart providerEntry = GetEntry(provider);
            StoredWebPart consumerEntry = GetEntry(consumer);
            if (providerConnectionPoint == null || consumerConnectionPoint == null)
            {
                throw new ArgumentNullException(providerConnectionPoint == null ? "providerConnectionPoint" : "consumerConnectionPoint");
            }
            StoredConnection stored = new StoredConnection();
            stored.Id = "c" + Guid.NewGuid().ToString("N");
            stored.ProviderId = providerEntry.Id;
            stored.ConsumerId = consumerEntry.Id;
            stored.ProviderConnectionPointId = providerConnectionPoint.ID;
            stored.ConsumerConnectionPointId = consumerConnectionPoint.ID;
            stored.Transformer = transformer;
            m_page.Connections.Add(stored);
            return new SPWebPartConnection(stored, provider, consumer, providerConnectionPoint, consumerConnectionPoint);
        }

        /// <summary>
        /// The provider connection points of the web part (the data form web parts give their row).
        /// </summary>
        public IList<ProviderConnectionPoint> GetProviderConnectionPoints(AspWebPart webPart)
        {
            List<ProviderConnectionPoint> points = new List<ProviderConnectionPoint>();
            if (webPart is DataFormWebPart)
            {
                points.Add(new ProviderConnectionPoint(DataFormWebPart.GetCallback("GetRowProvider"), typeof(IWebPartRow), webPart.GetType(), "Row", DataFormWebPart.RowProviderId, true));
            }
            return points;
        }

        /// <summary>
        /// The consumer connection points of the web part (the data form web parts take filter parameters).
        /// </summary>
        public IList<ConsumerConnectionPoint> GetConsumerConnectionPoints(AspWebPart webPart)
        {
            List<ConsumerConnectionPoint> points = new List<ConsumerConnectionPoint>();
            if (webPart is DataFormWebPart)
            {
                points.Add(new ConsumerConnectionPoint(DataFormWebPart.GetCallback("SetFilterProvider"), typeof(IWebPartParameters), webPart.GetType(), "Filter", DataFormWebPart.FilterConsumerId, true));
            }
            return points;
        }

        /// <summary>
        /// Nothing to release: the page keeps its web parts.
        /// </summary>
        public void Dispose()
        {
        }

        private static T FindPoint<T>(IList<T> points, string id) where T : ConnectionPoint
        {
            foreach (T point in points)
            {
                if (point.ID == id)
                {
                    return point;
                }
            }
            return null;
        }

        private StoredWebPart GetEntry(AspWebPart webPart)
        {
            if (webPart == null)
            {
                throw new ArgumentNullException("webPart");
            }
            StoredWebPart entry;
            if (!m_entries.TryGetValue(webPart, out entry))
            {
                throw new ArgumentException("The web part is not on this page.", "webPart");
            }
            return entry;
        }
    }

    /// <summary>
    /// The web parts of a page, in zone order.
    /// </summary>
    public sealed partial class SPLimitedWebPartCollection : IEnumerable
    {
        private readonly List<AspWebPart> m_parts;

        internal SPLimitedWebPartCollection(List<AspWebPart> parts)
        {
            m_parts = parts;
        }

        public int Count
        {
            get { return m_parts.Count; }
        }

        public AspWebPart this[int index]
        {
            get { return m_parts[index]; }
        }

        /// <summary>
        /// The web part with the ID (storage key "g_…" or the id given), or null.
        /// </summary>
        public AspWebPart this[string id]
        {
            get { return m_parts.FirstOrDefault(p => string.Equals(p.ID, id, StringComparison.OrdinalIgnoreCase)); }
        }

        public AspWebPart this[Guid storageKey]
        {
            get { return this["g_" + storageKey.ToString().Replace('-', '_')]; }
        }

        public IEnumerator GetEnumerator()
        {
            return m_parts.ToList().GetEnumerator();
        }
    }

    /// <summary>
    /// A connection between two web parts of a page.
    /// </summary>
    public sealed partial class SPWebPartConnection
    {
        private readonly StoredConnection m_stored;
        private readonly AspWebPart m_provider;
        private readonly AspWebPart m_consumer;
        private readonly ProviderConnectionPoint m_providerConnectionPoint;
        private readonly ConsumerConnectionPoint m_consumerConnectionPoint;

        internal SPWebPartConnection(StoredConnection stored, AspWebPart provider, AspWebPart consumer, ProviderConnectionPoint providerConnectionPoint, ConsumerConnectionPoint consumerConnectionPoint)
        {
            m_stored = stored;
            m_provider = provider;
            m_consumer = consumer;
            m_providerConnectionPoint = providerConnectionPoint;
            m_consumerConnectionPoint = consumerConnectionPoint;
        }

        public string ID
        {
            get { return m_stored.Id; }
        }

        public string ProviderID
        {
            get { return m_stored.ProviderId; }
        }

        public string ConsumerID
        {
            get { return m_stored.ConsumerId; }
        }

        public AspWebPart Provider
        {
            get { return m_provider; }
        }

        public AspWebPart Consumer
        {
            get { return m_consumer; }
        }

        public ProviderConnectionPoint ProviderConnectionPoint
        {
            get { return m_providerConnectionPoint; }
        }

        public ConsumerConnectionPoint ConsumerConnectionPoint
        {
            get { return m_consumerConnectionPoint; }
        }

        /// <summary>
        /// The transformer given when the parts were connected (SharePoint types it WebPartTransformer).
        /// </summary>
        public object Transformer
        {
            get { return m_stored.Transformer; }
        }
    }

    /// <summary>
    /// The connections of a page.
    /// </summary>
    public sealed partial class SPWebPartConnectionCollection : IEnumerable
    {
        private readonly List<SPWebPartConnection> m_connections;

        internal SPWebPartConnectionCollection(List<SPWebPartConnection> connections)
        {
            m_connections = connections;
        }

        public int Count
        {
            get { return m_connections.Count; }
        }

        public SPWebPartConnection this[int index]
        {
            get { return m_connections[index]; }
        }

        public IEnumerator GetEnumerator()
        {
            return m_connections.GetEnumerator();
        }
    }

    /// <summary>
    /// Turns the row of a provider into the parameters of a consumer, field by field.
    /// (SharePoint derives it from WebPartTransformer, which Mono's System.Web lacks.)
    /// </summary>
    public sealed partial class SPRowToParametersTransformer
    {
        private string[] m_providerFieldNames = new string[0];
        private string[] m_consumerFieldNames = new string[0];

        public string[] ProviderFieldNames
        {
            get { return m_providerFieldNames; }
            set { m_providerFieldNames = value ?? new string[0]; }
        }

        public string[] ConsumerFieldNames
        {
            get { return m_consumerFieldNames; }
            set { m_consumerFieldNames = value ?? new string[0]; }
        }
    }

    /// <summary>
    /// What a page keeps: its web parts and their connections.
    /// </summary>
    internal sealed class WebPartPageState
    {
        public readonly List<StoredWebPart> Parts = new List<StoredWebPart>();
        public readonly List<StoredConnection> Connections = new List<StoredConnection>();
    }

    internal sealed class StoredConnection
    {
        public string Id;
        public string ProviderId;
        public string ConsumerId;
        public string ProviderConnectionPointId;
        public string ConsumerConnectionPointId;
        public object Transformer;
    }

    /// <summary>
    /// One web part as the page keeps it: id, zone, index, closed flag and settings.
    /// </summary>
    internal sealed class StoredWebPart
    {
        public string Id;
        public string ZoneId;
        public int ZoneIndex;
        public bool IsClosed;
        public WebPartState State;

        /// <summary>
        /// Gives the instance the page's id, zone, index and closed flag. ASP.NET keeps ZoneIndex and IsClosed
        /// behind read-only properties (the web part manager sets them), so they are set through their fields.
        /// </summary>
        public void ApplyTo(AspWebPart part)
        {
            part.ID = Id;
            WebPart spPart = part as WebPart;
            if (spPart != null)
            {
                spPart.ZoneID = ZoneId;
            }
            SetHidden(part, "ZoneIndex", ZoneIndex);
            SetHidden(part, "IsClosed", IsClosed);
        }

        private static void SetHidden(AspWebPart part, string propertyName, object value)
        {
            PropertyInfo property = typeof(AspWebPart).GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null && property.GetSetMethod(true) != null)
            {
                property.SetValue(part, value, null);
                return;
            }
            string wanted = propertyName.ToLowerInvariant();
            foreach (FieldInfo field in typeof(AspWebPart).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                string name = field.Name.TrimStart('_').ToLowerInvariant();
                if (name == wanted && field.FieldType == value.GetType())
                {
                    field.SetValue(part, value);
                    return;
                }
            }
        }
    }
}
