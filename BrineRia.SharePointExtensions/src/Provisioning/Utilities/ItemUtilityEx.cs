/*
 * Static helpers for reading and writing SharePoint list items during provisioning.
 * GetItemInContext finds the item a SetupContext points at, either directly or through a file or
 * folder. UpdateField writes a field only when the value differs and reports whether it did.
 * SetValue turns an incoming value into the form the field type takes, with lookup and user values
 * in ';#'-separated text. The other methods query items by content type, look up fields without
 * throwing, and build the URL of a content type's document template.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BrineRia.Common.Logging;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Utilities
{
	internal static class ItemUtilityEx
	{
		private static readonly ILog s_log = LogFactory.GetLogger(typeof(ItemUtilityEx));

		#region GetItemInContext
		/// <summary>
		/// Returns an item in context or null.
		/// </summary>
		/// <param name="ctx"></param>
		/// <returns></returns>
		public static SPListItem GetItemInContext(SetupContext ctx)
		{
			// A list item set directly on the context comes first; otherwise a file or folder
			// subobject supplies its own Item.
			SPListItem item = ctx.GetSubobject<SPListItem>();
			if (item != null)
				return item;

			object subObj = ctx.GetSubobjectOneOfType(typeof(SPFile), typeof(SPFolder));
			if (subObj == null)
				return null;

			if (subObj is SPFile)
			{
				return ((SPFile)subObj).Item;
			}
			else if (subObj is SPFolder)
			{
				return ((SPFolder)subObj).Item;
			}
			return null;
		}
		#endregion

		#region UpdateField
		/// <summary>
		/// The new value comes from evaluating fieldProperty against the context. The item is
		/// changed only when object.Equals reports a difference, and nothing is saved here, so the
		/// caller can use the result to decide on an Update.
		/// </summary>
		public static bool UpdateField(SetupContext ctx, SPListItem item, Guid fieldId, SetupProperty fieldProperty)
		{
			bool changed = false;
			object origValue = item[fieldId];
			object newValue = SetupProperty.GetValue(fieldProperty, ctx);
			if (!object.Equals(newValue, origValue))
			{
				item[fieldId] = newValue;
				changed = true;
			}
			return changed;
		}

		/// <summary>
		/// Same comparison with a literal value; a boxed int 5 and a stored double 5.0 are unequal
		/// under object.Equals and so count as a change.
		/// </summary>
		public static bool UpdateField(SetupContext ctx, SPListItem item, Guid fieldId, object fieldValue)
		{
			bool changed = false;
			object origValue = item[fieldId];
			if (!object.Equals(fieldValue, origValue))
			{
				item[fieldId] = fieldValue;
				changed = true;
			}
			return changed;
		}
		#endregion

		#region SetValue
		/// <summary>
		/// Cases are checked in order: string sequences, SPMember objects, user fields, lookup
		/// fields, then any other non-null value through the field's CLR type. A value that no case
		/// converts writes null. Returns false only for a read-only field on an existing item;
		/// otherwise it assigns the field and returns true, without saving the item.
		/// </summary>
		public static bool SetValue(SPListItem item, SPField field, object value)
		{
			// Skip the setting of fields that are read only in a solution farm
			if (item.ID != 0 && field.ReadOnlyField)
				return false;

			object convertedValue = null;
			// A string sequence becomes one ';#'-joined string wrapped in ';#' at both ends, e.g.
			// ["a","b"] gives ";#a;#b;#".
			if (value is IEnumerable<string>)
			{
				if (field is SPFieldLookup)
				{
					//Forzo il valore multiplo senza controlli perchÃ¨ probabilmente il ValueSeparator era mal configurato.
					bool hasLookupValues = false;
					foreach (string val in (IEnumerable<string>)value)
					{
						if (!string.IsNullOrEmpty(val) && val.IndexOf(";#") >= 0)
						{
							hasLookupValues = true;
							break;
						}
					}
					// When no element holds ';#', lookup IDs are joined with a doubled separator,
					// e.g. ["1","2"] gives ";#1;#;#2;#", which leaves an empty text slot after
					// each ID. Elements that already hold ';#' pairs are joined with a single
					// separator.
					if (hasLookupValues)
					{
						convertedValue = string.Join(ValueSeparator, (IEnumerable<string>)value);
						convertedValue = string.Format(";#{0};#", convertedValue);
					}
					else
					{
						convertedValue = string.Join(ValueSeparator + ValueSeparator, ((IEnumerable<string>)value));
						convertedValue = string.Format(";#{0};#", convertedValue);
					}
				}
				else
				{
					convertedValue = string.Join(ValueSeparator, (IEnumerable<string>)value);
					convertedValue = string.Format(";#{0};#", convertedValue);
				}
			}
			else if (value is SPMember)
			{
				// A user field takes the SPMember object itself; other fields get an SPUser
				// formatted for the field, or any other member as its ToString text.
				if (field.Type == SPFieldType.User)
				{
					convertedValue = value;
				}
				else if (value is SPUser)
				{
					convertedValue = SharePointUtility.FormatUser(value as SPUser, field);
				}
				else
				{
					convertedValue = value.ToString();
				}
			}
			else if (field.Type == SPFieldType.User)
			{
				// For user fields an int is used as the user ID. A string such as "7;#Name" gives
				// 7, while a multi-user field whose string has a second separator keeps the whole
				// string.
				SPWeb web = item.ParentList.ParentWeb;
				if (value is Int32)
				{
					convertedValue = (Int32)value;
				}
				else if (value != null)
				{
					string val = value.ToString();
					int ixSep = val.IndexOf(ValueSeparator);
					if (ixSep >= 0)
					{
						if (((SPFieldUser)field).AllowMultipleValues &&
								val.IndexOf(ValueSeparator, ixSep + 1) >= 0)
						{
							convertedValue = val;
						}
						else
						{
							convertedValue = int.Parse(val.Substring(0, ixSep));
						}
					}
					else if (val.Length > 0)
					{
						// A plain number is used as an ID only when it is above zero, so "0"
						// leaves null. Text that int.Parse rejects is looked up as a user name
						// through FindUser.
						try
						{
							int intVal = int.Parse(val);
							if (intVal > 0)
							{
								convertedValue = intVal;
							}
						}
						catch (Exception)
						{
							//try search as name
							convertedValue = SharePointUtility.FindUser(val, web);
						}
					}
				}
			}
			else if (field.Type == SPFieldType.Lookup)
			{
				// Lookup strings follow the same ID;#text rule as user strings, but plain text
				// that is not a number leaves null instead of being resolved by name.
				SPFieldLookup fld = (SPFieldLookup)field;
				if (value is string)
				{
					string val = (string)value;
					if (!String.IsNullOrEmpty(val))
					{
						int ixSep = val.IndexOf(ValueSeparator);
						if (ixSep >= 0)
						{
							if (fld.AllowMultipleValues &&
									val.IndexOf(ValueSeparator, ixSep + 1) >= 0)
							{
								convertedValue = val;
							}
							else
							{
								convertedValue = int.Parse(val.Substring(0, ixSep));
							}
						}
						else
						{
							int intVal;
							if (int.TryParse(val, out intVal))
								convertedValue = intVal;
						}
					}
				}
				else if (value is Int32)
				{
					convertedValue = (Int32)value;
				}
			}
			else if (value != null)
			{
				// Other fields convert the value to the CLR type mapped from the field type, and
				// empty ToString text leaves null. An exception from Convert.ChangeType is not
				// caught here.
				Type clrType = SharePointConvert.SharepointToClr(field.Type);
				if (value.ToString().Length > 0)
				{
					convertedValue = Convert.ChangeType(value, clrType);
				}
			}
			item[field.Id] = convertedValue;
			return true;
		}
		/// <summary>
		/// Delimiter between the ID and the text of lookup and user values, and between the entries
		/// of multi-value fields.
		/// </summary>
		private static string ValueSeparator = ";#";
		#endregion

		#region GetItemsWithContentType
		/// <summary>
		/// CAML BeginsWith on ContentTypeId matches the given content type and every type derived
		/// from it, because derived IDs start with the parent ID. Scope RecursiveAll also takes in
		/// items inside subfolders and the folders themselves.
		/// </summary>
		internal static SPListItemCollection GetItemsWithContentType(SPList list, SPContentTypeId contentTypeId)
		{
			StringBuilder q = new StringBuilder();
			q.Append("<Where>");
			q.Append("<BeginsWith><FieldRef Name=\"ContentTypeId\"/><Value Type=\"ContentTypeId\">");
			q.Append(contentTypeId.ToString());
			q.Append("</Value></BeginsWith>");
			q.Append("</Where>");

			SPQuery query = new SPQuery();
			query.Query = q.ToString();
			query.ViewAttributes = "Scope='RecursiveAll'";
			return list.GetItems(query);
		}
		#endregion

		#region GetContentTypeId
		/// <summary>
		/// Faster than the SPListItem::ContentType::Id
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		internal static SPContentTypeId GetContentTypeId(SPListItem item)
		{
			return item.ContentTypeId;
		}
		#endregion

		#region TryGetField
		/// <summary>
		/// A name shaped like a GUID is looked up by ID and any other name through GetField. A
		/// missing field is logged through the context and gives null.
		/// </summary>
		internal static SPField TryGetField(SetupContext ctx, SPListItem item, string fieldName)
		{
			if (String.IsNullOrEmpty(fieldName))
				return null;

			SPField field = null;
			try
			{
				if (StringUtility.IsGuidSimple(fieldName))
					field = item.Fields[new Guid(fieldName)];
				else
					field = item.Fields.GetField(fieldName);
			}
			catch (Exception)
			{
				ctx.Log.Info(String.Format("Item {0} has not a field {1}.", item.ID, fieldName));
			}
			return field;
		}

		/// <summary>
		/// Guid.Empty gives null without a lookup.
		/// </summary>
		internal static SPField TryGetField(SetupContext ctx, SPListItem item, Guid fieldId)
		{
			if (fieldId == Guid.Empty)
				return null;

			SPField field = null;
			try
			{
				field = item.Fields[fieldId];
			}
			catch (Exception)
			{
				ctx.Log.Info(String.Format("Item {0} has not a field {1}.", item.ID, fieldId));
			}
			return field;
		}
		#endregion

		#region GetExpectedTemplateUrl
		/// <summary>
		/// Uses the item's own list and that list's web.
		/// </summary>
		public static string GetExpectedTemplateUrl(SPListItem item)
		{
			SPList list = item.ParentList;
			return GetExpectedTemplateUrl(list.ParentWeb, list, item);
		}

		/// <summary>
		/// The content type comes from the item's ContentTypeId field. An absolute http or https
		/// template URL is used as it is, a URL starting with '/' is made absolute against the
		/// site, and any other value is appended after the web URL and the list root folder.
		/// Without a matching content type the list is cast to a document library, so this branch
		/// needs the item to be in one.
		/// </summary>
		public static string GetExpectedTemplateUrl(SPWeb web, SPList list, SPListItem item)
		{
			string expectedTemplateUrl;

			SPContentType contentType =
				list.ContentTypes[(SPContentTypeId)item[SPBuiltInFieldId.ContentTypeId]];

			// Do we have a valid contentType with a DocumentTemplate property?
			if (contentType != null)
			{
				string documentTemplateUrl = contentType.DocumentTemplate;

				// Is the document template an absolute URL?
				if (documentTemplateUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
					documentTemplateUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
				{
					expectedTemplateUrl = documentTemplateUrl;
				}
				// Is the document template a server relative URL?
				else if (documentTemplateUrl.StartsWith("/", StringComparison.Ordinal))
				{
					expectedTemplateUrl = web.Site.MakeFullUrl(documentTemplateUrl);
				}
				else
				{
					expectedTemplateUrl = web.Url + '/' + list.RootFolder + '/' + documentTemplateUrl;
				}
			}
			else
			{
				SPDocumentLibrary documentLibrary = (SPDocumentLibrary)item.ParentList;
				expectedTemplateUrl = web.Url + "/" + documentLibrary.DocumentTemplateUrl;
			}
			return expectedTemplateUrl;
		}
		#endregion
	}
}
