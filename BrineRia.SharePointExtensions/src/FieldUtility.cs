using System;
using System.Web;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Data.SqlClient;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;

using System.Globalization;
using System.Threading;
using Microsoft.SharePoint.Utilities;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions
{
    /// <summary>
    /// Provides a collection of utility methods that allow you to use and manage
    /// fields with manipulating the content.
    /// </summary>
    public sealed class FieldUtility
    {
        private static ILog s_log = LogFactory.GetLogger(typeof(FieldUtility));

        /// <summary>
        /// Identifies if the field is a core field as defined by SharePoint or not.
        /// </summary>
        /// <param name="field">The SPField to test for core field.</param>
        /// <returns>True if the field is a core SharePoint field</returns>
        public static bool IsCoreField(SPField field)
        {
            // Get rid of counter, page separator and attachment fields
            if (field.Type == SPFieldType.Counter || field.Type == SPFieldType.PageSeparator || field.Type == SPFieldType.Attachments)
            {
                // These three types count as core whatever their Id is.
                return true;
            }

            // What about the known core system fields?
            if ((field.Id == SPBuiltInFieldId.ID) ||
                (field.Id == SPBuiltInFieldId.ContentType) ||
                (field.Id == SPBuiltInFieldId.ContentTypeId) ||
                (field.Id == SPBuiltInFieldId.Author) ||
                (field.Id == SPBuiltInFieldId.Editor) ||
                (field.Id == SPBuiltInFieldId.Created) ||
                (field.Id == SPBuiltInFieldId.Modified) ||
                (field.Id == SPBuiltInFieldId._UIVersionString) ||
                (field.Id == SPBuiltInFieldId.DocIcon) ||
                (field.Id == SPBuiltInFieldId.ItemChildCount) ||
                (field.Id == SPBuiltInFieldId.FolderChildCount) ||
                (field.Id == SPBuiltInFieldId.AppAuthor) ||
                (field.Id == SPBuiltInFieldId.AppEditor))
            {
                // Core fields are matched by built-in Id only, so a custom field that reuses a
                // built-in name is not treated as core.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Identifies if the field is a rich text field.
        /// </summary>
        /// <param name="field">The SPField to test for rich text field</param>
        /// <returns>True if the field is a text field and its RichText property is set</returns>
        public static bool IsRichtextField(SPField field)
        {
            // Only multi-line text can be rich text; every other type, including single-line text,
            // yields false.
            if (field is SPFieldMultiLineText)
            {
                SPFieldMultiLineText textField = (SPFieldMultiLineText)field;
                return textField.RichText;
            }

            return false;
        }

        /// <summary>
        /// Identifies if the field is present on the list.
        /// </summary>
        /// <param name="list">The SPList to test for field</param>
        /// <param name="fieldId">Unique identifier of field to test for</param>
        /// <returns>True if the field is found on the list</returns>
        public static bool ContainsField(SPList list, Guid fieldId)
        {
            // Matches by field Id only, never by name.
            return list.Fields.Contains(fieldId);
        }

        /// <summary>
        /// Identifies if the field is present on the item.
        /// </summary>
        /// <param name="item">The SPListItem to test for field</param>
        /// <param name="fieldId">Unique identifier of field to test for</param>
        /// <returns>True if the field is found on the SPListItem</returns>
        public static bool ContainsField(SPListItem item, Guid fieldId)
        {
            return item.Fields.Contains(fieldId);
        }

        /// <summary>
        /// Matches by internal name, not display name. Any exception from the lookup is swallowed
        /// and reported as false.
        /// </summary>
        internal static bool ContainsField(SPList list, string viewFieldName)
        {
            try
            {
                return (list.Fields.GetFieldByInternalName(viewFieldName) != null);
            }
            catch (Exception)
            {                
            }

            return false;
        }

        /// <summary>
        /// Add a field at the web level with a given SPFieldType, name, description and additional attributes.
        /// </summary>
        /// <param name="web">The web that hosts the field.</param>
        /// <param name="strDisplayName">The name of the field to add.</param>
        /// <param name="strInternalName">The internal name you wish for this field, can be blank or null.</param>
        /// <param name="guidFieldId">The unique id of the field.</param>
        /// <param name="strDescription">The description of the field.</param>
        /// <param name="type">The SPFieldType of the field to add.</param>
        /// <param name="fRequired">Indicates if the field is required for content editing.</param>
        /// <param name="fReadOnly">Indicates if the field is read only (not settable).</param>
        /// <param name="fSealed">Indicates if the field is customizable or not.</param>
        /// <param name="fHidden">Indicates if the field is visible on list forms.</param>
        /// <param name="fClientHidden">Indicates if the field is visible on client forms.</param>
        /// <param name="strAdditionalAttributes">A comma-separated string of additional attribute values in the form attribute=value to set on the 
        /// field after its creation.</param>
        /// <returns>The new SPField.</returns>
        public static SPField AddFieldWithId(SPWeb web, string strDisplayName, string strInternalName, Guid guidFieldId, string strDescription, SPFieldType type, bool fRequired, bool fReadOnly, bool fSealed, bool fHidden, bool fClientHidden,
            string strAdditionalAttributes)
        {
            return AddFieldWithId(web.Fields, strDisplayName, strInternalName, guidFieldId, strDescription, type, fRequired, fReadOnly, fSealed, fHidden, fClientHidden,
                strAdditionalAttributes, SPAddFieldOptions.Default);
        }

        /// <summary>
        /// Add a field at the web level with a given SPFieldType, name, description and additional attributes.
        /// </summary>
        /// <param name="web">The web that hosts the field.</param>
        /// <param name="strDisplayName">The name of the field to add.</param>
        /// <param name="strInternalName">The internal name you wish for this field, can be blank or null.</param>
        /// <param name="guidFieldId">The unique id of the field.</param>
        /// <param name="strDescription">The description of the field.</param>
        /// <param name="type">The SPFieldType of the field to add.</param>
        /// <param name="fRequired">Indicates if the field is required for content editing.</param>
        /// <param name="fReadOnly">Indicates if the field is read only (not settable).</param>
        /// <param name="fSealed">Indicates if the field is customizable or not.</param>
        /// <param name="fHidden">Indicates if the field is visible on list forms.</param>
        /// <param name="fClientHidden">Indicates if the field is visible on client forms.</param>
        /// <param name="strAdditionalAttributes">A comma-separated string of additional attribute values in the form attribute=value to set on the 
        /// field after its creation.</param>
        /// <param name="opts">Options for adding fields (mainly telling it to add it to the list default view).</param>
        /// <returns>The new SPField.</returns>
        public static SPField AddFieldWithId(SPWeb web, string strDisplayName, string strInternalName, Guid guidFieldId, string strDescription, SPFieldType type, bool fRequired, bool fReadOnly, bool fSealed, bool fHidden, bool fClientHidden,
            string strAdditionalAttributes, SPAddFieldOptions opts)
        {
            return AddFieldWithId(web.Fields, strDisplayName, strInternalName, guidFieldId, strDescription, type, fRequired, fReadOnly, fSealed, fHidden, fClientHidden,
                strAdditionalAttributes, opts);
        }

        /// <summary>
        /// Add a field at the list level with a given SPFieldType, name, description and additional attributes.
        /// </summary>
        /// <param name="list">The list that hosts the field.</param>
        /// <param name="strDisplayName">The name of the field to add.</param>
        /// <param name="strInternalName">The internal name you wish for this field, can be blank or null.</param>
        /// <param name="guidFieldId">The unique id of the field.</param>
        /// <param name="strDescription">The description of the field.</param>
        /// <param name="type">The SPFieldType of the field to add.</param>
        /// <param name="fRequired">Indicates if the field is required for content editing.</param>
        /// <param name="fReadOnly">Indicates if the field is read only (not settable).</param>
        /// <param name="fSealed">Indicates if the field is customizable or not.</param>
        /// <param name="fHidden">Indicates if the field is visible on list forms.</param>
        /// <param name="fClientHidden">Indicates if the field is visible on client forms.</param>
        /// <param name="strAdditionalAttributes">A comma-separated string of additional attribute values in the form attribute=value to set on the 
        /// field after its creation.</param>
        /// <returns>The new SPField.</returns>
        public static SPField AddFieldWithId(SPList list, string strDisplayName, string strInternalName, Guid guidFieldId, string strDescription, SPFieldType type, bool fRequired, bool fReadOnly, bool fSealed, bool fHidden, bool fClientHidden,
            string strAdditionalAttributes)
        {
            return AddFieldWithId(list.Fields, strDisplayName, strInternalName, guidFieldId, strDescription, type, fRequired, fReadOnly, fSealed, fHidden, fClientHidden,
                strAdditionalAttributes, SPAddFieldOptions.Default);
        }

        /// <summary>
        /// Add a field at the list level with a given SPFieldType, name, description and additional attributes.
        /// </summary>
        /// <param name="list">The list that hosts the field.</param>
        /// <param name="strDisplayName">The name of the field to add.</param>
        /// <param name="strInternalName">The internal name you wish for this field, can be blank or null.</param>
        /// <param name="guidFieldId">The unique id of the field.</param>
        /// <param name="strDescription">The description of the field.</param>
        /// <param name="type">The SPFieldType of the field to add.</param>
        /// <param name="fRequired">Indicates if the field is required for content editing.</param>
        /// <param name="fReadOnly">Indicates if the field is read only (not settable).</param>
        /// <param name="fSealed">Indicates if the field is customizable or not.</param>
        /// <param name="fHidden">Indicates if the field is visible on list forms.</param>
        /// <param name="fClientHidden">Indicates if the field is visible on client forms.</param>
        /// <param name="strAdditionalAttributes">A comma-separated string of additional attribute values in the form attribute=value to set on the 
        /// field after its creation.</param>
        /// <param name="opts">Options for adding fields (mainly telling it to add it to the list default view).</param>
        /// <returns>The new SPField.</returns>
        public static SPField AddFieldWithId(SPList list, string strDisplayName, string strInternalName, Guid guidFieldId, string strDescription, SPFieldType type, bool fRequired, bool fReadOnly, bool fSealed, bool fHidden, bool fClientHidden, 
            string strAdditionalAttributes, SPAddFieldOptions opts)
        {
            return AddFieldWithId(list.Fields, strDisplayName, strInternalName, guidFieldId, strDescription, type, fRequired, fReadOnly, fSealed, fHidden, fClientHidden,
                strAdditionalAttributes, opts);
        }

        /// <summary>
        /// Add a field at the content type level with a given SPFieldType, name, description and additional attributes.
        /// </summary>
        /// <param name="ct">The content type that hosts the field.</param>
        /// <param name="strDisplayName">The name of the field to add.</param>
        /// <param name="strInternalName">The internal name you wish for this field, can be blank or null.</param>
        /// <param name="guidFieldId">The unique id of the field.</param>
        /// <param name="strDescription">The description of the field.</param>
        /// <param name="type">The SPFieldType of the field to add.</param>
        /// <param name="fRequired">Indicates if the field is required for content editing.</param>
        /// <param name="fReadOnly">Indicates if the field is read only (not settable).</param>
        /// <param name="fSealed">Indicates if the field is customizable or not.</param>
        /// <param name="fHidden">Indicates if the field is visible on list forms.</param>
        /// <param name="fClientHidden">Indicates if the field is visible on client forms.</param>
        /// <param name="strAdditionalAttributes">A comma-separated string of additional attribute values in the form attribute=value to set on the 
        /// field after its creation.</param>
        /// <returns>The new SPField.</returns>
        public static SPField AddFieldWithId(SPContentType ct, string strDisplayName, string strInternalName, Guid guidFieldId, string strDescription, SPFieldType type, bool fRequired, bool fReadOnly, bool fSealed, bool fHidden, bool fClientHidden,
            string strAdditionalAttributes)
        {
            // Passes the content type itself, so the overload that also adds a field link is used.
            return AddFieldWithId(ct, strDisplayName, strInternalName, guidFieldId, strDescription, type, fRequired, fReadOnly, fSealed, fHidden,
                fClientHidden, strAdditionalAttributes, SPAddFieldOptions.Default);
        }

        /// <summary>
        /// Add a field at the content type level with a given SPFieldType, name, description and additional attributes.
        /// </summary>
        /// <param name="ct">The content type that hosts the field.</param>
        /// <param name="strDisplayName">The name of the field to add.</param>
        /// <param name="strInternalName">The internal name you wish for this field, can be blank or null.</param>
        /// <param name="guidFieldId">The unique id of the field.</param>
        /// <param name="strDescription">The description of the field.</param>
        /// <param name="type">The SPFieldType of the field to add.</param>
        /// <param name="fRequired">Indicates if the field is required for content editing.</param>
        /// <param name="fReadOnly">Indicates if the field is read only (not settable).</param>
        /// <param name="fSealed">Indicates if the field is customizable or not.</param>
        /// <param name="fHidden">Indicates if the field is visible on list forms.</param>
        /// <param name="fClientHidden">Indicates if the field is visible on client forms.</param>
        /// <param name="strAdditionalAttributes">A comma-separated string of additional attribute values in the form attribute=value to set on the 
        /// field after its creation.</param>
        /// <param name="opts">Options for adding fields (mainly telling it to add it to the list default view).</param>
        /// <returns>The new SPField.</returns>
        public static SPField AddFieldWithId(SPContentType ct, string strDisplayName, string strInternalName, Guid guidFieldId, string strDescription, SPFieldType type, bool fRequired, bool fReadOnly, bool fSealed, bool fHidden, bool fClientHidden,
            string strAdditionalAttributes, SPAddFieldOptions opts)
        {
            // Apparently list content type collection doesn't contain a list, it contains an ArrayList, 
            //  so we're using the parent web fields if the collection's list field is null. 
            SPFieldCollection fields = ct.ParentList == null ? ct.ParentWeb.Fields : ct.ParentList.Fields;
            // The field is created in the parent list's or web's collection, and the content type
            // only gets a link to it. Creation must come first because SPFieldLink needs an
            // existing SPField.
            SPField fld = AddFieldWithId(fields, strDisplayName, strInternalName, guidFieldId, strDescription, type,
                fRequired, fReadOnly, fSealed, fHidden, fClientHidden, strAdditionalAttributes, opts);

            // filter out SPExceptions and family about duplicate entries in the collection
            try
            {
                // Because these exceptions are ignored, a repeat call for a field that is already
                // linked still returns normally.
                ct.FieldLinks.Add(new SPFieldLink(fld));
            }
            catch (SPException)
            {
            }
            catch (ArgumentNullException)
            {
                // Microsoft bug: Will explain a lot of the adding fields problems.
            }

            if (s_log.IsDebugEnabled)
            {
                s_log.Debug(string.Format("Creating field named={0}.", strDisplayName));
            }

            // This is an empty list fied, go load it and add it to the fields collection
            string strXmlElement = String.Format(CultureInfo.InvariantCulture, "<Field ID=\"{0}\" Type=\"{1}\" DisplayName=\"{2}\" Name=\"{3}\" Required=\"{4}\" ReadOnly=\"{5}\" Sealed=\"{6}\" Description=\"{7}\" {8} {9} {10}/>",
                guidFieldId.ToString(),
                StringFromSPFieldType(type),
                SPEncode.HtmlEncode(strDisplayName),
                SPEncode.HtmlEncode(strInternalName),
                fRequired ? "TRUE" : "FALSE",
                fReadOnly ? "TRUE" : "FALSE",
                fSealed ? "TRUE" : "FALSE",
                SPEncode.HtmlEncode(strDescription),
                fHidden ? "Hidden=\"TRUE\"" : "",
                fClientHidden ? "ShowInNewForm=\"FALSE\" ShowInEditForm=\"FALSE\" ShowInFileDlg=\"FALSE\" " : "",
                !string.IsNullOrEmpty(strAdditionalAttributes) ? strAdditionalAttributes : "");

            // The caller's opts are not passed on here; only AddFieldInternalNameHint is used.
            return AddFieldAsXml(ct, guidFieldId, strDisplayName, strXmlElement, false, SPAddFieldOptions.AddFieldInternalNameHint);
        }

        /// <summary>
        /// Adds an existing field addressed by an ID at the content type level.
        /// </summary>
        /// <param name="ct">The content type to add the existing field to.</param>
        /// <param name="id">The unique id</param>
        /// <param name="displayName">The display name for the list</param>
        /// <param name="xmlDefinition">XML describing the field being added.</param>
        /// <param name="bDefaultView">Indicates whether to add to the default view.</param>
        /// <param name="ops">Options for adding field.</param>
        /// <returns>The field that was added/reffed.</returns>
        public static SPField AddFieldAsXml(SPContentType ct, Guid id, string displayName, string xmlDefinition, bool bDefaultView, SPAddFieldOptions ops)
        {
            // Reuses a field with this id from the parent list or web collection, or creates it
            // from xmlDefinition, then links it to the content type.
            if (s_log.IsDebugEnabled)
            {
                s_log.Debug(string.Format("Adding Field as xml.  Content type={0}, Field ID={1}, Field Name={2}", ct.Name, id, displayName));
            }
            //  so we're using the parent web fields if the collection's list field is null. 
            SPFieldCollection fields = ct.ParentList == null ? ct.ParentWeb.Fields : ct.ParentList.Fields;
            // List content types resolve against the list's fields, and site content types against
            // the web's fields.
            SPField fld = AddFieldAsXml(fields, id, displayName, xmlDefinition, bDefaultView, ops);

            // filter out SPExceptions and family about duplicate entries in the collection
            try
            {
                ct.FieldLinks.Add(new SPFieldLink(fld));
            }
            catch (SPException)
            {
            }
            catch (ArgumentNullException)
            {
                // Microsoft bug: Will explain a lot of the adding fields problems.
            }

            // The returned field belongs to the list or web collection, not to the content type.
            return fld;
        }

        /// <summary>
        /// Add a FieldType at the web site level for the given SPFieldType, SPFieldLookupCollection, field type, required, site id and options.
        /// </summary>
        /// <param name="fields">Collection to add it to.</param>
        /// <param name="strDisplayName">The display name of the list column.</param>
        /// <param name="type">The list column type.</param>
        /// <param name="bRequired">True if this is a required field, false if not.</param>
        /// <param name="opts">Options for how to add the field.</param>
        /// <returns>A string that is the internal name of the field.</returns>
        internal static string AddFieldWithOptions(SPFieldCollection fields, string strDisplayName, SPFieldType type, bool bRequired, SPAddFieldOptions opts)
        {
            // Both lookup ids are Guid.Empty here, so a Lookup type passed through this overload
            // always throws ArgumentException.
            return AddFieldWithOptions(fields, strDisplayName, type, bRequired, Guid.Empty, Guid.Empty, null, opts);
        }

        /// <summary>
        /// Add a column of a specific type to a site.
        /// </summary>
        /// <param name="fields">Collection to add it to, typically the web's SPFieldCollection but it could be a list.</param>
        /// <param name="strDisplayName">Display name of the column.</param>
        /// <param name="type">Type of the column.</param>
        /// <param name="bRequired">Is this field required?</param>
        /// <param name="lookupListId">List id to look up.</param>
        /// <param name="lookupWebId">Web id to look up.</param>
        /// <param name="choices">Name of the column.</param>
        /// <param name="opts">The add field options for the add process.</param>
        /// <returns>The internal name of the field being created.</returns>
        internal static string AddFieldWithOptions(SPFieldCollection fields, string strDisplayName, SPFieldType type, bool bRequired, Guid lookupListId, Guid lookupWebId, StringCollection choices, SPAddFieldOptions opts)
        {
            // Builds the Field element with XmlTextWriter, so the display name and choices are
            // escaped. Returns the internal name that SharePoint assigns.
            string strConvertedDisplayName = strDisplayName;

            switch (type)
            {
                // These types are rejected before any XML is written.
                case SPFieldType.Attachments:
                case SPFieldType.Recurrence:
                case SPFieldType.CrossProjectLink:
                case SPFieldType.Computed:
                case SPFieldType.File:
                case SPFieldType.AllDayEvent:
                    throw new InvalidOperationException();
            }

            // GridChoice is allowed only on survey lists. A web-level collection (List is null)
            // lets it through.
            if ((type == SPFieldType.GridChoice) && fields.List != null && fields.List.BaseType != SPBaseType.Survey)
            {
                throw new InvalidOperationException();
            }

            string ssRequired = bRequired ? "TRUE" : "FALSE";

            StringBuilder ssXML = new StringBuilder();
            StringWriter sw = new StringWriter(ssXML, CultureInfo.InvariantCulture);
            XmlTextWriter xmlw = new XmlTextWriter(sw);

            xmlw.WriteStartElement("Field");
            xmlw.WriteAttributeString("DisplayName", strConvertedDisplayName);
            // Writes the enum name, e.g. SPFieldType.Number gives Type="Number".
            xmlw.WriteAttributeString("Type", type.ToString());
            xmlw.WriteAttributeString("Required", ssRequired);
            switch (type)
            {
                case SPFieldType.Calculated:
                    {
                        // A new calculated column starts as a Text result with the formula ="", so
                        // it is valid before a real formula is set.
                        xmlw.WriteAttributeString("ResultType", "Text");
                        xmlw.WriteStartElement("Formula");
                        xmlw.WriteString("=\"\"");
                        xmlw.WriteEndElement();
                        break;
                    }
                case SPFieldType.Lookup:
                    {
                        // A lookup needs a target list; Guid.Empty is rejected.
                        if (lookupListId == Guid.Empty)
                        {
                            throw new ArgumentException();
                        }
                        // Runs only when the target web is given and differs from the collection's
                        // own web.
                        if (lookupWebId != Guid.Empty && fields.Web != null && fields.Web.ID != lookupWebId && fields.Web.Site != null)
                        {
                            SPWeb siteWeb = fields.Web.Site.AllWebs[lookupWebId];
                            siteWeb.Close();
                        }
                        // The "B" format wraps the GUID in braces, and it is then upper-cased,
                        // e.g. {0A1B…}.
                        xmlw.WriteAttributeString("List", lookupListId.ToString("B").ToUpper(CultureInfo.InvariantCulture));
                        // An explicit lookupWebId always wins. Without one, a web-level collection
                        // writes its own web's id, and a list-level collection writes no WebId.
                        if (lookupWebId != Guid.Empty)
                        {
                            xmlw.WriteAttributeString("WebId", lookupWebId.ToString());
                        }
                        else if (fields.List == null)
                        {
                            xmlw.WriteAttributeString("WebId", fields.Web.ID.ToString());
                        }
                        break;
                    }
                case SPFieldType.User:
                    {
                        // User fields point at the site's user information list by the name
                        // UserInfo.
                        xmlw.WriteAttributeString("List", "UserInfo");
                        break;
                    }
            }
            // Choices are written for any type, not only Choice. An empty collection still writes
            // an empty CHOICES element.
            if (choices != null)
            {
                xmlw.WriteStartElement("CHOICES");
                foreach (string currentChoice in choices)
                {
                    xmlw.WriteStartElement("CHOICE");
                    xmlw.WriteString(currentChoice);
                    xmlw.WriteEndElement();
                }
                xmlw.WriteEndElement();
            }
            xmlw.WriteEndElement();

            // The writer must be flushed before ssXML is read. The StringBuilder keeps its
            // contents after both writers are closed.
            xmlw.Flush();
            xmlw.Close();

            sw.Flush();
            sw.Close();

            // false keeps the new field out of the default view; opts decides the rest.
            return fields.AddFieldAsXml(ssXML.ToString(), false, opts);
        }

        /// <summary>
        /// If a field with guidFieldId already exists in the collection, that field is returned
        /// unchanged and none of the other arguments are applied.
        /// </summary>
        internal static SPField AddFieldWithId(SPFieldCollection fields, string strDisplayName, string strInternalName, Guid guidFieldId, string strDescription, SPFieldType type, bool fRequired, bool fReadOnly, bool fSealed, bool fHidden, bool fClientHidden,
            string strAdditionalAttributes, SPAddFieldOptions opts)
        {
            if (s_log.IsDebugEnabled)
            {
                s_log.Debug(string.Format("Creating field named={0}.", strDisplayName));
            }

            // This is an empty list fied, go load it and add it to the fields collection
            string strXmlElement = String.Format(CultureInfo.InvariantCulture, "<Field ID=\"{0}\" Type=\"{1}\" DisplayName=\"{2}\" Name=\"{3}\" Required=\"{4}\" ReadOnly=\"{5}\" Sealed=\"{6}\" Description=\"{7}\" {8} {9} {10}/>",
                guidFieldId.ToString(),
                StringFromSPFieldType(type),
                SPEncode.HtmlEncode(strDisplayName),
                SPEncode.HtmlEncode(strInternalName),
                fRequired ? "TRUE" : "FALSE",
                fReadOnly ? "TRUE" : "FALSE",
                fSealed ? "TRUE" : "FALSE",
                SPEncode.HtmlEncode(strDescription),
                fHidden ? "Hidden=\"TRUE\"" : "",
                fClientHidden ? "ShowInNewForm=\"FALSE\" ShowInEditForm=\"FALSE\" ShowInFileDlg=\"FALSE\" " : "",
                !string.IsNullOrEmpty(strAdditionalAttributes) ? strAdditionalAttributes : "");

            // AddFieldInternalNameHint is OR'ed into the caller's options, so the Name attribute
            // is used as the internal name hint. Display name, internal name and description are
            // HTML-encoded, but strAdditionalAttributes goes in verbatim. It must therefore
            // already be attribute syntax such as Format="DateOnly". Empty slots only leave extra
            // spaces, which XML accepts.
            return AddFieldAsXml(fields, guidFieldId, strDisplayName, strXmlElement, false, opts | SPAddFieldOptions.AddFieldInternalNameHint);
        }

        /// <summary>
        /// Adds an existing field addressed by an ID at the field collection level.
        /// </summary>
        /// <param name="fields">The fields collection (for web or list field) to add the existing field to.</param>
        /// <param name="id">The unique id.</param>
        /// <param name="displayName">The display name for the list</param>
        /// <param name="xmlDefinition">XML describing the field being added to the list.</param>
        /// <param name="bDefaultView">Indicates whether to add to the default view.</param>
        /// <param name="ops">Options for adding field.</param>
        /// <returns>The field that was added/reffed.</returns>
        private static SPField AddFieldAsXml(SPFieldCollection fields, Guid id, string displayName, string xmlDefinition, bool bDefaultView, SPAddFieldOptions ops)
        {
            // A missing id is detected by the ArgumentException the indexer throws. An existing
            // field is returned without applying xmlDefinition or displayName.
            SPField fld = null;

            try
            {
               fld = fields[id];
            }
            catch (ArgumentException)
            {
                // Field not in the fields collection, add it by calling web or list object's add field method.
                string strCreatedFieldInternalName = fields.AddFieldAsXml(xmlDefinition, bDefaultView, ops);

                // Now get the created field object and set it's title. Bug in SharePoint doesn't properly set the title of the field.
                fld = fields.GetFieldByInternalName(strCreatedFieldInternalName);

                // A display name starting with "$Resources:" (in any case) is resolved for the
                // thread's UI culture; any other name is set literally.
                if (!displayName.StartsWith("$Resources:", StringComparison.OrdinalIgnoreCase))
                {
                    fld.Title = displayName;
                }
                else
                {
                    fld.Title = SPUtility.GetLocalizedString(displayName, null, (uint)Thread.CurrentThread.CurrentUICulture.LCID);
                }
                // Without Update the title set above is not persisted.
                fld.Update();
            }

            return fld;            
        }

        /// <summary>
        /// Gets the string name version of a field type.
        /// </summary>
        /// <param name="type">The SPFieldType to convert to its string name.</param>
        /// <returns>The typename of an SPFieldType.</returns>
        private static string StringFromSPFieldType(SPFieldType type)
        {
            // Gives the enum name, e.g. SPFieldType.Note becomes "Note".
            return type.ToString();
        }


        /// <summary>
        /// Returns field by ID only if it it exists
        /// </summary>
        /// <param name="web">The web whose available fields are searched.</param>
        /// <param name="id">The unique id of the field.</param>
        /// <returns>The field, or null if it is not found.</returns>
        internal static SPField TryGetField(SPWeb web, Guid id)
        {
            // AvailableFields also covers fields inherited from parent webs. Any exception from
            // the lookup yields null.
            SPField fld = null;
            try
            {
                fld = web.AvailableFields[id];
            }
            catch (Exception)
            {
            }

            return fld;
        }
    }
}
