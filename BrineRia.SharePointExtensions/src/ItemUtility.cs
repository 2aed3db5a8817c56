/*
 * Static helpers read, format, write and copy SharePoint list item field values. Columns can be
 * named by GUID, internal name, display name, bracketed alias or SPBuiltInFieldId member name.
 * Reads resolve the column to an SPField, read item[field.Id] and, when a format is given, pass
 * the value to a string converter chosen by field type (user, lookup, URL, other). Writes go
 * through SetValueInternal, which reshapes arrays, members, user ids and lookup strings into what
 * the item indexer accepts; XML form fields with an "xd_" internal name are instead written into
 * the item's XML file at an XPath read from the field schema. Field configurations can remap a
 * column name and supply a format hint that overrides the caller's format.
 */
using System;
using System.IO;
using System.Xml;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;

using BrineRia.Common.Logging;
using BrineRia.Common.Utils;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace BrineRia.SharePointExtensions
{
    /// <summary> 
    /// Some item relevant help methods
    /// </summary>
    public sealed class ItemUtility
    {
        #region Private Methods
        /// <summary>
        /// The private constructor stops instances from being created; every member is static and
        /// is called on the type.
        /// </summary>
        private ItemUtility()
        {
        }
        #endregion


        #region Item Methods

        // eval

        public static string Eval(SPListItem item, string pattern)
        {
            // With no list configuration, the pattern can only draw on the item itself.
            return Eval(item, pattern, null);
        }

        public static string Eval(SPListItem item, string pattern, SharePointListConfiguration cfg)
        {
            // The empty string is what the caller gets back when formatting fails, because the
            // exception below is swallowed.
            string result = string.Empty;
            // The item and optional configuration reach the pattern formatter through an
            // EvalContext; its dictionary argument is null here.
            EvalContext ec = new EvalContext(item, (IDictionary) null, cfg);

            try
            {
                result = BrineRia.Common.Utils.DataFormat.Format(ec, null, pattern, false);
            }
            catch (Exception)
            {
                // ignore this exception 
            }

            return result;
        }

        // ---------------------------------------------------

        public static bool IsFile(SPListItem item)
        {
            // Both checks are required: a file-type item counts only when its list is a document
            // library, so items in other list base types return false.
            return item.ParentList.BaseType == SPBaseType.DocumentLibrary &&
                   item.FileSystemObjectType == SPFileSystemObjectType.File;
        }

        public static bool IsFolder(SPListItem item)
        {
            // Unlike IsFile this does not look at the list type, so folders in any kind of list
            // return true.
            return item.FileSystemObjectType == SPFileSystemObjectType.Folder;
        }

        /// <summary>
        /// The parent folder is found in one of three ways: through the item's own folder, through
        /// its SPFile in a document library, or by trimming the item URL in other lists.
        /// </summary>
        public static SPFolder GetParentFolder(SPListItem item)
        {
            SPFolder parentFolder = null;
            if (item.FileSystemObjectType == SPFileSystemObjectType.Folder)
            {
                // A folder item knows its own SPFolder, so its parent is read directly from it.
                parentFolder = item.Folder.ParentFolder;
            }
            else
            {
                SPList list = item.ParentList;
                if (list.BaseType == SPBaseType.DocumentLibrary)
                {
                    SPFile file = item.File;
                    if (file == null)
                    {
                        // A non-folder item in a document library must have a file; without one
                        // there is no folder to return, so an exception naming the item URL is
                        // thrown.
                        throw new ApplicationException(string.Format("Could not get file for a item {0} in a document library", item.Url));
                    }
                    parentFolder = file.ParentFolder;
                }
                else // SPBaseType.GenericList
                {
                    // For list items the last URL segment is cut off; for example
                    // "Lists/Tasks/Sub/5_.000" becomes "Lists/Tasks/Sub". If there is no slash
                    // after the first character, the whole URL is passed to GetFolder unchanged.
                    string parentUrl = item.Url;
                    int sep = parentUrl.LastIndexOf('/');
                    if (sep > 0)
                    {
                        parentUrl = parentUrl.Substring(0, sep);
                    }
                    parentFolder = list.ParentWeb.GetFolder(parentUrl);
                }
            }

            return parentFolder;
        }
        #endregion


        #region Get ItemTitle Methods

        public static string GetItemTitle(SPListItem item)
        {
            // A null default means the caller gets null when neither Title nor LinkTitle gives a
            // string.
            return GetItemTitle(item, null);
        }

        public static string GetItemTitle(SPListItem item, bool useFileName)
        {
            // The file name is used only when both title columns gave null; an empty title string
            // is kept and returned as it is.
            string title = GetItemTitle(item, null);
            if (title == null)
            {
                if (useFileName)
                {
                    // FileLeafRef is read with "as string", so a non-string value also yields
                    // null.
                    title = item[SPBuiltInFieldId.FileLeafRef] as string;
                }
            }
            return title;
        }

        /// <summary>
        /// The title is looked up in order: Title, then LinkTitle, then defValue. Each read is
        /// guarded because the field may be missing on the item's list.
        /// </summary>
        public static string GetItemTitle(SPListItem item, string defValue)
        {
            string title = null;
            
            try
            {
                // The "as string" cast turns a value that is present but not a string into null,
                // which moves on to the next fallback.
                title = item[SPBuiltInFieldId.Title] as string;
            }
            catch (Exception)
            {
                // No Title or Title not available 
            }

            if (title == null)
            {
                try
                {
                    title = item[SPBuiltInFieldId.LinkTitle] as string;
                }
                catch (Exception)
                {
                    // No Title or Title not available 
                }
            }

            // Only null triggers the default; an empty string from either column is returned as
            // found.
            if (title == null)
            {
                title = defValue;
            }

            return title;
        }
        #endregion


        #region Get Methods

        public static object GetValue(SPListItem item, string column)
        {
            // A null format returns the stored value untouched instead of a string.
            return GetValue(item, column, null);
        }

        public static object GetValue(SPListItem item, SharePointListConfiguration listCfg, string column)
        {
            return GetValue(item, listCfg, column, null);
        }

        /// <summary>
        /// When the configuration has an entry for the column, that entry's FieldName and
        /// FormatHint are used; otherwise the column text is resolved directly as a field name.
        /// </summary>
        public static object GetValue(SPListItem item, SharePointListConfiguration listCfg, string column, string format)
        {
            SharePointFieldConfiguration fieldCfg = ConfigurationUtility.GetField(listCfg, column);
            if (fieldCfg != null)
            {
                return GetValue(item, fieldCfg, format);
            }
            else
            {
                return GetValue(item, column, format);
            }
        }

        public static object GetValue(SPListItem item, SharePointFieldConfiguration fieldCfg)
        {
            return GetValue(item, fieldCfg, null);
        }

        public static object GetValue(SPListItem item, SharePointFieldConfiguration fieldCfg, string format)
        {
            if (fieldCfg == null)
            {
                throw new ArgumentNullException("fieldCfg");
            }

            // A FormatHint on the field configuration takes precedence over the caller's format
            // argument.
            return GetValue(item, fieldCfg.FieldName, (fieldCfg.FormatHint != null ? fieldCfg.FormatHint : format));
        }

        public static object GetValue(SPListItem item, string column, string format)
        {
            // An empty or null column name yields null instead of an error.
            if (column == null || column.Length == 0)
            {
                return null;
            }
            
            // GetField throws an ApplicationException for unknown columns, so this overload fails
            // loudly, while the Guid overload below returns null.
            SPField field = GetField(item, column);

            return GetValue(item, field, format);
        }

        public static object GetValue(SPListItem item, Guid fieldId)
        {
            return GetValue(item, fieldId, null);
        }

        public static object GetValue(SPListItem item, Guid fieldId, string format)
        {
            // Guid.Empty is treated as "no column" and yields null.
            if (fieldId == Guid.Empty)
            {
                return null;
            }

            // TryGetField returns null for an id not in the item's field collection, and the core
            // GetValue then returns null.
            SPField field = TryGetField(item, fieldId);

            return GetValue(item, field, format);
        }

        /// <summary>
        /// The core reader returns null for a missing field or a null stored value. Without a
        /// format the raw value is returned as an object; with a format it becomes a string through
        /// the type-specific converters.
        /// </summary>
        private static object GetValue(SPListItem item, SPField field, string format)
        {
            if (field == null)
            {
                return null;
            }

            object result = null;
            // Reading by field id avoids any dependency on display or internal names once the
            // field is resolved.
            object value = item[field.Id];
            if (value != null)
            {
                if (format != null)
                {
                    if (field.Type == SPFieldType.User)
                    {
                        // User, lookup and URL fields each get their own converter, because their
                        // stored values are compound and format keywords pick a part of them.
                        result = GetValueAsString(field as SPFieldUser, value, format);
                    }
                    else if (field.Type == SPFieldType.Lookup)
                    {
                        result = GetValueAsString(field as SPFieldLookup, value, format);
                    }
                    else if (field.Type == SPFieldType.URL)
                    {
                        result = GetValueAsString(field as SPFieldUrl, value, format);
                    }
                    else
                    {
                        result = GetValueAsString(field, value, format);
                    }
                }
                else
                {
                    // No format means no conversion at all, so callers receive the indexer's own
                    // object type (for example a DateTime or a user value string).
                    result = value;
                }
            }

            return result;
        }
        #endregion


        #region Get ValueAsString Methods

        public static string GetValueAsString(SPListItem item, string column)
        {
            // With a null format every converter falls back to its plain string form.
            return GetValueAsString(item, column, null);
        }

        public static string GetValueAsString(SPListItem item, Guid fieldId)
        {
            return GetValueAsString(item, fieldId, null);
        }

        public static string GetValueAsString(SPListItem item, Guid fieldId, string format)
        {
            // An empty Guid gives null, the same as an unknown field id below.
            if (fieldId == Guid.Empty)
            {
                return null;
            }

            SPField field = TryGetField(item, fieldId);

            return GetValueAsString(item, field, format);
        }

        public static string GetValueAsString(SPListItem item, SharePointListConfiguration listCfg, string column)
        {
            return GetValueAsString(item, listCfg, column, null);
        }

        /// <summary>
        /// Mirrors the configuration lookup of GetValue, but the result is always a string.
        /// </summary>
        public static string GetValueAsString(SPListItem item, SharePointListConfiguration listCfg, string column, string format)
        {
            SharePointFieldConfiguration fieldCfg = ConfigurationUtility.GetField(listCfg, column);
            if (fieldCfg != null)
            {
                return GetValueAsString(item, fieldCfg, format);
            }
            else
            {
                return GetValueAsString(item, column, format);
            }
        }

        public static string GetValueAsString(SPListItem item, SharePointFieldConfiguration fieldCfg)
        {
            return GetValueAsString(item, fieldCfg, null);
        }

        public static string GetValueAsString(SPListItem item, SharePointFieldConfiguration fieldCfg, string format)
        {
            if (fieldCfg == null)
            {
                throw new ArgumentNullException("fieldCfg");
            }

            // The configuration's FormatHint wins over the format argument, as in the GetValue
            // counterpart.
            return GetValueAsString(item, fieldCfg.FieldName, (fieldCfg.FormatHint != null ? fieldCfg.FormatHint : format));
        }

        public static string GetValueAsString(SPListItem item, string column, string format)
        {
            // An empty column name returns null; an unknown one makes GetField throw.
            if (column == null || column.Length == 0)
            {
                return null;
            }

            SPField field = GetField(item, column);

            return GetValueAsString(item, field, format);
        }


        /// <summary>
        /// Unlike the private GetValue, this converts even when format is null, and it returns the
        /// empty string when the stored value is null; null is returned only when the field itself
        /// is null.
        /// </summary>
        public static string GetValueAsString(SPListItem item, SPField field, string format)
        {
            if (field == null)
            {
                return null;
            }

            string result = string.Empty;
            object value = item[field.Id];
            if (value != null)
            {
                if (field.Type == SPFieldType.User)
                {
                    result = GetValueAsString(field as SPFieldUser, value, format);
                }
                else if (field.Type == SPFieldType.Lookup)
                {
                    result = GetValueAsString(field as SPFieldLookup, value, format);
                }
                else if (field.Type == SPFieldType.URL)
                {
                    result = GetValueAsString(field as SPFieldUrl, value, format);
                }
                else
                {
                    result = GetValueAsString(field, value, format);
                }
            }

            return result;
        }

        // special variants

        private static string GetValueAsString(SPField field, object value, string format)
        {
            if (value == null)
            {
                return null;
            }
            
            // An empty or null format skips composite formatting, which would otherwise produce
            // "{0:}".
            if (string.IsNullOrEmpty(format))
            {
                return value.ToString();
            }

            return string.Format("{0:" + format + "}", value);
        }

        /// <summary>
        /// For URL fields the keywords "url" and "link" pick the helper ConvertUrlLink and "text"
        /// picks ConvertUrlText, matched case-insensitively. Any other format, or none, returns the
        /// stored string.
        /// </summary>
        private static string GetValueAsString(SPFieldUrl field, object value, string format)
        {
            if (format != null)
            {
                switch (format.ToLower())
                {
                    case "url":
                    case "link":
                        // The value is cast with "as string", so a non-string stored value reaches
                        // the helper as null.
                        return SharePointUtility.ConvertUrlLink(value as string);
                    case "text":
                        return SharePointUtility.ConvertUrlText(value as string);
                }
            }

            return value as string;
        }

        /// <summary>
        /// For lookup fields "id" returns the lookup id from ConvertLookupId as a string and "text"
        /// returns ConvertLookupValue; other formats fall through to the raw stored string, which
        /// for lookups has the "id;#value" shape.
        /// </summary>
        private static string GetValueAsString(SPFieldLookup field, object value, string format)
        {
            if (format != null)
            {
                switch (format.ToLower())
                {
                    case "id":
                        return SharePointUtility.ConvertLookupId(value as string).ToString();
                    case "text":
                        return SharePointUtility.ConvertLookupValue(value as string);
                }
            }

            return value as string;
        }

        /// <summary>
        /// Single-value user fields are parsed into one SPFieldUserValue and formatted once.
        /// Multi-value fields are cast to a value collection and each entry is formatted and joined
        /// with ";".
        /// </summary>
        private static string GetValueAsString(SPFieldUser field, object value, string format)
        {
            if (value == null)
            {
                return null;
            }

            SPFieldUserValue uv;

            // check if multiple selection is allowed

            if (!field.AllowMultipleValues)
            {
                // GetFieldValue parses the stored string into the field's value object; the cast
                // assumes a single-value field, which the check above ensures.
                uv = (SPFieldUserValue)field.GetFieldValue(value.ToString());
                return GetUserValueAsString(field, uv, format);
            }
            else
            {
                // rejoin names with separator
                SPFieldUserValueCollection uvc = (SPFieldUserValueCollection)value;
                if (format != null)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (SPFieldUserValue userValue in uvc)
                    {
                        string svalue = GetUserValueAsString(field, userValue, format);
                        // Entries whose format result is null, such as "email" for an entry with
                        // no resolvable SPUser, are dropped, so no empty slot or doubled ";"
                        // appears.
                        if (svalue != null)
                        {
                            if (sb.Length > 0)
                            {
                                sb.Append(";");
                            }
                            sb.Append(svalue);
                        }
                    }
                    return sb.ToString();
                }
                else
                {
                    // Without a format the collection's own string form is returned unchanged.
                    return value.ToString();
                }
            }
        }

        /// <summary>
        /// Maps a format keyword (case-insensitive) to one part of a user value. Keywords that need
        /// an SPUser return null when the value has no resolved user, except "login" and
        /// "loginonly", which fall back to the lookup display text. Unknown keywords return the
        /// lookup text; a null format returns the value's own string form.
        /// </summary>
        private static string GetUserValueAsString(SPFieldUser field, SPFieldUserValue userValue, string format)
        {
            if (format != null)
            {
                string svalue = null;

                switch (format.ToLower())
                {
                    case "id":
                        // The lookup id is the user's or group's id in the site.
                        svalue = userValue.LookupId.ToString();
                        break;
                    // "email" and "emailonly" behave the same: the user's e-mail, or null when no
                    // SPUser is attached.
                    case "email":
                        if (userValue.User != null)
                        {
                            svalue = userValue.User.Email;
                        }
                        break;

                    // "emailall" also handles groups: when no SPUser is attached, the lookup id is
                    // used as a site group id and the e-mails of its members are joined with ";".
                    case "emailall":
                        if (userValue.User != null)
                        {
                            svalue = userValue.User.Email;
                            break;
                        }
                        else
                        {
                            int groupId = userValue.LookupId;
                            SPWeb web = field.ParentList.ParentWeb;

                            SPGroup spGroup = web.SiteGroups.GetByID(groupId);
                            // Members are listed only if the current user may see the group's
                            // membership; otherwise svalue stays null.
                            if (spGroup.CanCurrentUserViewMembership == true)
                            {
                                StringBuilder sb = new StringBuilder();
                                foreach (SPUser user in spGroup.Users)
                                {
                                    // Members without an e-mail address are skipped, and the
                                    // separator is written only between entries, so three members
                                    // with one missing address give two addresses and one ";".
                                    if (user.Email != null)
                                    {
                                        if (sb.Length > 0)
                                        {
                                            sb.Append(";");
                                        }

                                        sb.Append(user.Email);
                                    }
                                }
                                svalue = sb.ToString();
                            }
                            break;
                        }

                    case "emailonly":
                        if (userValue.User != null)
                        {
                            svalue = userValue.User.Email;
                        }
                        break;

                    // "name", "title" and "nameonly" all return the SPUser's display name, or null
                    // when there is none.
                    case "name":
                    case "title":
                        if (userValue.User != null)
                        {
                            svalue = userValue.User.Name;
                        }
                        break;

                    case "nameonly":
                        if (userValue.User != null)
                        {
                            svalue = userValue.User.Name;
                        }
                        break;

                    // "login" and "loginonly" return the login name of a resolved user and fall
                    // back to the lookup display text, so they give a value for groups as well.
                    case "login":
                        if (userValue.User != null)
                        {
                            svalue = userValue.User.LoginName;
                            break;
                        }
                        else
                        {
                            svalue = userValue.LookupValue;
                            break;
                        }

                    case "loginonly":
                        if (userValue.User != null)
                        {
                            svalue = userValue.User.LoginName;
                            break;
                        }
                        else
                        {
                            svalue = userValue.LookupValue;
                            break;
                        }


                    default:
                        // Any other keyword yields the display text stored in the lookup part of
                        // the value.
                        svalue = userValue.LookupValue;
                        break;
                }

                return svalue;
            }

            return userValue.ToString();
        }
        #endregion


        #region GetValueAsXmlString

        public static string GetValueAsXmlString(SPListItem item, string column)
        {
            // The XML form of the column value is built by SharePointConvert.FormatXml; this
            // method only forwards to it.
            return SharePointConvert.FormatXml(item, column);
        }

        #endregion 


        #region Convert Methods

        /// <summary>
        /// Only the configuration's FormatHint is used; a null configuration or hint means no
        /// format, and the value is then returned only if it is already a string.
        /// </summary>
        public static string ConvertValueToString(object value, SharePointFieldConfiguration fieldCfg)
        {
            string format = null;
            if (fieldCfg != null)
            {
                if (fieldCfg.FormatHint != null)
                {
                    format = fieldCfg.FormatHint;
                }
            }
            return ConvertValueToString(value, format);
        }

        /// <summary>
        /// Format keywords here mix lookup and URL handling: "id" and "text" go to the lookup
        /// helpers, "link" and "title" to the URL helpers. In the field-based path above, "text" on
        /// a URL field means ConvertUrlText, while here "title" does.
        /// </summary>
        public static string ConvertValueToString(object value, string format)
        {
            if (format != null)
            {
                switch (format.ToLower())
                {
                    case "id":
                        return SharePointUtility.ConvertLookupId(value as string).ToString();
                    case "text":
                        return SharePointUtility.ConvertLookupValue(value as string);
                    case "link":
                        return SharePointUtility.ConvertUrlLink(value as string);
                    case "title":
                        return SharePointUtility.ConvertUrlText(value as string);
                    default:
                        // Any other keyword is used as a .NET format specifier, for example "N0"
                        // on 1234.5 gives "1,235" in a culture with comma grouping.
                        return string.Format("{0:" + format + "}", value);
                }
            }
            else
            {
                // Without a format a non-string value yields null, not its ToString result.
                return value as string;
            }
        }

        /// <summary>
        /// Dispatches on the runtime type: user value collections and single user values get the
        /// user converters, strings go through the generic keyword converter, and anything else
        /// becomes its ToString result.
        /// </summary>
        public static string ConvertUserValueToString(object value, string format)
        {
            if (value == null)
            {
                return null;
            }
            if (value is SPFieldUserValueCollection)
            {
                return ConvertUserValueToString((SPFieldUserValueCollection)value, format);
            }
            if (value is SPFieldUserValue)
            {
                return ConvertUserValueToString((SPFieldUserValue)value, format);
            }
            if (value is string)
            {
                return ConvertValueToString(value, format);
            }
            return value.ToString();
        }

        /// <summary>
        /// The first character of the format is dropped and the rest is applied to each entry.
        /// Entries are always joined with ", ", whatever that first character was. For example
        /// ";id" on two users with ids 3 and 9 gives "3, 9".
        /// </summary>
        public static string ConvertUserValueToString(SPFieldUserValueCollection values, string format)
        {
            if (values == null)
            {
                return null;
            }

            if (format != null)
            {
                string f = null;
                // An empty format leaves f null, so each entry is then written in its plain string
                // form.
                if (format.Length > 0)
                {
                    f = format.Substring(1);  // consume the separator format char
                }
                StringBuilder sb = new StringBuilder();
                foreach (SPFieldUserValue value in values)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(", ");
                    }
                    sb.Append(ConvertUserValueToString(value, f));
                }
                return sb.ToString();
            }
            else
            {
                return values.ToString();
            }
        }

        /// <summary>
        /// "i"/"id" give the lookup id, "t"/"text" the display text, "loginname" the value's
        /// LoginName, and "idtext" rebuilds "id;#text", so id 3 with text "Alpha" gives "3;#Alpha".
        /// Keyword matching is case-insensitive.
        /// </summary>
        public static string ConvertUserValueToString(SPFieldUserValue value, string format)
        {
            if (format != null)
            {
                switch (format.ToLower())
                {
                    case "i": 
                    case "id": 
                        int i = value.LookupId;
                        return i.ToString();
                    case "t": 
                    case "text": 
                        return value.LookupValue;
                    case "loginname":
                        return value.LoginName;
                    case "idtext": 
                        return value.LookupId.ToString() + ValueSeparator + value.LookupValue;
                    default:
                        // Other keywords are passed to SharePointUtility.FormatUser when the value
                        // resolves to an SPUser; otherwise they are used as a .NET format
                        // specifier on the value object.
                        SPUser user = value.User;
                        if (user != null)
                        {
                            return SharePointUtility.FormatUser(user, format, false);
                        }
                        else
                        {
                            return string.Format("{0:" + format + "}", value); 
                        }
                }
            }
            else
            {
                return value.ToString();
            }
        }

        /// <summary>
        /// Lookup counterpart of ConvertUserValueToString: collections and single lookup values get
        /// the lookup converters, strings the generic keyword converter, and other objects their
        /// ToString result.
        /// </summary>
        public static string ConvertLookupValueToString(object values, string format)
        {
            if (values == null)
            {
                return null;
            }
            if (values is SPFieldLookupValueCollection)
            {
                return ConvertLookupValueToString((SPFieldLookupValueCollection)values, format);
            }
            if (values is SPFieldLookupValue)
            {
                return ConvertLookupValueToString((SPFieldLookupValue)values, format);
            }
            if (values is string)
            {
                return ConvertValueToString(values, format);
            }
            return values.ToString();
        }

        /// <summary>
        /// As with user collections, the first format character is dropped and the remainder
        /// formats each entry; entries are joined with ", ", so ";t" on values "Alpha" and "Beta"
        /// gives "Alpha, Beta".
        /// </summary>
        public static string ConvertLookupValueToString(SPFieldLookupValueCollection values, string format)
        {
            if (values == null)
            {
                return null;
            }

            if (format != null)
            {
                string f = null;
                if (format.Length > 0)
                {
                    f = format.Substring(1);  // consume the separator format char
                }

                StringBuilder sb = new StringBuilder();
                foreach (SPFieldLookupValue value in values)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(", ");
                    }

                    sb.Append(ConvertLookupValueToString(value, f));
                }
                
                return sb.ToString();
            }
            else
            {
                return values.ToString();
            }
        }

        /// <summary>
        /// Supports the same short and long keywords as the user version except "loginname";
        /// unknown keywords become a .NET format specifier, and a null format gives the value's own
        /// string form.
        /// </summary>
        public static string ConvertLookupValueToString(SPFieldLookupValue value, string format)
        {
            if (format != null)
            {
                switch (format.ToLower())
                {
                    case "i":
                    case "id":
                        int i = value.LookupId;
                        return i.ToString();
                    case "t":
                    case "text":
                        return value.LookupValue;
                    case "idtext":
                        return value.LookupId.ToString() + ValueSeparator + value.LookupValue;
                    default:
                        return string.Format("{0:" + format + "}", value); 
                }
            }
            else
            {
                return value.ToString();
            }
        }

        #endregion // Convert Methods 


        #region Convert Calculated Values
        /// <summary>
        /// Calculated values are expected as a string "TYPE;#value". The prefix selects the
        /// conversion: "float;#12.5" gives the double 12.5 parsed with invariant culture, and a
        /// DATETIME prefix gives a DateTime from the XML date format. A BOOLEAN prefix yields true
        /// for "TRUE", "-1" or "1". Anything else returns the text after the separator.
        /// </summary>
        public static object ConvertCalculatedValue(SPFieldCalculated field, object value)
        {
            if (value == null)
            {
                return null;
            }

            string OutputType = string.Empty;
            string Val = string.Empty;

            string sval = value as string;
            if (sval == null)
            {
                // A non-string value or one without the separator is rejected before the field's
                // output type is looked at, so such input throws even for an Invalid field.
                throw new ArgumentOutOfRangeException();
            }

            Val = sval;
            int sep = sval.IndexOf(ValueSeparator);
            if (sep < 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            // The prefix is upper-cased with invariant culture, so "float" and "FLOAT" match
            // alike; the value part keeps its case, which matters for the BOOLEAN check.
            OutputType = Val.Substring(0, sep).ToUpper(CultureInfo.InvariantCulture);
            Val = Val.Substring(sep + ValueSeparator.Length);

            // An Invalid output type yields null even though the string was well-formed.
            if (field.OutputType == SPFieldType.Invalid)
            {
                return null;
            }
            if (field.OutputType == SPFieldType.Error || OutputType == "ERROR")
            {
                // For error results the whole raw value, prefix included, is passed to
                // GetFieldValueAsText.
                return field.GetFieldValueAsText(value);
            }
            try
            {
                if (OutputType == "FLOAT")
                {
                    return Convert.ToDouble(Val, CultureInfo.InvariantCulture);
                }
                else if (OutputType == "DATETIME")
                {
                    return SPUtility.CreateSystemDateTimeFromXmlDataDateTimeFormat(Val);
                }
                else if (OutputType == "BOOLEAN")
                {
                    // This comparison is case-sensitive, so "true" in lower case gives false.
                    return (Val == "TRUE" || Val == "-1" || Val == "1");
                }
                return Val;
            }
            catch (ArgumentOutOfRangeException)
            {
                return Val;
            }
        }
        #endregion


        #region Set Methods

        /// <summary>
        /// An empty column is ignored silently, an unknown column makes GetField throw, and a
        /// read-only field is skipped without notice.
        /// </summary>
        public static void SetValue(SPListItem item, string column, object value)
        {
            if (column == null || column.Length == 0)
            {
                return;
            }
            
            SPField field = GetField(item, column);
            if (!field.ReadOnlyField)
            {
                // don't write ReadyOnlyFields. 
                SetValueInternal(item, field, value);
            }
        }

        /// <summary>
        /// Unlike the string overload, an unknown field id is skipped silently, because TryGetField
        /// returns null instead of throwing.
        /// </summary>
        public static void SetValue(SPListItem item, Guid fieldId, object value)
        {
            if (fieldId == Guid.Empty)
            {
                return;
            }

            SPField field = TryGetField(item, fieldId);
            if (field != null && !field.ReadOnlyField)
            {
                // don't write ReadyOnlyFields. 
                SetValueInternal(item, field, value);
            }
        }

        /// <summary>
        /// Only the internal name is accepted here. The lookup's own exception is swallowed so that
        /// a missing field always surfaces as the ApplicationException below, naming list and
        /// column.
        /// </summary>
        public static void SetValueInInternalField(SPListItem item, string column, object value)
        {
            if (column == null || column.Length == 0)
            {
                return;
            }

            SPField field = null;

            try
            {
                field = item.Fields.GetFieldByInternalName(column);
            }
            catch (Exception)
            {
                // ignore this exception 
            }

            if (field == null)
            {
                throw new ApplicationException(string.Format("Internal Column '{1}' in list {0} not found.", 
                                               item.ParentList.Title, column));
            }

            if (!field.ReadOnlyField)
            {
                // don't write ReadyOnlyFields. 
                SetValueInternal(item, field, value);
            }
        }
        #endregion


        #region internal Fields
        
        // Get Methods

        public static bool IsDocumentField(SPListItem item, string column)
        {
            if (column == null || column.Length == 0)
            {
                throw new ArgumentNullException("column", "Column must not be null or empty.");
            }
            SPField field = GetField(item, column);

            bool isDocField = false;
            if (field.ReadOnlyField && item.ParentList.BaseTemplate == SPListTemplateType.XMLForm)
            {
                if (field.InternalName.StartsWith("xd_"))
                {
                    isDocField = true;
                }
            }

            return isDocField;
        }

        /// <summary>
        /// returns true, if the specified field is null or empty
        /// </summary>
        /// <param name="item">the list item</param>
        /// <param name="column">the field to test</param>
        /// <returns>true, if the field is null or empty</returns>
        public static bool IsNullOrEmpty(SPListItem item, string column)
        {
            // GetField throws for an unknown column, so a missing column is an error here, not a
            // "true" result.
            SPField field = GetField(item, column);

            return IsNullOrEmpty(item, field);
        }

        /// <summary>
        /// returns true, if the specified field is null or empty
        /// </summary>
        /// <param name="item">the list item</param>
        /// <param name="field">the field to test</param>
        /// <returns>true, if the field is null or empty</returns>
        public static bool IsNullOrEmpty(SPListItem item, SPField field)
        {
            // A null field, a null stored value and a value whose string form is empty all count
            // as empty.
            if (field == null)
            {
                return true;
            }

            try
            {
                object ret = item[field.Id];
                if (ret == null)
                {
                    return true;
                }
                if (String.IsNullOrEmpty(ret.ToString()))
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Read failures are logged at warning level and reported as "not empty", so
                // callers do not overwrite a field they could not read.
                if (s_log.IsWarnEnabled)
                {
                    s_log.Warn("IsNullOrEmpty: Exception thrown.", ex);
                }
                return false;
            }
        }

        // Set Methods

        public static void SetValueInDocument(SPListItem item, string column, object value)
        {
            // Without a document the file's XML is loaded and saved by SetValueXpath itself.
            SetValueInDocument(item, column, value, null);
        }

        /// <summary>
        /// Only read-only "xd_" fields in XMLForm lists are written, through the XPath in their
        /// schema; every other column throws. Passing an already loaded xml lets several calls work
        /// on one document, but each call still saves the whole document back to the file.
        /// </summary>
        public static void SetValueInDocument(SPListItem item, string column, object value, XmlDocument xml)
        {
            if (column == null || column.Length == 0)
            {
                return;
            }
            
            SPField field = GetField(item, column);
            if (item.ParentList.BaseTemplate == SPListTemplateType.XMLForm)
            {
                if (field.InternalName.StartsWith("xd_") && field.ReadOnlyField)
                {
                    SetValueXpath(item, field, value, xml);
                    return;
                }
            }
            
            throw new ApplicationException(string.Format("Column {0} is not an xml property.", column));
        }

        /// <summary>
        /// Writes use only the configuration's FieldName; a FormatHint has no effect on setting
        /// values.
        /// </summary>
        public static void SetValue(SPListItem item, SharePointListConfiguration listCfg, string column, object value)
        {
            SharePointFieldConfiguration fieldCfg = ConfigurationUtility.GetField(listCfg, column);
            if (fieldCfg != null)
            {
                SetValue(item, fieldCfg, value);
            }
            else
            {
                SetValue(item, column, value);
            }
        }

        public static void SetValue(SPListItem item, SharePointFieldConfiguration fieldCfg, object value)
        {
            if (fieldCfg == null)
            {
                throw new ArgumentNullException("fieldCfg");
            }

            // The name goes through the string SetValue, so the read-only skip and the not-found
            // exception apply here too.
            SetValue(item, fieldCfg.FieldName, value);
        }
        #endregion


        #region internal helpers
        
        /// <summary>
        /// The whole file is read into memory and parsed. A null file gives null. If OpenBinary
        /// fails the result is null, but if parsing fails after the document object was created,
        /// the empty XmlDocument is returned; both failures are logged as warnings.
        /// </summary>
        public static XmlDocument GetXml(SPFile file)
        {
            XmlDocument inDoc = null;
            MemoryStream memStream = null;
            try
            {
                if (file != null)
                {
                    // load xml document and get xpath
                    memStream = new MemoryStream(file.OpenBinary());
                    inDoc = new XmlDocument();
                    inDoc.Load(memStream);
                }
            }
            catch (Exception ex)
            {
                s_log.Warn(string.Format("Exception {0} in Parsing File.", ex.Message), ex);
            }
            finally
            {
                if (memStream != null)
                {
                    // The stream is closed in finally so it is released even when parsing throws.
                    memStream.Close();
                }
            }
            return inDoc;
        }

        /// <summary>
        /// Returns the DomDocument from the SPListItem
        /// </summary>
        /// <param name="item">The listitem, e.g. DocumentLibrary</param>
        /// <returns>The parsed Xml Document</returns>
        public static XmlDocument GetXml(SPListItem item)
        {
            XmlDocument inDoc = null;
            try
            {
                if (item != null)
                {
                    // get souce item and sourcepath
                    if (item.ParentList.BaseTemplate == SPListTemplateType.XMLForm)
                    {
                        SPFile file = item.File;
                        if (file != null)
                        {
                            inDoc = GetXml(file);
                        }
                        else // folder (not a file) has no xml
                        {
                            inDoc = new XmlDocument();
                            inDoc.LoadXml(item.Xml);
                        }
                    }
                    else
                    {
                        inDoc = new XmlDocument();
                        inDoc.LoadXml(item.Xml);
                    }
                }
            }
            catch (Exception ex)
            {
                s_log.Warn(string.Format("Exception {0} in Loading Item XML.", ex.Message), ex);
            }
            return inDoc;
        }

        /// <summary>
        /// Only document library items are written; for other lists the call does nothing.
        /// </summary>
        internal static void StoreXml(SPListItem item, XmlNode node)
        {
            // get souce item and sourcepath
            SPFile file = null;
            if (item.ParentList.BaseType == SPBaseType.DocumentLibrary)
            {
                file = item.File;
                StoreXml(file, node);
            }
        }

        /// <summary>
        /// The node is turned into bytes by XmlUtility.ConvertToBytes and SaveBinary replaces the
        /// whole file content. A null file does nothing; any failure is rethrown as an
        /// ApplicationException naming the file URL.
        /// </summary>
        private static void StoreXml(SPFile file, XmlNode node)
        {
            try
            {
                if (file != null)
                {
                    byte[] buffer = XmlUtility.ConvertToBytes(node);
                    file.SaveBinary(buffer);
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException(string.Format("Could not store xml document in file {0}.", file.Url), ex);
            }
        }

        /// <summary>
        /// Turns the incoming value into a form the item indexer accepts for the field type and
        /// assigns it. A value that matches no branch, or a null or empty one, leaves
        /// normalizedValue null, so the field is cleared.
        /// </summary>
        private static void SetValueInternal(SPListItem item, SPField field, object value)
        {
            if (field == null)
            {
                return;
            }

            // Read-only fields are skipped only on items with a non-zero ID, so an item whose ID
            // is still 0 can have them set.
            if (item.ID != 0 && field.ReadOnlyField)
            {
                return;
            }

            object normalizedValue = null;

            // Arrays are cast to string[], so only string arrays are accepted. Each is turned into
            // a ";#"-delimited string with a leading and trailing separator.
            if (value is Array)
            {
                if (field is SPFieldLookup)
                {
                    // check whether the separator is contained
                    bool containsSeparator = false; 
                    foreach(string v in (string[])value)
                    {
                        if (!string.IsNullOrEmpty(v) && v.IndexOf(ValueSeparator) >= 0)
                        {
                            containsSeparator = true;
                            break;
                        }
                    }

                    // If any element already contains ";#" the elements are taken as "id;#text"
                    // pairs and joined directly: ["3;#A", "9;#B"] gives ";#3;#A;#9;#B;#".
                    if (containsSeparator)
                    {
                        // assume the value items are formatted like id#display
                        normalizedValue = string.Join(ValueSeparator, (string[])value);
                        normalizedValue = string.Format(";#{0};#", normalizedValue);
                    }
                    else
                    {
                        // Bare ids are joined with a doubled separator, leaving an empty text slot
                        // after each id: ["3", "9"] gives ";#3;#;#9;#".
                        normalizedValue = string.Join(ValueSeparator + ValueSeparator, (string[])value);
                        normalizedValue = string.Format(";#{0};#", normalizedValue);
                    }
                }
                else
                {
                    // standard case
                    normalizedValue = string.Join(ValueSeparator, (string[])value);
                    normalizedValue = string.Format(";#{0};#", normalizedValue);
                }
            }
            else if (value is SPMember)
            {
                // match user argument
                if (field.Type == SPFieldType.User)
                {
                    normalizedValue = value;
                }
                else if (value is SPUser)
                {
                    normalizedValue = SharePointUtility.FormatUser(value as SPUser, field);
                }
                else
                {
                    normalizedValue = value.ToString();
                }
            }
            else if (field.Type == SPFieldType.User)
            {
                SPWeb web = item.ParentList.ParentWeb;
                // An Int32 is taken as a user or group id directly.
                if (value is Int32)
                {
                    normalizedValue = (Int32)value;
                }
                else
                {
                    if (value != null)
                    {
                        string s = value.ToString();
                        int sep = s.IndexOf(ValueSeparator);
                        if (sep >= 0)
                        {
                            SPFieldUser fu = (SPFieldUser)field;
                            // A multi-value user field with a second separator keeps the string as
                            // it is, taken to already be a ";#"-encoded list.
                            if (fu.AllowMultipleValues == true && 
                                s.IndexOf(ValueSeparator, sep + 1) >= 0)
                            {
                                // its seem that more than one separator is used, so asume that
                                // is contained is user group field
                                normalizedValue = s;
                            }
                            else
                            {
                                // is needed because user group with same name as
                                // a user is searched for, in this case its an id
                                normalizedValue = int.Parse(s.Substring(0, sep));
                            }
                        }
                        else if (s.Length > 0)
                        {
                            // try to resolve o single number representing a user
                            try
                            {
                                // A plain number is used as an id only when it is positive; 0 and
                                // negative numbers leave the value null, which clears the field.
                                int id = int.Parse(s);
                                if (id > 0) // negative number is no id and zero is system user
                                {
                                    normalizedValue = id;
                                }
                            }
                            catch (Exception)
                            {
                                // no number, search as string
                                normalizedValue = SharePointUtility.FindUser(s, web);
                            }
                        }
                    }
                }
            }
            else if (field.Type == SPFieldType.Lookup)
            {
                // Lookup strings follow the user rules: a multi-value field with two or more
                // separators keeps the raw string, otherwise the leading id is parsed, so
                // "5;#Alpha" and "5" both give 5. An empty string clears the field, and text that
                // is not numeric makes int.Parse throw.
                SPFieldLookup fl = field as SPFieldLookup;
                if (value is string)
                {
                    string s = (string)value;
                    if (!string.IsNullOrEmpty(s))
                    {
                        int sep = s.IndexOf(ValueSeparator);
                        if (sep >= 0)
                        {
                            if (fl.AllowMultipleValues == true && s.IndexOf(ValueSeparator, sep + 1) >= 0)
                            {
                                // its seem that more than one separator is used, so asume that
                                // is contained is a collection
                                normalizedValue = s;
                            }
                            else
                            {
                                normalizedValue = int.Parse(s.Substring(0, sep));
                            }
                        }
                        else
                        {
                            normalizedValue = int.Parse(s);
                        }
                    }
                }
                else if (value is Int32)
                {
                    // Only strings and Int32 are handled for lookups; any other value type,
                    // including a lookup value object, leaves the field cleared.
                    normalizedValue = (Int32)value;
                }
            }
            else if (value != null)
            {
                // Other fields convert the value to the CLR type that SharePointConvert maps the
                // field type to; the string "42" for a field mapped to Int32 becomes 42.
                // Convert.ChangeType uses the current culture and throws if the value cannot be
                // converted.
                Type clrType = SharePointConvert.SharepointToClr(field.Type);
                // An empty string form clears the field instead of being converted.
                if (value.ToString().Length > 0)
                {
                    normalizedValue = Convert.ChangeType(value, clrType);
                }
            }
            
            // Only the in-memory item is changed; nothing here calls Update, so the caller must
            // save the item.
            item[field.Id] = normalizedValue;
        }

        /// <summary>
        /// The target XPath is read from the Node attribute in the field's schema XML, for example
        /// Node="/my:myFields/my:Status". The document is loaded from the item's file when none is
        /// passed. The value is written into the selected element or attribute, and the whole
        /// document is saved back to that file.
        /// </summary>
        private static void SetValueXpath(SPListItem item, SPField field, object value, XmlDocument xdoc)
        {
            if (field == null)
            {
                return;
            }

            Match match = FieldSchemaRegex.Match(field.SchemaXml);
            // A schema without a Node attribute has no place in the document to write to, so the
            // field is rejected.
            if (!match.Success)
            {
                throw new ApplicationException(string.Format("No valid xpath found in schema for field {0}.", field.Title));
            }

            string xpath = match.Groups["xpath"].Value;

            // get souce item and sourcepath
            SPFile file = item.File;
            if (xdoc == null)
            {
                xdoc = GetXml(file);
            }

            // setup namespace
            XmlNamespaceManager manager = new XmlNamespaceManager(new NameTable());
            // Only the root element's prefix and namespace are registered, so the schema XPath can
            // use that prefix and no other.
            manager.AddNamespace(xdoc.DocumentElement.Prefix, xdoc.DocumentElement.NamespaceURI);
            XmlNode node = xdoc.SelectSingleNode(xpath, manager);
            if (node == null)
            {
                throw new ApplicationException(string.Format("Could not found node for xpath {0}", xpath));
            }

            string normalizedValue = null;
            if (value == null)
            {
                // Null is written as an empty string, so the node stays but its content is
                // cleared.
                normalizedValue = string.Empty;
            }
            else if (value is DateTime)
            {
                // XmlConvert gives an XML date-time text instead of the culture-dependent
                // DateTime.ToString.
                normalizedValue = XmlConvert.ToString((DateTime)value);
            }
            else
            {
                normalizedValue = value.ToString();
            }
            // Elements get their InnerText replaced and attributes their Value; a node of any
            // other kind is left as it is, though the document is still saved.
            if (node is XmlElement)
            {
                node.InnerText = normalizedValue;
            }
            else if (node is XmlAttribute)
            {
                node.Value = normalizedValue;
            }

            // The file is rewritten on every call, even when the caller supplied the document.
            StoreXml(file, xdoc);
        }
        #endregion

        
        #region common helpers

        /// <summary>
        /// With a configuration the column is first mapped to a field name by
        /// ConfigurationUtility.GetFieldname; without one the column is used as given. Both paths
        /// use the throwing resolver.
        /// </summary>
        public static SPField GetField(SPListItem item, SharePointListConfiguration listCfg, string column)
        {
            if (listCfg != null)
            {
                string fieldname = ConfigurationUtility.GetFieldname(listCfg, column);
                return GetField(item, fieldname);
            }
            else
            {
                return GetField(item, column);
            }
        }

        public static SPField GetField(SPList list, SharePointListConfiguration listCfg, string column)
        {
            if (listCfg != null)
            {
                string fieldname = ConfigurationUtility.GetFieldname(listCfg, column);
                return GetField(list.Fields, fieldname);
            }
            else
            {
                return GetField(list.Fields, column);
            }
        }

        /// <summary>
        /// The configuration's FieldName goes through the same column syntax as a plain column
        /// string, so it may itself be a GUID or an alias.
        /// </summary>
        public static SPField GetField(SPListItem item, SharePointFieldConfiguration fieldCfg)
        {
            if (fieldCfg == null)
            {
                throw new ArgumentNullException("fieldCfg", "FieldConfiguration is null");
            }

            return GetField(item.Fields, fieldCfg.FieldName);
        }

        public static SPField GetField(SPListItem item, string column)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item", "Item is null");
            }
            
            return GetField(item.Fields, column);
        }
        
        public static SPField GetField(SPList list, string column)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list", "List is null");
            }
            return GetField(list.Fields, column);
        }

        private static SPField GetField(SPFieldCollection fields, string column)
        {
            SPField field = null;

            try
            {
                if (column.StartsWith("{"))
                {
                    // Guid lookup
                    field = fields[new Guid(column)];
                }
                else if (column.StartsWith("@_"))
                {
                    // The "@_" prefix is stripped, so "@_Status" looks up the internal name
                    // "Status".
                    field = fields.GetFieldByInternalName(column.Substring(2));
                }
                else if (column.StartsWith("["))
                {
                    Guid fieldId;
                    // Aliases are compared in lower case, so "[Title]" and "[TITLE]" both map to
                    // the Title field; "[createdby]" and "[modifiedby]" map to the separate
                    // Created By and Modified By fields, not to Author and Editor.
                    switch (column.ToLower())
                    {
                        case "[id]":
                            fieldId = SPBuiltInFieldId.ID;
                            break;
                        case "[title]":
                            fieldId = SPBuiltInFieldId.Title;
                            break;
                        case "[contenttype]":
                            fieldId = SPBuiltInFieldId.ContentType;
                            break;
                        case "[contenttypeid]":
                            fieldId = SPBuiltInFieldId.ContentTypeId;
                            break;
                        case "[name]":
                            fieldId = SPBuiltInFieldId.Name;
                            break;
                        case "[author]":
                            fieldId = SPBuiltInFieldId.Author;
                            break;
                        case "[createdby]":
                            fieldId = SPBuiltInFieldId.Created_x0020_By;
                            break;
                        case "[created]":
                            fieldId = SPBuiltInFieldId.Created;
                            break;
                        case "[modifiedby]":
                            fieldId = SPBuiltInFieldId.Modified_x0020_By;
                            break;
                        case "[modified]":
                            fieldId = SPBuiltInFieldId.Modified;
                            break;
                        default:
                            // An unknown alias is thrown here and rewrapped by the outer catch as
                            // the not-found ApplicationException.
                            throw new ArgumentOutOfRangeException(string.Format("Predefined field name {0} unknown", column));
                    }
                    field = fields[fieldId]; 
                }
                else if (column.StartsWith("SPBuiltInFieldId."))
                {
                    Guid fieldId = System.Guid.Empty;
                    try
                    {
                        // The text after the prefix must be a public static field name of
                        // SPBuiltInFieldId, for example "SPBuiltInFieldId.Modified". An unknown
                        // name leaves Guid.Empty, and the field stays null.
                        string id = column.Substring("SPBuiltInFieldId.".Length);
                        Type t = typeof(SPBuiltInFieldId);
                        System.Reflection.FieldInfo builtinguid = t.GetField(id);
                        fieldId = (Guid)builtinguid.GetValue(null);
                    }
                    catch (Exception)
                    {
                        // ignore exception because thrown if fieldName not known
                    }
                    if (fieldId != System.Guid.Empty)
                    {
                        field = fields[fieldId];
                    }
                }
                else
                {
                    field = fields[column];
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any lookup, including a malformed GUID, are wrapped with the
                // list title and the inner message.
                throw new ApplicationException(string.Format("Column '{1}' in list {0} not found. {2}",
                                               fields.List.Title, column, ex.Message), ex);
            }

            // A lookup that returned null without throwing is reported the same way as a failed
            // one.
            if (field == null)
            {
                throw new ApplicationException(string.Format("Column '{1}' in list {0} not found.",
                                               fields.List.Title, column));
            }
            return field;
        }

        /// <summary>
        /// Tries internal name, then display name, and returns null instead of throwing.
        /// </summary>
        public static SPField TryGetField(SPList list, string column)
        {
            return TryGetField(list, column, false);
        }

        /// <summary>
        /// With onlyInternalName set, a display-name match is not accepted, so a column whose title
        /// equals another field's name cannot be picked by mistake.
        /// </summary>
        public static SPField TryGetField(SPList list, string column, bool onlyInternalName)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list", "Missing list ");
            }
            return TryGetField(list.Fields, column, onlyInternalName);
        }

        public static SPField TryGetField(SPListItem item, string column)
        {
            return TryGetField(item, column, false);
        }

        public static SPField TryGetField(SPListItem item, string column, bool onlyInternalName)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item", "Missing listite");
            }
            return TryGetField(item.Fields, column, onlyInternalName);
        }

        private static SPField TryGetField(SPFieldCollection fields, string column, bool onlyInternalName)
        {
            SPField field = null;

            if (column.StartsWith("{"))
            {
                try
                {
                    Guid fieldId = new Guid(column);
                    field = fields[fieldId];
                }
                catch (Exception)
                {
                    // nicht gefunden, bleibt null
                }
            }

            // A GUID text that did not resolve still falls through to the name lookups.
            if (field == null)
            {
                try
                {
                    field = fields.GetFieldByInternalName(column);
                }
                catch (Exception)
                {
                    // nicht gefunden, bleibt null
                }
            }

            if (!onlyInternalName && field == null)
            {
                try
                {
                    field = fields[column];
                }
                catch (Exception)
                {
                    // nicht gefunden, bleibt null
                }
            }

            return field;
        }

        public static SPField TryGetField(SPList list, System.Guid fieldId)
        {
            return TryGetField(list.Fields, fieldId);
        }

        public static SPField TryGetField(SPListItem item, System.Guid fieldId)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item", "Missing listite");
            }
            return TryGetField(item.Fields, fieldId);
        }

        /// <summary>
        /// An id missing from the collection throws in the indexer; that is caught so the caller
        /// gets null.
        /// </summary>
        private static SPField TryGetField(SPFieldCollection fields, System.Guid fieldGuid)
        {
            SPField field = null;
            try
            {
                field = fields[fieldGuid]; // lookup with id
            }
            catch (Exception)
            {
                // nicht gefunden, bleibt null
            }

            return field;
        }

        /// <summary>
        /// Any exception, including one from a null item, gives false.
        /// </summary>
        public static bool HasField(SPListItem item, System.Guid fieldId)
        {
            bool found = false;
            try
            {
                found = item.Fields.Contains(fieldId);
            }
            catch (Exception)
            {
                // nicht gefunden, bleibt false
            }
            return found;
        }

        internal static bool HasField(SPListItem item, string fieldName)
        {
            bool found = false;
            try
            {
                // A GUID-shaped name is looked up by id; any other name goes through the
                // collection's GetField, which throws when nothing matches, so both "not found"
                // and errors give false.
                if (StringUtility.IsGuidSimple(fieldName))
                {
                    found = (item.Fields[new Guid(fieldName)] != null);
                }
                else
                {
                    found = (item.Fields.GetField(fieldName) != null);
                }
            }
            catch (Exception)
            {
                // nicht gefunden, bleibt false
            }
            return found;
        }

        #endregion // common helpers


        #region Wiki Link Tools

        /// <summary>
        /// Rewrites wiki anchors that point into the given folder into [[target]] or
        /// [[target|display]] markup; all other text is copied through. Existing "[[" and "]]" are
        /// escaped first with a backslash so they are not read as links.
        /// </summary>
        internal static string ConvertHtmlLinkToWikiLink(string input, string folder)
        {
            input = input.Replace("[[", "\\[[");
            input = input.Replace("]]", "\\]]");

            StringBuilder output = new StringBuilder();

            // The folder is URL-path-encoded as it appears in hrefs and regex-escaped, so
            // characters in the folder path match literally.
            string prefix = Regex.Escape(SPHttpUtility.UrlPathEncode(folder, true));
            string regex = "(<a [^>]*class=ms-wikilink href=\"" + prefix + "/.*?.aspx\">.*?</a>)";
            // The split pattern has a capturing group, so Regex.Split keeps each matched anchor as
            // its own entry between the surrounding text pieces.
            string[] parts = Regex.Split(input, regex);
            foreach (string part in parts)
            {
                // Only anchors whose class attribute comes straight after "<a " match this
                // pattern; anchors captured by the split with other attributes first are copied
                // through unchanged.
                Match match = Regex.Match(part, "<a class=ms-wikilink href=\"" + prefix + "/(?<target>.*?).aspx\">(?<display>.*?)</a>");
                if (!match.Success)
                {
                    output.Append(part);
                }
                else
                {
                    string target = match.Groups["target"].Value;
                    // The page name is URL-decoded and then HTML-encoded; for folder
                    // "/sites/w/Pages", href "/sites/w/Pages/Home%20Page.aspx" with text "Start"
                    // becomes "[[Home Page|Start]]".
                    target = SPHttpUtility.HtmlEncode(SPHttpUtility.UrlPathDecode(target, true));

                    string display = match.Groups["display"].Value;
                    
                    output.Append("[[");
                    output.Append(target);

                    // check if display is different, then use display format
                    if (!target.Equals(display))
                    {
                        output.Append('|');
                        output.Append(display);
                    }

                    output.Append("]]");
                }
            }
            return output.ToString();
        }

        #endregion // Wiki Link Tools


        #region Copy Methods

        public static void CopyValues(SPListItem sourceItem, SPListItem targetItem)
        {
            // The bool result, which tells whether anything was copied, is dropped here.
            CopyValues(sourceItem, targetItem, null, null);
        }

        /// <summary>
        /// Copies every source field that passes the source predicate into the matching target
        /// field, found by id or else by title. The target predicate can veto a field. Read-only
        /// and attachment fields are skipped, and null values are not copied, so the target keeps
        /// its existing value. Returns true if at least one field was assigned; the target item is
        /// not saved here.
        /// </summary>
        public static bool CopyValues(SPListItem sourceItem, SPListItem targetItem, Predicate<SPField> sourcefieldPredicate, Predicate<SPField> targetfieldPredicate)
        {
            bool hasCopied = false;

            Guid id = Guid.Empty;
            string title = null;

            foreach (SPField srcField in sourceItem.Fields)
            {
                if (sourcefieldPredicate == null || sourcefieldPredicate.Invoke(srcField) == true)
                {
                    id = srcField.Id;
                    title = srcField.Title;

                    object value = null;
                    try
                    {
                        // A source value that cannot be read is logged at debug level and the
                        // field is skipped.
                        value = sourceItem[id];
                    }
                    catch (Exception)
                    {
                        if (s_log.IsDebugEnabled)
                        {
                            s_log.Debug(String.Format("Error getting value of field '{0}'", title));
                        }
                        continue;
                    }

                    // get by title seems to be more error prone
                    SPField dstField = null;
                    try
                    {
                        try
                        {
                            // Matching by id is tried first; the title is the fallback for lists
                            // whose fields have different ids.
                            dstField = targetItem.Fields[id];
                        }
                        catch (Exception)
                        {
                            // If the title does not match either, the indexer throws and the outer
                            // catch logs the field as not copied.
                            dstField = targetItem.Fields[title];
                        }

                        // call predicate
                        if (targetfieldPredicate != null)
                        {
                            // The target predicate receives the resolved target field and can skip
                            // it before any value is written.
                            if (targetfieldPredicate.Invoke(dstField) == false)
                            {
                                continue;
                            }
                        }

                        if (dstField != null && !dstField.ReadOnlyField && dstField.Type != SPFieldType.Attachments)
                        {
                            if (value != null)
                            {
                                if (dstField is SPFieldMultiLineText)
                                {
                                    // wiki fields need special handling
                                    if (((SPFieldMultiLineText) dstField).WikiLinking)
                                    {
                                        // For wiki-linked text fields the HTML anchors pointing
                                        // into the source item's folder are turned into wiki link
                                        // markup before assignment.
                                        targetItem[dstField.Id] =
                                            ConvertHtmlLinkToWikiLink(value as string, SharePointUtility.GetServerRelativeFolderUrl(sourceItem));
                                        if (s_log.IsDebugEnabled)
                                        {
                                            s_log.Debug(string.Format("WikiField '{0}', must be converted {1} -> {2}.",
                                                dstField.Title, value, ConvertHtmlLinkToWikiLink(value as string, sourceItem.Folder.ServerRelativeUrl)));
                                        }
                                    }
                                    else
                                    {
                                        // Other multi-line text fields receive the value in their
                                        // edit form, as produced by GetFieldValueForEdit.
                                        targetItem[dstField.Id] = ((SPFieldMultiLineText)dstField).GetFieldValueForEdit(value);
                                    }
                                }
                                else
                                {
                                    targetItem[dstField.Id] = value;
                                }
                                // The flag is set only after a real assignment; skipped and failed
                                // fields leave it unchanged.
                                hasCopied = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // field not found in SPListItem
                        if (s_log.IsDebugEnabled)
                        {
                            // Any failure while resolving or writing a target field is logged at
                            // debug level and the loop continues with the next source field.
                            s_log.Debug(string.Format("Field '{0}' (ID={1}) could not copied.", title, id), ex);
                        }
                    }
                } // if in caller filtered
            } // loop source fields

            return hasCopied;
        } // method
        #endregion // Copy Methods 
        
        
        #region SharePointUtility members

        public static SPContentTypeId GetContentTypeId(SPListItem item)
        {
            return item.ContentTypeId;
        }

        #endregion
        

        #region Fields

        /// <summary>
        /// The logger is shared by every method that logs and is named after the full type name.
        /// </summary>
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(ItemUtility).FullName);

        /// <summary>
        /// ";#" is the delimiter used when parsing and building lookup, user, multi-value and
        /// calculated-value strings throughout this class.
        /// </summary>
        private static string ValueSeparator = ";#";
        /// <summary>
        /// Captures the quoted value of a Node attribute in a field's schema XML; SetValueXpath
        /// uses the "xpath" group as the path into the form document.
        /// </summary>
        private static readonly Regex FieldSchemaRegex = new Regex("Node=\"(?<xpath>[^\"]+)\"");

        #endregion
    } // ItemUtility

} // namespace BrineRia.SharePointExtensions
