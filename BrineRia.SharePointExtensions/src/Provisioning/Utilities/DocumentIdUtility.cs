/*
 * Ensures that three document-id columns exist on a content type. RegisterFields calls EnsureField
 * once per column; a missing column goes through AddField, which builds a Field XML definition,
 * and AddFieldAsXml, which creates the field in the parent list or web only if it is absent there,
 * sets its title and links it to the content type. The column ids and internal names are fixed
 * static values, and the boolean results report whether any column was added.
 */
using System;
using System.Globalization;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Utilities
{
    internal sealed class DocumentIdUtility
    {


        private static readonly ILog s_log;

        /// <summary>
        /// Runs once before any static member is used, so the ids and names below are set before
        /// RegisterFields reads them.
        /// </summary>
        static DocumentIdUtility()
        {
            s_log = LogFactory.GetLogger(typeof(DocumentIdUtility));

            DocumentIdUtility.DocumentIdFieldId = new Guid("AE3E2A36-125D-45d3-9051-744B513536A6");
            DocumentIdUtility.DocumentIdURLFieldId = new Guid("3B63724F-3418-461f-868B-7706F69B029C");
            DocumentIdUtility.DocumentIdPersistIdFieldId = new Guid("C010D384-479C-494f-968C-C413DBE3DE29");
            DocumentIdUtility.DocumentIdFieldName = "_dlc_DocId";
            DocumentIdUtility.DocumentIdURLFieldName = "_dlc_DocIdUrl";
            DocumentIdUtility.DocumentIdPersistIdFieldName = "_dlc_DocIdPersistId";

            LogConfiguration.Init();
        }

        #region Document Id methods

        internal static readonly Guid DocumentIdFieldId;
        internal static readonly Guid DocumentIdURLFieldId;
        internal static readonly Guid DocumentIdPersistIdFieldId;
        internal static readonly string DocumentIdFieldName;
        internal static readonly string DocumentIdURLFieldName;
        internal static readonly string DocumentIdPersistIdFieldName;

        #endregion
        #region Document Id operation methods

        internal static bool RegisterFields(Microsoft.SharePoint.SPContentType ct)
        {
            bool changedContentType = false;

            // The |= operator does not short-circuit, so all three columns are checked even after
            // one was added; for example, if only the URL column is missing the result goes false,
            // then true, and stays true.
            changedContentType |= EnsureField(ct, "$Resources:dlccore,DocId_ColumnName_Value;", DocumentIdUtility.DocumentIdFieldName, DocumentIdUtility.DocumentIdFieldId, "$Resources:dlccore,DocId_ColumnDescription_Value;", Microsoft.SharePoint.SPFieldType.Text, false, true, true, false, false, "ShowInDisplayForm=\"FALSE\" ShowInListSettings=\"FALSE\" ShowInVersionHistory=\"FALSE\" ShowInViewForms=\"FALSE\"");
            // The URL column is client-hidden and gets an AuthoringInfo text localized for the
            // current UI culture.
            changedContentType |= EnsureField(ct, "$Resources:dlccore,DocId_ColumnName_URL;", DocumentIdUtility.DocumentIdURLFieldName, DocumentIdUtility.DocumentIdURLFieldId, "$Resources:dlccore,DocId_ColumnDescription_URL;", Microsoft.SharePoint.SPFieldType.URL, false, true, true, false, true, string.Format(CultureInfo.InvariantCulture, "ShowInDisplayForm=\"TRUE\" Sortable=\"FALSE\" AuthoringInfo=\"{0}\"", new object[] { Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString("$Resources:core,linked_to_document;", "core", System.Convert.ToUInt32(CultureInfo.CurrentUICulture.LCID)) }));
            // The persist-id column is a Boolean that is both hidden and client-hidden, with no
            // extra attributes.
            changedContentType |= EnsureField(ct, "$Resources:dlccore,DocId_ColumnName_PersistId;", DocumentIdUtility.DocumentIdPersistIdFieldName, DocumentIdUtility.DocumentIdPersistIdFieldId, "$Resources:dlccore,DocId_ColumnDescription_PersistId;", Microsoft.SharePoint.SPFieldType.Boolean, false, true, true, true, true, "");

            return changedContentType;
        }

        internal static bool EnsureField(Microsoft.SharePoint.SPContentType ct, string displayName, string internalName, Guid fieldId, string strDescription, Microsoft.SharePoint.SPFieldType type, bool required, bool readOnly, bool fSealed, bool hidden, bool clientHidden, string additionalAttributes)
        {
            bool changedContentType = false;

            Microsoft.SharePoint.SPField fld = null;

            // The content type field indexer throws ArgumentException for an unknown id, so the
            // catch is the missing-column path; a column already present leaves the result false.
            try
            {
                fld = ct.Fields[fieldId];
            }
            catch (ArgumentException)
            {
                fld = AddField(ct, displayName, internalName, fieldId, strDescription, type, required, readOnly, fSealed, hidden, clientHidden, additionalAttributes);
                changedContentType = !(fld == null);
            }

            return changedContentType;
        }

        internal static Microsoft.SharePoint.SPField AddField(Microsoft.SharePoint.SPContentType ct, string strDisplayName, string strInternalName, Guid guidFieldId, string strDescription, Microsoft.SharePoint.SPFieldType type, bool fRequired, bool fReadOnly, bool fSealed, bool fHidden, bool fClientHidden, string strAdditionalAttributes)
        {
            if (s_log.IsDebugEnabled) { s_log.Debug(System.String.Format("Creating field named={0}.", strDisplayName)); }

            // Display name, internal name and description are HTML-encoded, each flag becomes TRUE
            // or FALSE, and slots 8 to 10 stay empty unless hidden, client-hidden or extra
            // attributes apply; the extra attributes go in unencoded.
            return AddFieldAsXml(ct, guidFieldId, strDisplayName,
                System.String.Format(CultureInfo.InvariantCulture, "<Field ID=\"{0}\" Type=\"{1}\" DisplayName=\"{2}\" Name=\"{3}\" Required=\"{4}\" ReadOnly=\"{5}\" Sealed=\"{6}\" Description=\"{7}\" {8} {9} {10}/>", new object[] { guidFieldId.ToString(), StringFromSPFieldType(type), Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(strDisplayName), Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(strInternalName), fRequired ? "TRUE" : "FALSE", fReadOnly ? "TRUE" : "FALSE", fSealed ? "TRUE" : "FALSE", Microsoft.SharePoint.Utilities.SPEncode.HtmlEncode(strDescription), fHidden ? "Hidden=\"TRUE\"" : "", fClientHidden ? "ShowInNewForm=\"FALSE\" ShowInEditForm=\"FALSE\" ShowInFileDlg=\"FALSE\" " : "", !string.IsNullOrEmpty(strAdditionalAttributes) ? strAdditionalAttributes : "" }),
                false, Microsoft.SharePoint.SPAddFieldOptions.AddFieldInternalNameHint);
        }

        internal static Microsoft.SharePoint.SPField AddFieldAsXml(Microsoft.SharePoint.SPContentType ct, Guid id, string displayName, string xmlDefinition, bool bDefaultView, Microsoft.SharePoint.SPAddFieldOptions ops)
        {
            if (s_log.IsDebugEnabled) { s_log.Debug(System.String.Format("Adding Field as xml.  Content type={0}, Field ID={1}, Field Name={2}", ct.Name, id, displayName)); };

            // A list content type gets the field in its list; a site content type gets it in its
            // web's field collection.
            Microsoft.SharePoint.SPFieldCollection fields = (ct.ParentList == null) ? (ct.ParentWeb.Fields) : (ct.ParentList.Fields);

            Microsoft.SharePoint.SPField fld = null;
            try
            {
                fld = fields[id];
            }
            catch (ArgumentException)
            {
                string internalName = fields.AddFieldAsXml(xmlDefinition, bDefaultView, ops);

                // The name returned by AddFieldAsXml is the one actually assigned, which can
                // differ from the Name hint, so the field is read back by it.
                fld = fields.GetFieldByInternalName(internalName);
                // A $Resources: key is resolved with the current thread's UI culture so the stored
                // title is readable text; an existing field keeps its title.
                if (!displayName.StartsWith("$Resources:", StringComparison.OrdinalIgnoreCase))
                {
                    fld.Title = displayName;
                }
                else
                {
                    fld.Title = Microsoft.SharePoint.Utilities.SPUtility.GetLocalizedString(displayName, null, (uint)System.Threading.Thread.CurrentThread.CurrentUICulture.LCID);
                }

                fld.Update();
            }

            // The link is added whether the field was just created or already existed; a failure
            // here still returns fld.
            try
            {
                ct.FieldLinks.Add(new Microsoft.SharePoint.SPFieldLink(fld));
            }
            catch (Microsoft.SharePoint.SPException)
            {
                //Eat the exception
            }
            catch (ArgumentNullException)
            {
            }

            return fld;
        }

        /// <summary>
        /// Yields the enum member name, e.g. SPFieldType.Boolean gives "Boolean", which AddField
        /// writes as the Type attribute.
        /// </summary>
        private static string StringFromSPFieldType(Microsoft.SharePoint.SPFieldType type)
        {
            return type.ToString();
        }
        #endregion
    }
}
