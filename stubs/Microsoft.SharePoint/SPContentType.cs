// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A content type id: "0x" and hex digits; a child id starts with its parent's id.
    /// </summary>
    public partial struct SPContentTypeId : IComparable
    {
        public static readonly SPContentTypeId Empty = new SPContentTypeId();

        private readonly string m_id;

        /// <summary>
        /// Reads "0x..." ; throws ArgumentException when the text is not a content type id.
        /// </summary>
        public SPContentTypeId(string id)
        {
            if (id == null || !id.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || id.Length % 2 != 0)
            {
                throw new ArgumentException("Value does not fall within the expected range.", "id");
            }
            for (int i = 2; i < id.Length; i++)
            {
                if (!Uri.IsHexDigit(id[i]))
                {
                    throw new ArgumentException("Value does not fall within the expected range.", "id");
                }
            }
            m_id = "0x" + id.Substring(2).ToUpperInvariant();
        }

        private string Text
        {
            get { return m_id ?? "0x"; }
        }

        /// <summary>
        /// The parent id: two hex digits less, or "00" and a 32-digit GUID less.
        /// </summary>
        public SPContentTypeId Parent
        {
            get
            {
                string id = Text;
                if (id.Length <= 4)
                {
                    return id.Length == 4 ? new SPContentTypeId("0x") : Empty;
                }
                if (id.Length >= 36 && id.Substring(id.Length - 34, 2) == "00")
                {
                    return new SPContentTypeId(id.Substring(0, id.Length - 34));
                }
                return new SPContentTypeId(id.Substring(0, id.Length - 2));
            }
        }

        public bool IsChildOf(SPContentTypeId id)
        {
            return Text.StartsWith(id.Text, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsParentOf(SPContentTypeId id)
        {
            return id.IsChildOf(this);
        }

        public static SPContentTypeId FindCommonParent(SPContentTypeId a, SPContentTypeId b)
        {
            SPContentTypeId parent = a;
            while (parent.Text.Length > 2 && !b.IsChildOf(parent))
            {
                parent = parent.Parent;
            }
            return parent;
        }

        public int CompareTo(object obj)
        {
            return string.CompareOrdinal(Text, ((SPContentTypeId)obj).Text);
        }

        public override bool Equals(object obj)
        {
            return obj is SPContentTypeId && string.Equals(Text, ((SPContentTypeId)obj).Text, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return Text.ToUpperInvariant().GetHashCode();
        }

        public override string ToString()
        {
            return Text;
        }

        public static bool operator ==(SPContentTypeId a, SPContentTypeId b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(SPContentTypeId a, SPContentTypeId b)
        {
            return !a.Equals(b);
        }
    }

    /// <summary>
    /// Ids of the content types every site has (SharePoint's numbers).
    /// </summary>
    public static partial class SPBuiltInContentTypeId
    {
        public static readonly SPContentTypeId System = new SPContentTypeId("0x");
        public static readonly SPContentTypeId Item = new SPContentTypeId("0x01");
        public static readonly SPContentTypeId Document = new SPContentTypeId("0x0101");
        public static readonly SPContentTypeId XMLDocument = new SPContentTypeId("0x010101");
        public static readonly SPContentTypeId WikiDocument = new SPContentTypeId("0x010108");
        public static readonly SPContentTypeId LinkToDocument = new SPContentTypeId("0x01010A");
        public static readonly SPContentTypeId Folder = new SPContentTypeId("0x0120");
        public static readonly SPContentTypeId RootOfList = new SPContentTypeId("0x012001");
        public static readonly SPContentTypeId Discussion = new SPContentTypeId("0x012002");
    }

    /// <summary>
    /// A content type of a web (site content type) or of a list (a copy with its own id).
    /// </summary>
    public partial class SPContentType
    {
        private readonly SPContentTypeId m_id;
        private readonly SPWeb m_parentWeb;
        private readonly SPList m_parentList;
        private readonly SPFieldLinkCollection m_fieldLinks;
        private readonly SPUserResource m_nameResource = new SPUserResource();
        private readonly SPUserResource m_descriptionResource = new SPUserResource();
        private readonly SPXmlDocumentCollection m_xmlDocuments = new SPXmlDocumentCollection();
        private string m_name;

        /// <summary>
        /// A new site content type; it is kept when it is added to the web's content types.
        /// </summary>
        public SPContentType(SPContentTypeId contentTypeId, SPContentTypeCollection contentTypes, string name)
        {
            m_id = contentTypeId;
            m_parentWeb = contentTypes.Web;
            m_parentList = contentTypes.List;
            m_name = name;
            m_fieldLinks = new SPFieldLinkCollection(this);
            SPContentType parent = contentTypes.Web == null ? null : contentTypes.Web.AvailableContentTypes.FindNearestParent(contentTypeId);
            if (parent != null)
            {
                m_fieldLinks.CopyFrom(parent.m_fieldLinks);
                Group = parent.Group;
            }
        }

        public SPContentType(SPContentType parentContentType, SPContentTypeCollection contentTypes, string name)
            : this(MakeChildId(parentContentType.Id), contentTypes, name)
        {
        }

        internal SPContentType(SPContentTypeId id, SPWeb web, SPList list, string name)
        {
            m_id = id;
            m_parentWeb = web;
            m_parentList = list;
            m_name = name;
            m_fieldLinks = new SPFieldLinkCollection(this);
        }

        public SPContentTypeId Id
        {
            get { return m_id; }
        }

        public string Name
        {
            get { return m_nameResource.ValueFor(m_parentWeb, m_name); }
            set { m_name = m_nameResource.SetFor(m_parentWeb, value); }
        }

        private string m_description;

        public string Description
        {
            get { return m_descriptionResource.ValueFor(m_parentWeb, m_description); }
            set { m_description = m_descriptionResource.SetFor(m_parentWeb, value); }
        }

        public string Group { get; set; }

        public bool Hidden { get; set; }

        public bool ReadOnly { get; set; }

        public bool Sealed { get; set; }

        public string DocumentTemplate { get; set; }

        public string NewFormUrl { get; set; }

        public string EditFormUrl { get; set; }

        public string DisplayFormUrl { get; set; }

        public string NewFormTemplateName { get; set; }

        public string EditFormTemplateName { get; set; }

        public string DisplayFormTemplateName { get; set; }

        public string JSLink { get; set; }

        public SPUserResource NameResource
        {
            get { return m_nameResource; }
        }

        public SPUserResource DescriptionResource
        {
            get { return m_descriptionResource; }
        }

        public SPWeb ParentWeb
        {
            get { return m_parentWeb; }
        }

        public SPList ParentList
        {
            get { return m_parentList; }
        }

        public SPContentType Parent
        {
            get { return m_parentWeb.AvailableContentTypes.FindNearestParent(m_id.Parent); }
        }

        public SPFieldLinkCollection FieldLinks
        {
            get { return m_fieldLinks; }
        }

        /// <summary>
        /// The fields the field links name, found in the list (for a list content type) or the web's site columns,
        /// as copies that carry the link's Required, Hidden and DisplayName.
        /// </summary>
        public SPFieldCollection Fields
        {
            get
            {
                SPFieldCollection fields = m_parentList != null ? new SPFieldCollection(m_parentList, true) : new SPFieldCollection(m_parentWeb, true);
                foreach (SPFieldLink link in m_fieldLinks)
                {
                    SPField siteField = null;
                    if (m_parentList != null && m_parentList.Fields.Contains(link.Id))
                    {
                        siteField = m_parentList.Fields[link.Id];
                    }
                    else if (m_parentWeb != null && m_parentWeb.AvailableFields.Contains(link.Id))
                    {
                        siteField = m_parentWeb.AvailableFields[link.Id];
                    }
                    if (siteField != null)
                    {
                        fields.AddView(siteField.CopyForLink(link, fields));
                    }
                }
                return fields;
            }
        }

        /// <summary>
        /// The XML documents (as outer XML) that go with the content type.
        /// </summary>
        public SPXmlDocumentCollection XmlDocuments
        {
            get { return m_xmlDocuments; }
        }

        /// <summary>
        /// The content type is kept in memory; Update keeps what was set.
        /// </summary>
        public void Update()
        {
        }

        /// <summary>
        /// Keeps the changes, pushing them to the list copies with updateChildren; the stand-in has no read-only children.
        /// </summary>
        public void Update(bool updateChildren, bool throwOnSealedOrReadOnly)
        {
            Update(updateChildren);
        }

        /// <summary>
        /// Keeps the changes; with updateChildren the field links are pushed to the list copies, and their fields to the lists.
        /// </summary>
        public void Update(bool updateChildren)
        {
            if (!updateChildren || m_parentWeb == null)
            {
                return;
            }
            foreach (SPList list in m_parentWeb.Lists)
            {
                foreach (SPContentType child in list.ContentTypes)
                {
                    if (child.Id.IsChildOf(m_id))
                    {
                        child.m_fieldLinks.CopyFrom(m_fieldLinks);
                        child.m_fieldLinks.AddListFields();
                    }
                }
            }
        }

        public void Delete()
        {
            if (m_parentList != null)
            {
                m_parentList.ContentTypes.Delete(m_id);
            }
            else
            {
                m_parentWeb.ContentTypes.Delete(m_id);
            }
        }

        internal SPContentType CopyFor(SPList list, SPContentTypeId id)
        {
            SPContentType copy = new SPContentType(id, list.ParentWeb, list, m_name);
            copy.Description = Description;
            copy.Group = Group;
            copy.Hidden = Hidden;
            copy.DocumentTemplate = DocumentTemplate;
            copy.m_fieldLinks.CopyFrom(m_fieldLinks);
            return copy;
        }

        internal static SPContentTypeId MakeChildId(SPContentTypeId parent)
        {
            return new SPContentTypeId(parent + "00" + Guid.NewGuid().ToString("N").ToUpperInvariant());
        }
    }

    /// <summary>
    /// The content types of a web or a list.
    /// </summary>
    public partial class SPContentTypeCollection : IEnumerable<SPContentType>
    {
        private readonly SPWeb m_web;
        private readonly SPList m_list;
        private readonly List<SPContentType> m_contentTypes = new List<SPContentType>();
        private readonly bool m_available;

        internal SPContentTypeCollection(SPWeb web)
        {
            m_web = web;
        }

        internal SPContentTypeCollection(SPList list)
        {
            m_web = list.ParentWeb;
            m_list = list;
        }

        /// <summary>
        /// The content types a web can use: its own and its parents'.
        /// </summary>
        internal SPContentTypeCollection(SPWeb web, IEnumerable<SPContentType> available)
        {
            m_web = web;
            m_available = true;
            m_contentTypes.AddRange(available);
        }

        internal SPWeb Web
        {
            get { return m_web; }
        }

        internal SPList List
        {
            get { return m_list; }
        }

        public int Count
        {
            get { return m_contentTypes.Count; }
        }

        public SPContentType this[int index]
        {
            get { return m_contentTypes[index]; }
        }

        /// <summary>
        /// The content type with the id; null when there is none.
        /// </summary>
        public SPContentType this[SPContentTypeId id]
        {
            get { return m_contentTypes.Find(delegate(SPContentType c) { return c.Id == id; }); }
        }

        /// <summary>
        /// The content type with the name; null when there is none.
        /// </summary>
        public SPContentType this[string name]
        {
            get { return m_contentTypes.Find(delegate(SPContentType c) { return string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase); }); }
        }

        /// <summary>
        /// Adds the content type: a site content type as it is, in a list a copy with a child id.
        /// Throws SPException when one with the id or name is there.
        /// </summary>
        public SPContentType Add(SPContentType contentType)
        {
            if (m_available)
            {
                throw new SPException("The collection cannot be modified.");
            }
            if (contentType == null)
            {
                throw new ArgumentNullException("contentType");
            }
            if (m_list != null)
            {
                if (m_contentTypes.Exists(delegate(SPContentType c) { return c.Id.IsChildOf(contentType.Id) || c.Id == contentType.Id; }))
                {
                    throw new SPException("A duplicate content type \"" + contentType.Name + "\" was found.");
                }
                return AddCopy(contentType);
            }
            if (this[contentType.Id] != null || this[contentType.Name] != null)
            {
                throw new SPException("A duplicate content type \"" + contentType.Name + "\" was found.");
            }
            m_contentTypes.Add(contentType);
            return contentType;
        }

        internal SPContentType AddCopy(SPContentType contentType)
        {
            SPContentType copy = contentType.CopyFor(m_list, SPContentType.MakeChildId(contentType.Id));
            m_contentTypes.Add(copy);
            copy.FieldLinks.AddListFields();
            return copy;
        }

        /// <summary>
        /// Removes the content type; throws SPException when items use it, ArgumentException when it is not there.
        /// </summary>
        public void Delete(SPContentTypeId id)
        {
            SPContentType contentType = this[id];
            if (contentType == null || m_available)
            {
                throw new ArgumentException("Value does not fall within the expected range.");
            }
            if (m_list != null)
            {
                foreach (SPListItem item in m_list.Items)
                {
                    if (item.ContentTypeId == id)
                    {
                        throw new SPException("The content type is in use.");
                    }
                }
            }
            m_contentTypes.Remove(contentType);
        }

        /// <summary>
        /// The id of the content type that is the id or its nearest parent; Empty when there is none.
        /// </summary>
        public SPContentTypeId BestMatch(SPContentTypeId contentTypeId)
        {
            SPContentTypeId best = SPContentTypeId.Empty;
            int bestLength = -1;
            foreach (SPContentType contentType in m_contentTypes)
            {
                string id = contentType.Id.ToString();
                if (contentType.Id.IsChildOf(contentTypeId) && m_list != null && id.Length > bestLength && bestLength < 0)
                {
                    best = contentType.Id;
                    bestLength = int.MaxValue;
                }
                else if (contentTypeId.IsChildOf(contentType.Id) && id.Length > bestLength && bestLength != int.MaxValue)
                {
                    best = contentType.Id;
                    bestLength = id.Length;
                }
            }
            return best;
        }

        internal SPContentType FindNearestParent(SPContentTypeId id)
        {
            SPContentTypeId match = BestMatch(id);
            return match == SPContentTypeId.Empty ? null : this[match];
        }

        public IEnumerator<SPContentType> GetEnumerator()
        {
            return new List<SPContentType>(m_contentTypes).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A reference from a content type to a field.
    /// </summary>
    public partial class SPFieldLink
    {
        private readonly Guid m_id;
        private readonly string m_name;

        public SPFieldLink(SPField field)
        {
            m_id = field.Id;
            m_name = field.InternalName;
            DisplayName = field.Title;
            Required = field.Required;
            Hidden = field.Hidden;
        }

        public Guid Id
        {
            get { return m_id; }
        }

        public string Name
        {
            get { return m_name; }
        }

        public string DisplayName { get; set; }

        public bool Required { get; set; }

        public bool Hidden { get; set; }

        public bool ReadOnly { get; set; }

        internal SPFieldLink Copy()
        {
            SPFieldLink copy = (SPFieldLink)MemberwiseClone();
            return copy;
        }
    }

    /// <summary>
    /// The field links of a content type.
    /// </summary>
    public partial class SPFieldLinkCollection : IEnumerable<SPFieldLink>
    {
        private readonly SPContentType m_contentType;
        private readonly List<SPFieldLink> m_links = new List<SPFieldLink>();

        internal SPFieldLinkCollection(SPContentType contentType)
        {
            m_contentType = contentType;
        }

        public int Count
        {
            get { return m_links.Count; }
        }

        /// <summary>
        /// The link to the field with the id; null when there is none.
        /// </summary>
        public SPFieldLink this[Guid id]
        {
            get { return m_links.Find(delegate(SPFieldLink l) { return l.Id == id; }); }
        }

        /// <summary>
        /// The link to the field with the internal name; null when there is none.
        /// </summary>
        public SPFieldLink this[string fieldName]
        {
            get { return m_links.Find(delegate(SPFieldLink l) { return l.Name == fieldName; }); }
        }

        public SPFieldLink this[int index]
        {
            get { return m_links[index]; }
        }

        /// <summary>
        /// Adds the link; throws SPException when the content type links the field already.
        /// In a list content type the list gets the field too.
        /// </summary>
        public void Add(SPFieldLink fieldLink)
        {
            if (this[fieldLink.Id] != null)
            {
                throw new SPException("A duplicate field name \"" + fieldLink.Name + "\" was found.");
            }
            m_links.Add(fieldLink);
            SPList list = m_contentType.ParentList;
            SPWeb web = m_contentType.ParentWeb;
            if (list != null && !list.Fields.Contains(fieldLink.Id) && web != null && web.AvailableFields.Contains(fieldLink.Id))
            {
                list.Fields.Add(web.AvailableFields[fieldLink.Id]);
            }
        }

        public void Delete(Guid id)
        {
            m_links.RemoveAll(delegate(SPFieldLink l) { return l.Id == id; });
        }

        public void Delete(string fieldName)
        {
            m_links.RemoveAll(delegate(SPFieldLink l) { return l.Name == fieldName; });
        }

        /// <summary>
        /// Puts the links in the order of the internal names; names not given keep their place after them.
        /// </summary>
        public void Reorder(string[] internalNames)
        {
            List<SPFieldLink> ordered = new List<SPFieldLink>();
            foreach (string name in internalNames)
            {
                SPFieldLink link = this[name];
                if (link != null && !ordered.Contains(link))
                {
                    ordered.Add(link);
                }
            }
            foreach (SPFieldLink link in m_links)
            {
                if (!ordered.Contains(link))
                {
                    ordered.Add(link);
                }
            }
            m_links.Clear();
            m_links.AddRange(ordered);
        }

        internal void CopyFrom(SPFieldLinkCollection other)
        {
            foreach (SPFieldLink link in other.m_links)
            {
                if (this[link.Id] == null)
                {
                    m_links.Add(link.Copy());
                }
            }
        }

        public IEnumerator<SPFieldLink> GetEnumerator()
        {
            return new List<SPFieldLink>(m_links).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A text in several languages (titles and descriptions of webs, lists, fields, content types).
    /// </summary>
    public partial class SPUserResource
    {
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Value
        {
            get { return GetValueForUICulture(CultureInfo.CurrentUICulture); }
            set { SetValueForUICulture(CultureInfo.CurrentUICulture, value); }
        }

        public string GetValueForUICulture(CultureInfo cultureInfo)
        {
            string value;
            return m_values.TryGetValue(cultureInfo.Name, out value) ? value : null;
        }

        public void SetValueForUICulture(CultureInfo cultureInfo, string value)
        {
            m_values[cultureInfo.Name] = value;
        }

        public void Update()
        {
        }
    }

    /// <summary>
    /// The XML documents of a content type, by the namespace URI of their root element.
    /// </summary>
    public sealed class SPXmlDocumentCollection : IEnumerable<string>
    {
        private readonly List<string> m_documents = new List<string>();

        /// <summary>
        /// The outer XML of the document whose root has the namespace URI; null when there is none.
        /// </summary>
        public string this[string name]
        {
            get { return m_documents.Find(delegate(string d) { return NamespaceOf(d) == name; }); }
        }

        public int Count
        {
            get { return m_documents.Count; }
        }

        /// <summary>
        /// Adds the document, replacing one with the same namespace URI.
        /// </summary>
        public void Add(System.Xml.XmlDocument xmlDocument)
        {
            Delete(xmlDocument.DocumentElement.NamespaceURI);
            m_documents.Add(xmlDocument.DocumentElement.OuterXml);
        }

        public void Delete(string name)
        {
            m_documents.RemoveAll(delegate(string d) { return NamespaceOf(d) == name; });
        }

        public IEnumerator<string> GetEnumerator()
        {
            return m_documents.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static string NamespaceOf(string xml)
        {
            System.Xml.XmlDocument document = new System.Xml.XmlDocument();
            document.LoadXml(xml);
            return document.DocumentElement.NamespaceURI;
        }
    }
}
