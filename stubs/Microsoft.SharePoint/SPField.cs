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
        private readonly Guid m_id;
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
            get { return m_title; }
            set { m_title = value; }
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
        private readonly List<SPField> m_fields = new List<SPField>();

        internal SPFieldCollection(SPList list)
        {
            m_list = list;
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
        /// Content types are not kept by this stand-in, so the options do not change anything.
        /// </summary>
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
            SPField field;
            if (type == "Text")
            {
                SPFieldText text = new SPFieldText(this, fieldId, internalName, title);
                string maxLength = (string)schema.Attribute("MaxLength");
                if (maxLength != null)
                {
                    text.MaxLength = int.Parse(maxLength);
                }
                field = text;
            }
            else
            {
                field = new SPField(this, fieldId, internalName, title, type);
            }
            field.StaticName = (string)schema.Attribute("StaticName") ?? internalName;
            field.Required = string.Equals((string)schema.Attribute("Required"), "TRUE", StringComparison.OrdinalIgnoreCase);
            field.ReadOnlyField = string.Equals((string)schema.Attribute("ReadOnly"), "TRUE", StringComparison.OrdinalIgnoreCase);
            XElement defaultValue = schema.Element("Default");
            if (defaultValue != null)
            {
                field.DefaultValue = defaultValue.Value;
            }
            m_fields.Add(field);
            if (addToDefaultView && m_list.DefaultView != null)
            {
                m_list.DefaultView.ViewFields.Add(field);
            }
            return internalName;
        }

        public int Count
        {
            get { return m_fields.Count; }
        }

        internal void AddBuiltIn(Guid id, string internalName, string title, SPFieldType type, bool readOnly)
        {
            SPField field = type == SPFieldType.Text
                ? new SPFieldText(this, id, internalName, title)
                : new SPField(this, id, internalName, title, type.ToString());
            field.ReadOnlyField = readOnly;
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
        User = 20
    }

    [Flags]
    public enum SPAddFieldOptions
    {
        Default = 0,
        AddToDefaultContentType = 1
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
    }
}
