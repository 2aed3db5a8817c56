// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A field of type Lookup.
    /// </summary>
    public partial class SPFieldLookup : SPField
    {
        internal SPFieldLookup(SPFieldCollection fields, Guid id, string internalName, string title, string typeAsString)
            : base(fields, id, internalName, title, typeAsString)
        {
        }

        /// <summary>
        /// A new field, kept when it is added to the collection.
        /// </summary>
        public SPFieldLookup(SPFieldCollection fields, string fieldName)
            : base(fields, Guid.NewGuid(), fieldName, fieldName, "Lookup")
        {
        }

        public string LookupList { get; set; }

        public string LookupField { get; set; }

        public Guid LookupWebId { get; set; }

        public bool AllowMultipleValues { get; set; }

        /// <summary>
        /// "id;#text" becomes an SPFieldLookupValue, several of them an SPFieldLookupValueCollection.
        /// </summary>
        public override object GetFieldValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            if (AllowMultipleValues)
            {
                return new SPFieldLookupValueCollection(value);
            }
            return new SPFieldLookupValue(value);
        }

        internal override void CopySettingsTo(SPField copy)
        {
            SPFieldLookup lookup = (SPFieldLookup)copy;
            lookup.LookupList = LookupList;
            lookup.LookupField = LookupField;
            lookup.LookupWebId = LookupWebId;
            lookup.AllowMultipleValues = AllowMultipleValues;
        }

        internal override void ReadSchema(System.Xml.Linq.XElement schema)
        {
            base.ReadSchema(schema);
            LookupList = (string)schema.Attribute("List") ?? LookupList;
            LookupField = (string)schema.Attribute("ShowField") ?? LookupField ?? "Title";
            string webId = (string)schema.Attribute("WebId");
            if (webId != null && webId.StartsWith("{"))
            {
                LookupWebId = new Guid(webId);
            }
            AllowMultipleValues = IsTrue(schema, "Mult") || (string)schema.Attribute("Type") == "LookupMulti" || (string)schema.Attribute("Type") == "UserMulti";
        }
    }

    /// <summary>
    /// A field of type User.
    /// </summary>
    public partial class SPFieldUser : SPFieldLookup
    {
        internal SPFieldUser(SPFieldCollection fields, Guid id, string internalName, string title, string typeAsString)
            : base(fields, id, internalName, title, typeAsString)
        {
        }

        /// <summary>
        /// A new field, kept when it is added to the collection.
        /// </summary>
        public SPFieldUser(SPFieldCollection fields, string fieldName)
            : base(fields, Guid.NewGuid(), fieldName, fieldName, "User")
        {
        }

        public SPFieldUserSelectionMode SelectionMode { get; set; }

        /// <summary>
        /// "id;#name" becomes an SPFieldUserValue of the field's web, several of them an SPFieldUserValueCollection.
        /// </summary>
        public override object GetFieldValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            SPWeb web = ParentList == null ? null : ParentList.ParentWeb;
            if (AllowMultipleValues)
            {
                return new SPFieldUserValueCollection(web, value);
            }
            return new SPFieldUserValue(web, value);
        }
    }

    /// <summary>
    /// A field of type URL.
    /// </summary>
    public partial class SPFieldUrl : SPField
    {
        internal SPFieldUrl(SPFieldCollection fields, Guid id, string internalName, string title, string typeAsString)
            : base(fields, id, internalName, title, typeAsString)
        {
        }

        /// <summary>
        /// A new field, kept when it is added to the collection.
        /// </summary>
        public SPFieldUrl(SPFieldCollection fields, string fieldName)
            : base(fields, Guid.NewGuid(), fieldName, fieldName, "URL")
        {
        }

        public SPUrlFieldFormatType DisplayFormat { get; set; }

        public override object GetFieldValue(string value)
        {
            return string.IsNullOrEmpty(value) ? null : new SPFieldUrlValue(value);
        }
    }

    /// <summary>
    /// A field of type Choice.
    /// </summary>
    public partial class SPFieldChoice : SPFieldMultiChoice
    {
        internal SPFieldChoice(SPFieldCollection fields, Guid id, string internalName, string title, string typeAsString)
            : base(fields, id, internalName, title, typeAsString)
        {
        }

        /// <summary>
        /// A new field, kept when it is added to the collection.
        /// </summary>
        public SPFieldChoice(SPFieldCollection fields, string fieldName)
            : base(fields, Guid.NewGuid(), fieldName, fieldName, "Choice")
        {
        }

        public SPChoiceFormatType EditFormat { get; set; }
    }

    /// <summary>
    /// A field of type MultiChoice.
    /// </summary>
    public partial class SPFieldMultiChoice : SPField
    {
        internal SPFieldMultiChoice(SPFieldCollection fields, Guid id, string internalName, string title, string typeAsString)
            : base(fields, id, internalName, title, typeAsString)
        {
        }

        /// <summary>
        /// A new field, kept when it is added to the collection.
        /// </summary>
        public SPFieldMultiChoice(SPFieldCollection fields, string fieldName)
            : base(fields, Guid.NewGuid(), fieldName, fieldName, "MultiChoice")
        {
        }

        private readonly System.Collections.Specialized.StringCollection m_choices = new System.Collections.Specialized.StringCollection();

        public System.Collections.Specialized.StringCollection Choices
        {
            get { return m_choices; }
        }

        public bool FillInChoice { get; set; }

        internal override void CopySettingsTo(SPField copy)
        {
            ((SPFieldMultiChoice)copy).m_choices.Clear();
            foreach (string choice in m_choices)
            {
                ((SPFieldMultiChoice)copy).m_choices.Add(choice);
            }
            ((SPFieldMultiChoice)copy).FillInChoice = FillInChoice;
        }

        internal override void ReadSchema(System.Xml.Linq.XElement schema)
        {
            base.ReadSchema(schema);
            System.Xml.Linq.XElement choices = schema.Element("CHOICES");
            if (choices != null)
            {
                m_choices.Clear();
                foreach (System.Xml.Linq.XElement choice in choices.Elements("CHOICE"))
                {
                    m_choices.Add(choice.Value);
                }
            }
            FillInChoice = IsTrue(schema, "FillInChoice");
        }
    }

    /// <summary>
    /// A field of type Note.
    /// </summary>
    public partial class SPFieldMultiLineText : SPField
    {
        internal SPFieldMultiLineText(SPFieldCollection fields, Guid id, string internalName, string title, string typeAsString)
            : base(fields, id, internalName, title, typeAsString)
        {
        }

        /// <summary>
        /// A new field, kept when it is added to the collection.
        /// </summary>
        public SPFieldMultiLineText(SPFieldCollection fields, string fieldName)
            : base(fields, Guid.NewGuid(), fieldName, fieldName, "Note")
        {
        }

        public bool RichText { get; set; }

        public SPRichTextMode RichTextMode { get; set; }

        public bool AppendOnly { get; set; }

        public bool IsolateStyles { get; set; }

        public bool RestrictedMode { get; set; }

        public bool UnlimitedLengthInDocumentLibrary { get; set; }

        public bool WikiLinking { get; set; }

        public int NumberOfLines { get; set; }

        /// <summary>
        /// The text as an edit box shows it (the stored text itself).
        /// </summary>
        public string GetFieldValueForEdit(object value)
        {
            return value == null ? "" : value.ToString();
        }

        internal override void ReadSchema(System.Xml.Linq.XElement schema)
        {
            base.ReadSchema(schema);
            RichText = IsTrue(schema, "RichText");
            AppendOnly = IsTrue(schema, "AppendOnly");
            IsolateStyles = IsTrue(schema, "IsolateStyles");
            RestrictedMode = IsTrue(schema, "RestrictedMode");
            UnlimitedLengthInDocumentLibrary = IsTrue(schema, "UnlimitedLengthInDocumentLibrary");
            NumberOfLines = (int?)schema.Attribute("NumLines") ?? NumberOfLines;
            string mode = (string)schema.Attribute("RichTextMode");
            SPRichTextMode parsed;
            if (mode != null && Enum.TryParse(mode, true, out parsed))
            {
                RichTextMode = parsed;
            }
        }
    }

    /// <summary>
    /// A field of type Calculated.
    /// </summary>
    public partial class SPFieldCalculated : SPField
    {
        internal SPFieldCalculated(SPFieldCollection fields, Guid id, string internalName, string title, string typeAsString)
            : base(fields, id, internalName, title, typeAsString)
        {
        }

        /// <summary>
        /// A new field, kept when it is added to the collection.
        /// </summary>
        public SPFieldCalculated(SPFieldCollection fields, string fieldName)
            : base(fields, Guid.NewGuid(), fieldName, fieldName, "Calculated")
        {
        }

        public string Formula { get; set; }

        public SPFieldType OutputType { get; set; }

        /// <summary>
        /// A calculated value is stored as "type;#value"; the text is the value part.
        /// </summary>
        public override string GetFieldValueAsText(object value)
        {
            string text = value == null ? "" : value.ToString();
            int separator = text.IndexOf(";#", StringComparison.Ordinal);
            return separator >= 0 ? text.Substring(separator + 2) : text;
        }

        internal override void ReadSchema(System.Xml.Linq.XElement schema)
        {
            base.ReadSchema(schema);
            System.Xml.Linq.XElement formula = schema.Element("Formula");
            if (formula != null)
            {
                Formula = formula.Value;
            }
            SPFieldType type;
            string resultType = (string)schema.Attribute("ResultType");
            OutputType = resultType != null && Enum.TryParse(resultType, out type) ? type : SPFieldType.Text;
        }
    }

    /// <summary>
    /// A field of type DateTime.
    /// </summary>
    public partial class SPFieldDateTime : SPField
    {
        internal SPFieldDateTime(SPFieldCollection fields, Guid id, string internalName, string title, string typeAsString)
            : base(fields, id, internalName, title, typeAsString)
        {
        }

        /// <summary>
        /// A new field, kept when it is added to the collection.
        /// </summary>
        public SPFieldDateTime(SPFieldCollection fields, string fieldName)
            : base(fields, Guid.NewGuid(), fieldName, fieldName, "DateTime")
        {
        }

        private SPDateTimeFieldFormatType m_displayFormat = SPDateTimeFieldFormatType.DateTime;

        public SPDateTimeFieldFormatType DisplayFormat
        {
            get { return m_displayFormat; }
            set { m_displayFormat = value; }
        }

        internal override void ReadSchema(System.Xml.Linq.XElement schema)
        {
            base.ReadSchema(schema);
            DisplayFormat = (string)schema.Attribute("Format") == "DateOnly" ? SPDateTimeFieldFormatType.DateOnly : SPDateTimeFieldFormatType.DateTime;
        }
    }

    /// <summary>
    /// A field of type Number.
    /// </summary>
    public partial class SPFieldNumber : SPField
    {
        internal SPFieldNumber(SPFieldCollection fields, Guid id, string internalName, string title, string typeAsString)
            : base(fields, id, internalName, title, typeAsString)
        {
        }

        /// <summary>
        /// A new field, kept when it is added to the collection.
        /// </summary>
        public SPFieldNumber(SPFieldCollection fields, string fieldName)
            : base(fields, Guid.NewGuid(), fieldName, fieldName, "Number")
        {
        }

        public double MinimumValue { get; set; }

        public double MaximumValue { get; set; }
    }

    /// <summary>
    /// A field of type Boolean.
    /// </summary>
    public partial class SPFieldBoolean : SPField
    {
        internal SPFieldBoolean(SPFieldCollection fields, Guid id, string internalName, string title, string typeAsString)
            : base(fields, id, internalName, title, typeAsString)
        {
        }

        /// <summary>
        /// A new field, kept when it is added to the collection.
        /// </summary>
        public SPFieldBoolean(SPFieldCollection fields, string fieldName)
            : base(fields, Guid.NewGuid(), fieldName, fieldName, "Boolean")
        {
        }
    }

    public enum SPFieldUserSelectionMode
    {
        PeopleOnly = 0,
        PeopleAndGroups = 1
    }
}
