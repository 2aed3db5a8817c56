using System;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace BrineRia.SharePointExtensions {
	/// <summary>
	/// Converts between Sharepoint objects and CLR objects.
	/// </summary>
	internal sealed class SharePointConvert {

		// Value separator for lookup fields.
		private static string ValueSeparator = ";#";
		// Value format for lookup fields.
		private static string ValueFormat = "{0};#{1}";

		/// <summary>
		/// Private constructor; the type only exposes static members, so no instances are created.
		/// </summary>
		private SharePointConvert() {
		}

		/// <summary>
		/// Formats a SPField as a string, but using the XML formats
		/// </summary>
		/// <param name="item">the list item which contains the column</param>
		/// <param name="column">the field column name to convert</param>
		/// <returns>a xml formatted string</returns>
		public static string FormatXml(SPListItem item, string column) {
			return FormatXml(item, column, false);
		}

		/// <summary>
		/// Formats a SPField as a string, but using the XML formats
		/// </summary>
		/// <param name="item">the list item which contains the column</param>
		/// <param name="column">the field column name to convert</param>
		/// <param name="useLookupIds">when <c>true</c>, will use the lookup field Ids instead of titles for conversion formatting</param>
		/// <returns>a xml formatted string</returns>
		public static string FormatXml(SPListItem item, string column, bool useLookupIds) {
			string s = string.Empty;

			try {
				// Any failure, such as an unknown column, is swallowed and the result stays the
				// empty string.
				object value = item[column];
				SPField field = item.Fields[column];
				s = FormatXml(field.Type, value, useLookupIds);
			} catch (Exception) {
			}
			return s;
		}

		internal static string FormatXml(SPFieldType fieldType, object value, bool useLookupIds) {
			string s = string.Empty;
			try {
				// A value whose runtime type does not match the cast for its field type throws, is
				// caught, and yields the empty string. The "as string" branches instead yield null
				// for non-string values.
				switch (fieldType) {
					case SPFieldType.Boolean:
					case SPFieldType.Attachments:
					case SPFieldType.Recurrence:
						s = XmlConvert.ToString((bool)value);
						break;

					case SPFieldType.DateTime:
						s = SPUtility.CreateISO8601DateTimeFromSystemDateTime((DateTime)value);
						break;

					case SPFieldType.Choice:
						s = value as string;
						break;

					case SPFieldType.Integer:
					case SPFieldType.Counter:
					case SPFieldType.ModStat:
					case SPFieldType.Error:
					case SPFieldType.MaxItems:
						s = XmlConvert.ToString((Int32)value);
						break;

					case SPFieldType.Number:
					case SPFieldType.Currency:
						s = XmlConvert.ToString((double)value);
						break;

					case SPFieldType.Guid:
					case SPFieldType.File:
						s = XmlConvert.ToString((Guid)value);
						break;

					case SPFieldType.MultiChoice: {
						s = value as string;
						break;
					}

					// Lookup values are pairs split by ";#". For "3;#Alpha;#7;#Beta" the id form
					// gives "3" (first id only) and the text form gives "Alpha;#Beta".
					case SPFieldType.Lookup:
					case SPFieldType.User:
						if (useLookupIds)
							s = GetIdOfLookupField(value as string);
						else
							s = GetTextOfLookupField(value as string);
						break;

					case SPFieldType.URL:
						s = GetLinkOfUrlField(value as string);
						break;

					case SPFieldType.Computed:
					case SPFieldType.Calculated:
						s = Convert.ToString(value);
						break;

					default:
						s = value as string;
						break;
				}
			} catch (Exception) {
			}
			return s;
		}

		private static string GetTextOfLookupField(string value) {
			string[] parts = value.Split(new string[] { ValueSeparator }, StringSplitOptions.None);
			if (parts.Length < 2)
				return value;
			// Integer division drops an unpaired trailing part: "1;#A;#2" gives three parts and
			// one title, "A".
			string[] titles = new string[parts.Length / 2];
			for (int n = 0; n < titles.Length; n++)
				titles[n] = parts[2 * n + 1];
			return string.Join(ValueSeparator, titles);
		}

		private static string GetIdOfLookupField(string value) {
			// Without a separator, IndexOf returns -1 and Substring throws. FormatXml catches this
			// and returns the empty string.
			return value.Substring(0, value.IndexOf(ValueSeparator));
		}

		private static string GetTextOfUrlField(string value) {
			string s = null;
			if (value != null && value.Length > 0) {
				int i = value.IndexOf(", ");
				if (i > 0 && i + 1 < value.Length) {
					s = value.Substring(i + 1);
				}
			}
			return s;
		}

		private static string GetLinkOfUrlField(string value) {
			string s = null;
			if (value != null && value.Length > 0) {
				// URL values read as "target, description"; the part before the first ", " is
				// returned. A value without ", " is returned whole, and one starting with ", "
				// gives null.
				int i = value.IndexOf(", ");
				if (i > 0) {
					s = value.Substring(0, i);
				} else if (i < 0) {
					s = value;
				}
			}
			return s;
		}

		/// <summary>
		/// Maps a field type to the CLR type of its value. User maps to SPUser, Lookup to Int32,
		/// and anything unlisted to string.
		/// </summary>
		public static Type SharepointToClr(SPFieldType type) {
			switch (type) {
				case SPFieldType.Boolean: return typeof(bool);
				case SPFieldType.CrossProjectLink: return typeof(bool);
				case SPFieldType.DateTime: return typeof(DateTime);
				case SPFieldType.Integer: return typeof(Int32);
				case SPFieldType.Currency: return typeof(double);
				case SPFieldType.Number: return typeof(double);
				case SPFieldType.Counter: return typeof(Int32);
				case SPFieldType.MaxItems: return typeof(Int32);
				case SPFieldType.ModStat: return typeof(Int32);
				case SPFieldType.Error: return typeof(Int32);
				case SPFieldType.User: return typeof(SPUser);
				case SPFieldType.Lookup: return typeof(Int32);
				case SPFieldType.Guid: return typeof(Guid);
				case SPFieldType.Recurrence: return typeof(bool);
				default: return typeof(string);
			}
		}
	}
}
