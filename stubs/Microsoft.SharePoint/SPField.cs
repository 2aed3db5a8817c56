// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A field (column) of a list.
    /// </summary>
    public partial class SPField
    {
        private readonly SPFieldCollection m_fields;
        private Guid m_id;
        private readonly string m_internalName;
        private readonly string m_typeAsString;
        private readonly SPFieldType m_type;
        private string m_title;
        private string m_staticName;
        private bool m_required;
        private bool m_readOnlyField;
        private string m_defaultValue;

        internal SPField(SPFieldCollection fields, Guid id, string internalName, string title, string typeAsString)
        {
            m_fields = fields;
            m_id = id;
            m_internalName = internalName;
            m_title = title;
            m_staticName = internalName;
            m_typeAsString = typeAsString;
            SPFieldType type;
            m_type = Enum.TryParse(typeAsString, out type) ? type : SPFieldType.Invalid;
        }

        public Guid Id
        {
            get { return m_id; }
        }

        public string InternalName
        {
            get { return m_internalName; }
        }

        public string Title
        {
            get { return m_titleResource.ValueFor(ParentWeb, m_title); }
            set { m_title = m_titleResource.SetFor(ParentWeb, value); }
        }

        public string StaticName
        {
            get { return m_staticName; }
            set { m_staticName = value; }
        }

        public SPFieldType Type
        {
            get { return m_type; }
        }

        public string TypeAsString
        {
            get { return m_typeAsString; }
        }

        public bool Required
        {
            get { return m_required; }
            set { m_required = value; }
        }

        public bool ReadOnlyField
        {
            get { return m_readOnlyField; }
            set { m_readOnlyField = value; }
        }

        public string DefaultValue
        {
            get { return m_defaultValue; }
            set { m_defaultValue = value; }
        }

        /// <summary>
        /// The field is kept in memory; Update keeps what was set.
        /// </summary>
        public void Update()
        {
        }
    }

    /// <summary>
    /// A single line of text.
    /// </summary>
    public partial class SPFieldText : SPField
    {
        private int m_maxLength = 255;

        internal SPFieldText(SPFieldCollection fields, Guid id, string internalName, string title)
            : base(fields, id, internalName, title, "Text")
        {
        }

        public int MaxLength
        {
            get { return m_maxLength; }
            set { m_maxLength = value; }
        }
    }

    /// <summary>
    /// The fields of a list.
    /// </summary>
    public sealed partial class SPFieldCollection : IEnumerable<SPField>
    {
        private readonly SPList m_list;
        private readonly SPWeb m_web;
        private readonly List<SPField> m_fields = new List<SPField>();

        internal SPFieldCollection(SPList list)
        {
            m_list = list;
            m_web = list.ParentWeb;
        }

        /// <summary>
        /// The site columns of a web.
        /// </summary>
        internal SPFieldCollection(SPWeb web)
        {
            m_web = web;
        }

        /// <summary>
        /// A read-only view of fields that belong elsewhere (a content type's fields).
        /// </summary>
        internal SPFieldCollection(SPList list, bool view)
        {
            m_list = list;
            m_web = list.ParentWeb;
        }

        internal SPFieldCollection(SPWeb web, bool view)
        {
            m_web = web;
        }

        internal void AddView(SPField field)
        {
            m_fields.Add(field);
        }

        /// <summary>
        /// The list the fields belong to; null for a web's site columns.
        /// </summary>
        public SPList List
        {
            get { return m_list; }
        }

        public SPWeb Web
        {
            get { return m_web; }
        }

        public SPField this[int index]
        {
            get { return m_fields[index]; }
        }

        /// <summary>
        /// The field with the title, internal name or static name; throws ArgumentException when there is none.
        /// </summary>
        public SPField GetField(string strName)
        {
            SPField field = Find(strName);
            if (field == null)
            {
                throw new ArgumentException("Field '" + strName + "' does not exist. It may have been deleted by another user.", "strName");
            }
            return field;
        }

        public SPField GetFieldByInternalName(Guid id)
        {
            return this[id];
        }

        public SPField TryGetFieldByStaticName(string staticName)
        {
            return m_fields.Find(delegate(SPField f) { return f.StaticName == staticName; });
        }

        public bool Contains(Guid id)
        {
            return m_fields.Exists(delegate(SPField f) { return f.Id == id; });
        }

        public bool ContainsField(string fieldName)
        {
            return Find(fieldName) != null;
        }

        /// <summary>
        /// Adds a field of the type; returns its internal name.
        /// </summary>
        public string Add(string strDisplayName, SPFieldType type, bool bRequired)
        {
            // Only spaces are encoded here, so other characters stay as typed and the internal
            // name has no length limit. SharePoint also encodes other non-alphanumeric characters
            // in the _xHHHH_ form and cuts the internal name to 32 characters.
            SPField field = SPField.Create(this, Guid.NewGuid(), strDisplayName.Replace(" ", "_x0020_"), strDisplayName, type.ToString());
            field.Required = bRequired;
            AddChecked(field);
            return field.InternalName;
        }

        /// <summary>
        /// Adds a field made with "new SPFieldX(fields, name)"; returns its internal name.
        /// </summary>
        public string Add(SPField field)
        {
            SPField added = field.CopyTo(this);
            AddChecked(added);
            return added.InternalName;
        }

        public string AddLookup(string displayName, Guid lookupListId, bool bRequired)
        {
            return AddLookup(displayName, lookupListId, m_web.ID, bRequired);
        }

        /// <summary>
        /// Adds a lookup field onto the list with the id (in the web with the id); returns its internal name.
        /// </summary>
        public string AddLookup(string displayName, Guid lookupListId, Guid lookupWebId, bool bRequired)
        {
            SPFieldLookup field = new SPFieldLookup(this, Guid.NewGuid(), displayName.Replace(" ", "_x0020_"), displayName, "Lookup");
            field.LookupList = lookupListId.ToString("B");
            field.LookupWebId = lookupWebId;
            field.LookupField = "Title";
            field.Required = bRequired;
            AddChecked(field);
            return field.InternalName;
        }

        /// <summary>
        /// Removes the field with the internal name; throws ArgumentException when there is none.
        /// </summary>
        public void Delete(string strName)
        {
            SPField field = GetFieldByInternalName(strName);
            if (field.AllowDeletion == false || field.Sealed)
            {
                throw new SPException("The field " + strName + " cannot be deleted.");
            }
            CheckNotInContentTypes(field);
            m_fields.Remove(field);
            RemoveFromListViews(field);
        }

        internal SPField Find(string name)
        {
            return m_fields.Find(delegate(SPField f) { return f.InternalName == name; })
                ?? m_fields.Find(delegate(SPField f) { return f.Title == name; })
                ?? m_fields.Find(delegate(SPField f) { return f.StaticName == name; });
        }

        internal void AddChecked(SPField field)
        {
            if (m_fields.Exists(delegate(SPField f) { return f.InternalName == field.InternalName || f.Id == field.Id; }))
            {
                throw new SPException("A duplicate field name \"" + field.InternalName + "\" was found.");
            }
            m_fields.Add(field);
        }

        /// <summary>
        /// The field with the id; throws ArgumentException when there is none.
        /// </summary>
        public SPField this[Guid id]
        {
            get
            {
                SPField field = m_fields.Find(delegate(SPField f) { return f.Id == id; });
                if (field == null)
                {
                    throw new ArgumentException("Value does not fall within the expected range.", "id");
                }
                return field;
            }
        }

        /// <summary>
        /// The field with the title; throws ArgumentException when there is none.
        /// </summary>
        public SPField this[string displayName]
        {
            get
            {
                SPField field = m_fields.Find(delegate(SPField f) { return f.Title == displayName; });
                if (field == null)
                {
                    throw new ArgumentException("Field '" + displayName + "' does not exist. It may have been deleted by another user.", "displayName");
                }
                return field;
            }
        }

        /// <summary>
        /// The field with the internal name; throws ArgumentException when there is none.
        /// </summary>
        public SPField GetFieldByInternalName(string internalName)
        {
            SPField field = m_fields.Find(delegate(SPField f) { return f.InternalName == internalName; });
            if (field == null)
            {
                throw new ArgumentException("Field '" + internalName + "' does not exist. It may have been deleted by another user.", "internalName");
            }
            return field;
        }

        /// <summary>
        /// Adds a field from its schema: Type, DisplayName, Name (else made from DisplayName), StaticName, ID,
        /// Required, ReadOnly, MaxLength and a Default element are read. Returns the internal name.
        /// In a list the options add it to the default view and to the default, all or no content type.
        /// </summary>
        public string AddFieldAsXml(string strXml)
        {
            return AddFieldAsXml(strXml, false, SPAddFieldOptions.Default);
        }

        public string AddFieldAsXml(string schemaXml, bool addToDefaultView, SPAddFieldOptions op)
        {
            XElement schema = XElement.Parse(schemaXml);
            string title = (string)schema.Attribute("DisplayName");
            string internalName = (string)schema.Attribute("Name") ?? title.Replace(" ", "_x0020_");
            string type = (string)schema.Attribute("Type") ?? "Text";
            string id = (string)schema.Attribute("ID");
            if (m_fields.Exists(delegate(SPField f) { return f.InternalName == internalName; }))
            {
                throw new SPException("A duplicate field name \"" + internalName + "\" was found.");
            }
            Guid fieldId = id == null ? Guid.NewGuid() : new Guid(id);
            SPField field = SPField.Create(this, fieldId, internalName, title, type);
            field.SchemaXml = schemaXml;
            m_fields.Add(field);
            if ((addToDefaultView || (op & SPAddFieldOptions.AddFieldToDefaultView) != 0) && m_list != null && m_list.DefaultView != null)
            {
                m_list.DefaultView.ViewFields.Add(field);
            }
            AddToContentTypes(field, op);
            return internalName;
        }

        public int Count
        {
            get { return m_fields.Count; }
        }

        internal void AddBuiltIn(Guid id, string internalName, string title, SPFieldType type, bool readOnly)
        {
            SPField field = SPField.Create(this, id, internalName, title, type.ToString());
            field.ReadOnlyField = readOnly;
            field.AllowDeletion = false;
            m_fields.Add(field);
        }

        public IEnumerator<SPField> GetEnumerator()
        {
            return m_fields.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Field types (numbers as SharePoint's).
    /// </summary>
    public enum SPFieldType
    {
        Invalid = 0,
        Integer = 1,
        Text = 2,
        Note = 3,
        DateTime = 4,
        Counter = 5,
        Choice = 6,
        Lookup = 7,
        Boolean = 8,
        Number = 9,
        Currency = 10,
        URL = 11,
        Computed = 12,
        Threading = 13,
        Guid = 14,
        MultiChoice = 15,
        GridChoice = 16,
        Calculated = 17,
        File = 18,
        Attachments = 19,
        User = 20,
        Recurrence = 21,
        CrossProjectLink = 22,
        ModStat = 23,
        Error = 24,
        ContentTypeId = 25,
        PageSeparator = 26,
        ThreadIndex = 27,
        WorkflowStatus = 28,
        AllDayEvent = 29,
        WorkflowEventType = 30,
        Geolocation = 31,
        OutcomeChoice = 32,
        MaxItems = 33
    }

    [Flags]
    public enum SPAddFieldOptions
    {
        Default = 0,
        AddToDefaultContentType = 1,
        AddToNoContentType = 2,
        AddToAllContentTypes = 4,
        AddFieldInternalNameHint = 8,
        AddFieldToDefaultView = 16,
        AddFieldCheckDisplayName = 32
    }

    /// <summary>
    /// Ids of the fields every list has.
    /// </summary>
    public static partial class SPBuiltInFieldId
    {
        public static readonly Guid ID = new Guid("1d22ea11-1e32-424e-89ab-9fedbadb6ce1");
        public static readonly Guid Title = new Guid("fa564e0f-0c70-4ab9-b863-0177e6ddd247");
        public static readonly Guid Created = new Guid("8c06beca-0777-48f7-91c7-6da68bc07b69");
        public static readonly Guid Modified = new Guid("28cf69c5-fa48-462a-b5cd-27b6f9d2bd5f");
        public static readonly Guid Author = new Guid("1df5e554-ec7e-46a6-901d-d85a3881cb18");
        public static readonly Guid Editor = new Guid("d31655d1-1d5b-4511-95a1-7a09e9b75bf2");
        public static readonly Guid Created_x0020_By = new Guid("4dd7e525-8d6b-4cb4-9d3e-44ee25f973eb");
        public static readonly Guid Modified_x0020_By = new Guid("822c78e3-1ea9-4943-b449-57863ad33ca9");
        public static readonly Guid AppAuthor = new Guid("6bfaba20-36bf-44b5-a1b2-eb6346d49716");
        public static readonly Guid AppEditor = new Guid("e08400f3-c779-4ed2-a18c-ab7f34caa318");
        public static readonly Guid ContentType = new Guid("c042a256-787d-4a6f-8a8a-cf6ab767f12d");
        public static readonly Guid ContentTypeId = new Guid("03e45e84-1992-4d42-9116-26f756012634");
        public static readonly Guid FileLeafRef = new Guid("8553196d-ec8d-4564-9861-3dbe931050c8");
        public static readonly Guid FileRef = new Guid("94f89715-e097-4e8b-ba79-ea02aa8b7adb");
        public static readonly Guid FileDirRef = new Guid("56605df6-8fa1-47e4-a04c-5b384d59609f");
        public static readonly Guid FSObjType = new Guid("30bb605f-5bae-48fe-b4e3-1f81d9772af9");
        public static readonly Guid LinkTitle = new Guid("82642ec8-ef9b-478f-acf9-31f7d45fbc31");
        public static readonly Guid Comments = new Guid("9da97a8a-1da5-4a77-98d3-4bc10456e700");
        public static readonly Guid DocIcon = new Guid("081c6e4c-5c14-4f20-b23e-1a71ceb6a67c");
        public static readonly Guid Name = new Guid("ba3c27ee-4791-4867-8821-ff99000bac98");
        public static readonly Guid FolderChildCount = new Guid("960ff01f-2b6d-4f1b-9c3f-e19ad8927341");
        public static readonly Guid ItemChildCount = new Guid("b824e17e-a1b3-426e-aecf-f0184d900485");
        public static readonly Guid UserInfoHidden = new Guid("e8a80787-5f99-459a-af9e-5b88fc60dc27");
        public static readonly Guid WikiField = new Guid("c33527b4-d920-4587-b791-45024d00068a");
        public static readonly Guid ServerUrl = new Guid("105f76ce-724a-4bba-aece-f81f2fce58f5");
        public static readonly Guid _CopySource = new Guid("6b4e226d-3d88-4a36-808d-a129bf52bccf");
        public static readonly Guid _ModerationStatus = new Guid("fdc3b2ed-5bf2-4835-a4bc-b885f3396a61");
        public static readonly Guid _UIVersionString = new Guid("dce8262a-3ae9-45aa-aab4-83bd75fb738a");
    }
}
