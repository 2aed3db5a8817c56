/*
 * Wraps an SPListItem so data-binding Eval expressions can read its ID, display name, URLs and
 * field values by name. The indexer resolves names through ItemUtility.TryGetField and yields null
 * for unknown fields. When forFormatting is set, non-null lookup, user, URL and note values are
 * wrapped in the nested SharePointValue. A format string given in Eval is then handled by the
 * SharePointUtility or ItemUtility helpers rather than by the raw value.
 */
using System;

using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions
{
/// <summary>
/// Helper class for accessing list item to support 'Eval expressions.
/// </summary>
public sealed class FormattableListItem{
    //
    // f i e l d s
    //
    private readonly SPListItem item;
    /// <summary>
    /// False by default through the one-argument constructor, which makes the indexer return raw
    /// field values.
    /// </summary>
    private readonly bool       forFormatting;

    public FormattableListItem(SPListItem item)
    : this(item,false) {
    }

    public FormattableListItem(SPListItem item,bool forFormatting) {
        if(item == null) {
            throw new ArgumentNullException("item","Item must not be null.");
        }
        this.item          = item;
        this.forFormatting = forFormatting;
    }

    //
    // p u b l i c   p r o p e r t i e s
    //

    public int ID                  { get { return item.ID;      }}
    public string DisplayName      { get { return item.DisplayName; }}
    public string ServerRelativeUrl{ get { return SharePointUtility.GetUrl(item,false).PathAndQuery; }}
    public string AbsoluteUrl      { get { return SharePointUtility.GetUrl(item,false).AbsoluteUri; }}
    /// <summary>
    /// Document libraries link to the stored file itself; other lists link to the item.
    /// </summary>
    public string DocumentUrl {
        get {
            return item.ParentList.BaseType == SPBaseType.DocumentLibrary ? SharePointUtility.GetUrl(item.File).AbsoluteUri : SharePointUtility.GetUrl(item,false).AbsoluteUri;
        }
    }

    public object this[string name] {
        get {
            SPField field = ItemUtility.TryGetField(item,name);
            if(field == null) {
                return null;
            }
            // The value is read by the resolved field's Id, so any name TryGetField accepts maps
            // to the same stored value.
            object result = item[field.Id];
            if(forFormatting && result != null) {
                switch(field.Type) {
                    case SPFieldType.Lookup:
                    case SPFieldType.User:
                    case SPFieldType.URL:
                        result = new SharePointValue(result,field.Type);
                        break;
                    case SPFieldType.Note:
                        // Note values keep the whole field so that ToString can render the value
                        // as HTML or as plain text.
                        result = new SharePointValue(result,field);
                        break;
                }
            }
            return result;
        }
    }

	#region SharePointValue

	/// <summary>
    /// Helper formater class for lookup fields.
	/// </summary>
    private sealed class SharePointValue : IFormattable {
        //
        // f i e l d s
        //

        private readonly object         m_value;
        private readonly SPFieldType    m_type;
        private readonly SPField        m_field;

        //
        // p u b l i c   c o n s t r u c t o r s
        //

        public SharePointValue(object value,SPFieldType fieldtype) {
            m_value = value;
            m_type  = fieldtype;
        }
        public SharePointValue(object value,SPField field) {
            m_value = value;
            m_type  = field.Type;
            m_field = field;
        }

        //
        // p u b l i c   m e t h o d s
        //

        public string ToString(string format,IFormatProvider fp) {
            // A null format skips all type-specific handling and falls through to plain formatting
            // of the value.
            if(format != null) {
                if(m_type == SPFieldType.User) {
                    if(m_value is SPUser) {
                        return SharePointUtility.FormatUser((SPUser)m_value,format);
                    }
                    // A user value that is not an SPUser object is formatted in the same way as a
                    // lookup value.
                    return ItemUtility.ConvertLookupValueToString(m_value,format);
                }
                else if(m_type == SPFieldType.URL) {
                    return SharePointUtility.FormatUrl(m_value,format);
                }
                else if(m_type == SPFieldType.Lookup) {
                    return ItemUtility.ConvertLookupValueToString(m_value,format);
                }
                else if(m_type == SPFieldType.Note) {
                    if(m_field != null) {
                        // "h" or "html" gives the field's HTML rendering; any other format gives
                        // its plain-text rendering.
                        switch(format) {
                            case "h":
                            case "html":
                                return m_field.GetFieldValueAsHtml(m_value);
                            default:
                                return m_field.GetFieldValueAsText(m_value);
                        }
                    }
                    return m_value.ToString();
                }
            }
            if(m_value == null) {
                return null;
            }
            // Values that implement IFormattable receive the format and provider; all others fall
            // back to ToString().
            if(m_value is IFormattable) {
                return ((IFormattable)m_value).ToString(format,fp);
            }
            return m_value.ToString();
        }

    }//SharePointValue	
    #endregion SharePointValue
}
}
