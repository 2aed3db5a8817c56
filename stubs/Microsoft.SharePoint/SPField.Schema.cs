// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Globalization;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// The field's schema read back: its current settings written into its Field element, and a site column's
    /// changes pushed to the list fields made from it.
    /// </summary>
    public partial class SPField
    {
        /// <summary>
        /// Writes the settings into the Field element (attributes that are not set are taken away).
        /// </summary>
        internal virtual void WriteSchema(XElement schema)
        {
            schema.SetAttributeValue("ID", m_id.ToString("B"));
            schema.SetAttributeValue("Type", m_typeAsString);
            schema.SetAttributeValue("Name", m_internalName);
            schema.SetAttributeValue("StaticName", m_staticName ?? m_internalName);
            schema.SetAttributeValue("DisplayName", Title ?? "");
            schema.SetAttributeValue("Group", Group);
            schema.SetAttributeValue("Description", Description);
            schema.SetAttributeValue("JSLink", JSLink);
            SetFlag(schema, "Required", m_required);
            SetFlag(schema, "ReadOnly", m_readOnlyField);
            SetFlag(schema, "Hidden", Hidden);
            SetFlag(schema, "Indexed", Indexed);
            SetFlag(schema, "Sealed", Sealed);
            SetFlag(schema, "EnforceUniqueValues", EnforceUniqueValues);
            SetFlag(schema, "ShowInDisplayForm", ShowInDisplayForm);
            SetFlag(schema, "ShowInEditForm", ShowInEditForm);
            SetFlag(schema, "ShowInNewForm", ShowInNewForm);
            SetFlag(schema, "ShowInListSettings", ShowInListSettings);
            SetFlag(schema, "ShowInVersionHistory", ShowInVersionHistory);
            SetFlag(schema, "ShowInViewForms", ShowInViewForms);
            schema.SetElementValue("Default", m_defaultValue);
        }

        /// <summary>
        /// Reads the settings that the base schema reading leaves: Sealed, EnforceUniqueValues, JSLink and the ShowIn flags.
        /// </summary>
        private void ReadMoreSchema(XElement schema)
        {
            Sealed = IsTrue(schema, "Sealed");
            EnforceUniqueValues = IsTrue(schema, "EnforceUniqueValues");
            JSLink = (string)schema.Attribute("JSLink");
            ShowInDisplayForm = Flag(schema, "ShowInDisplayForm");
            ShowInEditForm = Flag(schema, "ShowInEditForm");
            ShowInNewForm = Flag(schema, "ShowInNewForm");
            ShowInListSettings = Flag(schema, "ShowInListSettings");
            ShowInVersionHistory = Flag(schema, "ShowInVersionHistory");
            ShowInViewForms = Flag(schema, "ShowInViewForms");
        }

        /// <summary>
        /// A site column's settings go to the fields with its id in the lists of its web and the webs below.
        /// </summary>
        private void PushToLists(SPWeb web)
        {
            foreach (SPList list in web.Lists)
            {
                if (list.Fields.Contains(m_id))
                {
                    SPField listField = list.Fields[m_id];
                    listField.SchemaXml = SchemaXml;
                    foreach (System.Collections.DictionaryEntry property in m_customProperties)
                    {
                        listField.m_customProperties[property.Key] = property.Value;
                    }
                }
            }
            foreach (SPWeb subweb in web.Webs)
            {
                PushToLists(subweb);
            }
        }

        /// <summary>
        /// A copy of the field as a content type shows it: with the link's settings.
        /// </summary>
        internal SPField CopyForLink(SPFieldLink link, SPFieldCollection fields)
        {
            SPField copy = CopyTo(fields);
            copy.m_required = link.Required;
            copy.Hidden = link.Hidden;
            copy.m_title = link.DisplayName ?? Title;
            return copy;
        }

        private SPWeb ParentWeb
        {
            get { return m_fields == null ? null : m_fields.Web; }
        }

        internal static void SetFlag(XElement schema, string attribute, bool value)
        {
            schema.SetAttributeValue(attribute, value ? "TRUE" : null);
        }

        private static void SetFlag(XElement schema, string attribute, bool? value)
        {
            schema.SetAttributeValue(attribute, value == null ? null : value.Value ? "TRUE" : "FALSE");
        }

        private static bool? Flag(XElement schema, string attribute)
        {
            string value = (string)schema.Attribute(attribute);
            return value == null ? (bool?)null : string.Equals(value, "TRUE", StringComparison.OrdinalIgnoreCase);
        }
    }

    public partial class SPFieldText
    {
        internal override void WriteSchema(XElement schema)
        {
            base.WriteSchema(schema);
            schema.SetAttributeValue("MaxLength", m_maxLength);
        }

        internal override void ReadSchema(XElement schema)
        {
            base.ReadSchema(schema);
            m_maxLength = (int?)schema.Attribute("MaxLength") ?? m_maxLength;
        }
    }

    public partial class SPFieldMultiChoice
    {
        internal override void WriteSchema(XElement schema)
        {
            base.WriteSchema(schema);
            SetFlag(schema, "FillInChoice", FillInChoice);
            XElement choices = new XElement("CHOICES");
            foreach (string choice in m_choices)
            {
                choices.Add(new XElement("CHOICE", choice));
            }
            schema.SetElementValue("CHOICES", null);
            schema.Add(choices);
        }
    }

    public partial class SPFieldChoice
    {
        internal override void WriteSchema(XElement schema)
        {
            base.WriteSchema(schema);
            schema.SetAttributeValue("Format", EditFormat.ToString());
        }

        internal override void ReadSchema(XElement schema)
        {
            base.ReadSchema(schema);
            EditFormat = (string)schema.Attribute("Format") == "RadioButtons" ? SPChoiceFormatType.RadioButtons : SPChoiceFormatType.Dropdown;
        }
    }

    public partial class SPFieldMultiLineText
    {
        internal override void WriteSchema(XElement schema)
        {
            base.WriteSchema(schema);
            SetFlag(schema, "RichText", RichText);
            schema.SetAttributeValue("RichTextMode", RichText ? RichTextMode.ToString() : null);
            SetFlag(schema, "AppendOnly", AppendOnly);
            SetFlag(schema, "IsolateStyles", IsolateStyles);
            SetFlag(schema, "RestrictedMode", RestrictedMode);
            SetFlag(schema, "UnlimitedLengthInDocumentLibrary", UnlimitedLengthInDocumentLibrary);
            schema.SetAttributeValue("NumLines", NumberOfLines == 0 ? null : (object)NumberOfLines);
        }
    }

    public partial class SPFieldCalculated
    {
        internal override void WriteSchema(XElement schema)
        {
            base.WriteSchema(schema);
            schema.SetAttributeValue("ResultType", OutputType == SPFieldType.Invalid ? null : OutputType.ToString());
            schema.SetElementValue("Formula", Formula);
        }
    }

    public partial class SPFieldDateTime
    {
        internal override void WriteSchema(XElement schema)
        {
            base.WriteSchema(schema);
            schema.SetAttributeValue("Format", DisplayFormat.ToString());
        }
    }

    public partial class SPFieldUrl
    {
        internal override void WriteSchema(XElement schema)
        {
            base.WriteSchema(schema);
            schema.SetAttributeValue("Format", DisplayFormat.ToString());
        }

        internal override void ReadSchema(XElement schema)
        {
            base.ReadSchema(schema);
            DisplayFormat = (string)schema.Attribute("Format") == "Image" ? SPUrlFieldFormatType.Image : SPUrlFieldFormatType.Hyperlink;
        }
    }

    public partial class SPFieldNumber
    {
        internal override void WriteSchema(XElement schema)
        {
            base.WriteSchema(schema);
            schema.SetAttributeValue("Min", MinimumValue == 0 ? null : MinimumValue.ToString(CultureInfo.InvariantCulture));
            schema.SetAttributeValue("Max", MaximumValue == 0 ? null : MaximumValue.ToString(CultureInfo.InvariantCulture));
        }

        internal override void ReadSchema(XElement schema)
        {
            base.ReadSchema(schema);
            MinimumValue = (double?)schema.Attribute("Min") ?? MinimumValue;
            MaximumValue = (double?)schema.Attribute("Max") ?? MaximumValue;
        }
    }

    public partial class SPFieldLookup
    {
        internal override void WriteSchema(XElement schema)
        {
            base.WriteSchema(schema);
            schema.SetAttributeValue("List", LookupList);
            schema.SetAttributeValue("ShowField", LookupField);
            schema.SetAttributeValue("WebId", LookupWebId == Guid.Empty ? null : LookupWebId.ToString("B"));
            SetFlag(schema, "Mult", AllowMultipleValues);
        }
    }

    /// <summary>
    /// A title kept in several languages reads as the text of the current UI culture, else of the web's language,
    /// else the text it was given; setting it sets the text of the current UI culture (the web's language when that is invariant).
    /// </summary>
    public partial class SPUserResource
    {
        internal string ValueFor(SPWeb web, string fallback)
        {
            return GetValueForUICulture(CultureInfo.CurrentUICulture) ?? (web == null ? null : GetValueForUICulture(new CultureInfo((int)web.Language))) ?? fallback;
        }

        internal string SetFor(SPWeb web, string value)
        {
            if (m_values.Count > 0)
            {
                SetValueForUICulture(web == null || CultureInfo.CurrentUICulture.Name.Length > 0 ? CultureInfo.CurrentUICulture : new CultureInfo((int)web.Language), value);
            }
            return value;
        }
    }
}
