// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// The field's settings, custom properties, schema and value conversions.
    /// </summary>
    public partial class SPField
    {
        private readonly Hashtable m_customProperties = new Hashtable();
        private readonly SPUserResource m_titleResource = new SPUserResource();
        private readonly SPUserResource m_descriptionResource = new SPUserResource();
        private string m_schemaXml;

        private string m_description;

        public string Description
        {
            get { return m_descriptionResource.ValueFor(ParentWeb, m_description); }
            set { m_description = m_descriptionResource.SetFor(ParentWeb, value); }
        }

        public string Group { get; set; }

        public bool Hidden { get; set; }

        public bool Sealed { get; set; }

        public bool Indexed { get; set; }

        public bool EnforceUniqueValues { get; set; }

        public bool? AllowDeletion { get; set; }

        public string JSLink { get; set; }

        public string AuthoringInfo { get; set; }

        public bool? ShowInDisplayForm { get; set; }

        public bool? ShowInEditForm { get; set; }

        public bool? ShowInNewForm { get; set; }

        public bool? ShowInListSettings { get; set; }

        public bool? ShowInVersionHistory { get; set; }

        public bool? ShowInViewForms { get; set; }

        public SPUserResource TitleResource
        {
            get { return m_titleResource; }
        }

        public SPUserResource DescriptionResource
        {
            get { return m_descriptionResource; }
        }

        public SPList ParentList
        {
            get { return m_fields == null ? null : m_fields.List; }
        }

        public string TypeDisplayName
        {
            // The raw type name, such as "Text", is returned here, whereas SharePoint's
            // TypeDisplayName is the type's localized display name, such as "Single line of text".
            get { return m_typeAsString; }
        }

        /// <summary>
        /// The CLR type of the field's values.
        /// </summary>
        public virtual Type FieldValueType
        {
            get
            {
                switch (m_type)
                {
                    case SPFieldType.Integer:
                    case SPFieldType.Counter:
                        return typeof(int);
                    case SPFieldType.Number:
                    case SPFieldType.Currency:
                        return typeof(double);
                    case SPFieldType.DateTime:
                        return typeof(DateTime);
                    case SPFieldType.Boolean:
                    case SPFieldType.AllDayEvent:
                        return typeof(bool);
                    case SPFieldType.Guid:
                        return typeof(Guid);
                    default:
                        return typeof(string);
                }
            }
        }

        /// <summary>
        /// The default value converted to the field's value type.
        /// </summary>
        public object DefaultValueTyped
        {
            get { return DefaultValue == null ? null : GetFieldValue(DefaultValue); }
        }

        /// <summary>
        /// The field's schema: the XML it was added with (else a Field element) with its current settings.
        /// </summary>
        public string SchemaXml
        {
            get
            {
                XElement element = m_schemaXml != null ? XElement.Parse(m_schemaXml) : new XElement("Field");
                WriteSchema(element);
                return element.ToString(SaveOptions.DisableFormatting);
            }
            set
            {
                m_schemaXml = value;
                if (value != null)
                {
                    ReadSchema(XElement.Parse(value));
                }
            }
        }

        public string SchemaXmlWithResourceTokens
        {
            // This gives exactly the SchemaXml text, with no resource tokens put back in, whereas
            // SharePoint gives the schema with $Resources tokens where the field's strings come
            // from resource files.
            get { return SchemaXml; }
        }

        public object GetCustomProperty(string propertyName)
        {
            return m_customProperties[propertyName];
        }

        public void SetCustomProperty(string propertyName, object propertyValue)
        {
            m_customProperties[propertyName] = propertyValue;
        }

        /// <summary>
        /// The typed value of the stored text (numbers, dates and booleans parsed; text as is).
        /// </summary>
        public virtual object GetFieldValue(string value)
        {
            if (value == null)
            {
                return null;
            }
            Type type = FieldValueType;
            if (type == typeof(string))
            {
                return value;
            }
            if (value.Length == 0)
            {
                return null;
            }
            if (type == typeof(bool))
            {
                return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
            }
            if (type == typeof(DateTime))
            {
                return DateTime.Parse(value, CultureInfo.InvariantCulture);
            }
            if (type == typeof(Guid))
            {
                return new Guid(value);
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public virtual string GetFieldValueAsText(object value)
        {
            if (value == null)
            {
                return "";
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString(CultureInfo.CurrentCulture);
            }
            if (value is bool)
            {
                return (bool)value ? "Yes" : "No";
            }
            string text = Convert.ToString(value, CultureInfo.CurrentCulture);
            int separator = text.IndexOf(";#", StringComparison.Ordinal);
            return separator >= 0 && m_type == SPFieldType.Lookup ? text.Substring(separator + 2) : text;
        }

        /// <summary>
        /// The value as HTML: its text, HTML-encoded (the stand-in does no richer rendering).
        /// </summary>
        public virtual string GetFieldValueAsHtml(object value)
        {
            return System.Web.HttpUtility.HtmlEncode(GetFieldValueAsText(value));
        }

        /// <summary>
        /// The value as SharePoint stores it: invariant text, dates as ISO 8601, booleans as 1/0.
        /// </summary>
        public virtual string GetValidatedString(object value)
        {
            if (value == null)
            {
                if (m_required)
                {
                    throw new SPFieldValidationException("You must specify a value for this required field.");
                }
                return "";
            }
            if (value is DateTime)
            {
                return SPUtilityDate((DateTime)value);
            }
            if (value is bool)
            {
                return (bool)value ? "1" : "0";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keeps the changes; a site column's changes go to the list fields made from it when asked.
        /// </summary>
        public void Update(bool pushChangesToLists)
        {
            if (pushChangesToLists && m_fields != null && m_fields.List == null && m_fields.Web.Fields.Contains(m_id) && m_fields.Web.Fields[m_id] == this)
            {
                PushToLists(m_fields.Web);
            }
        }

        public void Delete()
        {
            if (m_fields != null)
            {
                m_fields.Delete(m_internalName);
            }
        }

        /// <summary>
        /// A field object of the class that matches the type name.
        /// </summary>
        internal static SPField Create(SPFieldCollection fields, Guid id, string internalName, string title, string type)
        {
            switch (type)
            {
                case "Text":
                    return new SPFieldText(fields, id, internalName, title);
                case "Note":
                    return new SPFieldMultiLineText(fields, id, internalName, title, type);
                case "Lookup":
                case "LookupMulti":
                    return new SPFieldLookup(fields, id, internalName, title, "Lookup");
                case "User":
                case "UserMulti":
                    return new SPFieldUser(fields, id, internalName, title, "User");
                case "URL":
                    return new SPFieldUrl(fields, id, internalName, title, type);
                case "Choice":
                    return new SPFieldChoice(fields, id, internalName, title, type);
                case "MultiChoice":
                    return new SPFieldMultiChoice(fields, id, internalName, title, type);
                case "Calculated":
                    return new SPFieldCalculated(fields, id, internalName, title, type);
                case "DateTime":
                    return new SPFieldDateTime(fields, id, internalName, title, type);
                case "Number":
                case "Currency":
                    return new SPFieldNumber(fields, id, internalName, title, type);
                case "Boolean":
                    return new SPFieldBoolean(fields, id, internalName, title, type);
                default:
                    return new SPField(fields, id, internalName, title, type);
            }
        }

        /// <summary>
        /// A copy of the field for another collection (adding a site column to a list, or a new field object).
        /// </summary>
        internal SPField CopyTo(SPFieldCollection fields)
        {
            SPField copy = Create(fields, m_id, m_internalName, m_title, m_typeAsString);
            copy.SchemaXml = SchemaXml;
            copy.m_title = Title;
            copy.m_staticName = m_staticName;
            copy.m_required = m_required;
            copy.m_readOnlyField = m_readOnlyField;
            copy.m_defaultValue = m_defaultValue;
            copy.Description = Description;
            copy.Group = Group;
            copy.Hidden = Hidden;
            copy.Indexed = Indexed;
            copy.JSLink = JSLink;
            foreach (DictionaryEntry property in m_customProperties)
            {
                copy.m_customProperties[property.Key] = property.Value;
            }
            CopySettingsTo(copy);
            return copy;
        }

        internal virtual void CopySettingsTo(SPField copy)
        {
        }

        /// <summary>
        /// Reads the settings the schema has: DisplayName, StaticName, Required, ReadOnly, Hidden, Group,
        /// Description, Indexed, Default, and what the field's type reads itself.
        /// </summary>
        internal virtual void ReadSchema(XElement schema)
        {
            string displayName = (string)schema.Attribute("DisplayName");
            if (displayName != null)
            {
                m_title = displayName;
            }
            m_staticName = (string)schema.Attribute("StaticName") ?? m_staticName;
            m_required = IsTrue(schema, "Required");
            m_readOnlyField = IsTrue(schema, "ReadOnly");
            Hidden = IsTrue(schema, "Hidden");
            Indexed = IsTrue(schema, "Indexed");
            Group = (string)schema.Attribute("Group") ?? Group;
            Description = (string)schema.Attribute("Description") ?? Description;
            ReadMoreSchema(schema);
            XElement defaultValue = schema.Element("Default");
            if (defaultValue != null)
            {
                m_defaultValue = defaultValue.Value;
            }
        }

        internal static bool IsTrue(XElement schema, string attribute)
        {
            return string.Equals((string)schema.Attribute(attribute), "TRUE", StringComparison.OrdinalIgnoreCase);
        }

        private static string SPUtilityDate(DateTime value)
        {
            return value.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Thrown when a value does not suit its field.
    /// </summary>
    [Serializable]
    public class SPFieldValidationException : SPException
    {
        public SPFieldValidationException(string message) : base(message)
        {
        }
    }
}
