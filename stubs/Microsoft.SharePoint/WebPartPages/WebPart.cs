// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Reflection;
using System.Web.UI.WebControls.WebParts;
using System.Xml;

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>
    /// SharePoint's own web part base: an ASP.NET web part that knows its zone.
    /// </summary>
    public abstract partial class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        private string m_zoneId;

        public string ZoneID
        {
            get { return m_zoneId; }
            set { m_zoneId = value; }
        }

        /// <summary>
        /// The height as text ("200px"; empty for none), kept in ASP.NET's Height.
        /// </summary>
        public new string Height
        {
            get { return base.Height.IsEmpty ? string.Empty : base.Height.ToString(System.Globalization.CultureInfo.InvariantCulture); }
            set { base.Height = string.IsNullOrEmpty(value) ? System.Web.UI.WebControls.Unit.Empty : System.Web.UI.WebControls.Unit.Parse(value, System.Globalization.CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// The width as text ("300px"; empty for none), kept in ASP.NET's Width.
        /// </summary>
        public new string Width
        {
            get { return base.Width.IsEmpty ? string.Empty : base.Width.ToString(System.Globalization.CultureInfo.InvariantCulture); }
            set { base.Width = string.IsNullOrEmpty(value) ? System.Web.UI.WebControls.Unit.Empty : System.Web.UI.WebControls.Unit.Parse(value, System.Globalization.CultureInfo.InvariantCulture); }
        }
    }

    /// <summary>
    /// A web part that shows a piece of HTML (its Content) or the content found at ContentLink.
    /// Rendering writes the content as it is.
    /// </summary>
    public partial class ContentEditorWebPart : WebPart
    {
        private XmlElement m_content;
        private string m_contentLink;

        public XmlElement Content
        {
            get { return m_content; }
            set { m_content = value; }
        }

        public string ContentLink
        {
            get { return m_contentLink; }
            set { m_contentLink = value; }
        }

        protected override void RenderContents(System.Web.UI.HtmlTextWriter writer)
        {
            if (m_content != null)
            {
                writer.Write(m_content.InnerText);
            }
        }
    }

    /// <summary>
    /// A web part that holds a piece of script or HTML (its Content) and writes it out as it is.
    /// </summary>
    public partial class ScriptEditorWebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        private string m_content;

        public string Content
        {
            get { return m_content; }
            set { m_content = value; }
        }

        protected override void RenderContents(System.Web.UI.HtmlTextWriter writer)
        {
            writer.Write(m_content);
        }
    }

    /// <summary>
    /// A web part that shows the data of a data source through XSL. The stand-in keeps the
    /// settings (list, bindings, data sources, XSL) and renders nothing: no XSLT data view engine runs here.
    /// </summary>
    public partial class DataFormWebPart : WebPart
    {
        /// <summary>
        /// The flags of the view the web part shows.
        /// </summary>
        public SPViewFlags ViewFlags { get; set; }

        internal const string RowProviderId = "DFWP Row Provider ID";
        internal const string FilterConsumerId = "DFWP Filter Consumer ID";
        private Guid m_listId;
        private string m_listName;
        private Guid m_webId;
        private string m_parameterBindings;
        private string m_dataSourcesString;
        private string m_xsl;
        private string m_xslLink;
        private IWebPartParameters m_filterProvider;

        public Guid ListId
        {
            get { return m_listId; }
            set { m_listId = value; }
        }

        /// <summary>
        /// The list id as "{GUID}" text; setting it sets ListId as well.
        /// </summary>
        public string ListName
        {
            get { return m_listName; }
            set
            {
                m_listName = value;
                Guid id;
                if (Guid.TryParse(value, out id))
                {
                    m_listId = id;
                }
            }
        }

        public Guid WebId
        {
            get { return m_webId; }
            set { m_webId = value; }
        }

        public string ParameterBindings
        {
            get { return m_parameterBindings; }
            set { m_parameterBindings = value; }
        }

        public string DataSourcesString
        {
            get { return m_dataSourcesString; }
            set { m_dataSourcesString = value; }
        }

        public string Xsl
        {
            get { return m_xsl; }
            set { m_xsl = value; }
        }

        public string XslLink
        {
            get { return m_xslLink; }
            set { m_xslLink = value; }
        }

        /// <summary>
        /// Connection callback: this part gives its current row to a consumer.
        /// </summary>
        internal IWebPartRow GetRowProvider()
        {
            return null;
        }

        /// <summary>
        /// Connection callback: this part takes filter parameters from a provider.
        /// </summary>
        internal void SetFilterProvider(IWebPartParameters provider)
        {
            m_filterProvider = provider;
        }

        internal static MethodInfo GetCallback(string name)
        {
            return typeof(DataFormWebPart).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic);
        }
    }

    /// <summary>
    /// A data view web part (the older name of the data form web part).
    /// </summary>
    public partial class DataViewWebPart : DataFormWebPart
    {
    }

    /// <summary>
    /// Base of the XSLT list web parts: a data form web part bound to a list view.
    /// </summary>
    public abstract partial class BaseXsltListWebPart : DataFormWebPart
    {
        private string m_viewGuid;
        private string m_jsLink;
        private bool m_isClientRender;

        /// <summary>
        /// The view id as "{GUID}" text.
        /// </summary>
        public string ViewGuid
        {
            get { return m_viewGuid; }
            set { m_viewGuid = value; }
        }

        public string JSLink
        {
            get { return m_jsLink; }
            set { m_jsLink = value; }
        }

        public bool IsClientRender
        {
            get { return m_isClientRender; }
            set { m_isClientRender = value; }
        }
    }

    /// <summary>
    /// The list view web part of SharePoint 2010 and later. Bound to a list, it gives its rows to related web parts.
    /// </summary>
    public partial class XsltListViewWebPart : BaseXsltListWebPart, IRelatedFormWebPart
    {
        public bool SupportsRelatedWebPartConnections
        {
            get { return ListId != Guid.Empty; }
        }

        private bool m_disableSaveAsNewViewButton;
        private bool m_disableViewSelectorMenu;
        private bool m_inplaceSearchEnabled;
        private bool m_showTimelineIfAvailable;

        public bool DisableSaveAsNewViewButton
        {
            get { return m_disableSaveAsNewViewButton; }
            set { m_disableSaveAsNewViewButton = value; }
        }

        public bool DisableViewSelectorMenu
        {
            get { return m_disableViewSelectorMenu; }
            set { m_disableViewSelectorMenu = value; }
        }

        public bool InplaceSearchEnabled
        {
            get { return m_inplaceSearchEnabled; }
            set { m_inplaceSearchEnabled = value; }
        }

        public bool ShowTimelineIfAvailable
        {
            get { return m_showTimelineIfAvailable; }
            set { m_showTimelineIfAvailable = value; }
        }
    }

    /// <summary>
    /// The list view web part of SharePoint 2007. The stand-in keeps list and view and renders nothing.
    /// </summary>
    public partial class ListViewWebPart : WebPart
    {
        private Guid m_listId;
        private string m_listName;
        private string m_viewGuid;
        private Guid m_webId;

        public Guid ListId
        {
            get { return m_listId; }
            set { m_listId = value; }
        }

        /// <summary>
        /// The list id as "{GUID}" text; setting it sets ListId as well.
        /// </summary>
        public string ListName
        {
            get { return m_listName; }
            set
            {
                m_listName = value;
                Guid id;
                if (Guid.TryParse(value, out id))
                {
                    m_listId = id;
                }
            }
        }

        public string ViewGuid
        {
            get { return m_viewGuid; }
            set { m_viewGuid = value; }
        }

        public Guid WebId
        {
            get { return m_webId; }
            set { m_webId = value; }
        }
    }

    /// <summary>
    /// A web part that shows a form of an item related to the one of another web part.
    /// </summary>
    public partial interface IRelatedFormWebPart
    {
        bool SupportsRelatedWebPartConnections { get; }
    }
}
