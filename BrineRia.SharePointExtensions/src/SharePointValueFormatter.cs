using System;
using System.Globalization;

using Microsoft.SharePoint;

using BrineRia.Common.Utils;

namespace BrineRia.SharePointExtensions
{
/// <summary>
/// Helper class for formatting SharePoint.
/// </summary>
public sealed class SharePointValueFormatter : IFormattable
{
    //
    // f i e l d s
    //

    private object            m_value;
    private SPFieldType       m_type;
    private string            m_defaultFormat;
    /// <summary>
    /// Nullable so that "never set" can be told apart; AddUserId reads it as true.
    /// </summary>
    private bool?             m_addUserId;

    //
    // p u b l i c   s t a t i c   m e t h o d s
    //

    public static SharePointValueFormatter Create(SPListItem item,Guid fieldId) {
        return Create(item,fieldId,null);
    }
    public static SharePointValueFormatter Create(SPListItem item,Guid fieldId,string defaultFormat) {
        SPField field = ItemUtility.TryGetField(item,fieldId);
        if(field == null) {
            // A missing field gives a null Text value, so output comes from formatting null.
            return new SharePointValueFormatter(null,defaultFormat);
        }
        return new SharePointValueFormatter(item[field.Id],field,defaultFormat);
    }
    public static SharePointValueFormatter Create(SPListItem item,string fieldName) {
        return Create(item,fieldName,null);
    }
    public static SharePointValueFormatter Create(SPListItem item,string fieldName,string defaultFormat) {
        SPField field = ItemUtility.TryGetField(item,fieldName);
        if(field == null) {
            return new SharePointValueFormatter(null,defaultFormat);
        }
        return new SharePointValueFormatter(item[field.Id],field,defaultFormat);
    }

    //
    // p u b l i c   c o n s t r u c t o r s
    //

    public SharePointValueFormatter(object value)
    : this(value,(string)null) {
    }

    public SharePointValueFormatter(object value,string defaultFormat) {
        m_value = value;
        // Without field information the value is formatted as Text.
        m_type  = SPFieldType.Text;
        m_defaultFormat = defaultFormat;
    }

    public SharePointValueFormatter(object value,string defaultFormat,bool addUserId)
    : this(value,defaultFormat) {
        m_addUserId = addUserId;
    }

    public SharePointValueFormatter(object value,SPField field)
    : this(value,field,(string)null) {
    }

    public SharePointValueFormatter(object value,SPField field,string defaultFormat) {
        m_value = value;
        if(field != null) {
            m_type = field.Type;
            // A raw lookup string is turned into the field's value object, so the lookup
            // formatting below gets a parsed value.
            if(value is string && field is SPFieldLookup) {
                m_value = field.GetFieldValue((string)value);
            }
        }
        else {
            m_type  = SPFieldType.Text;
        }
        m_defaultFormat = defaultFormat;
    }

    public SharePointValueFormatter(object value,SPFieldType fieldtype)
    : this(value,fieldtype,(string)null) {
    }

    public SharePointValueFormatter(object value,SPFieldType fieldtype,string defaultFormat) {
        m_value = value;
        m_type  = fieldtype;
        m_defaultFormat = defaultFormat;
    }



    //
    // p u b l i c   p r o p e r t i e s
    //

    public string DefaultFormat {
        get {
            return m_defaultFormat;
        }
        set {
            m_defaultFormat = value;
        }
    }

    public bool AddUserId
    {
        get { return m_addUserId == null ? true : (bool)m_addUserId;}
        set
        {
            m_addUserId = value;
        }
    }

    //
    // p u b l i c   m e t h o d s
    //

    #region IFormatProvider Members

    public string ToString(string format,IFormatProvider fp) {
        // An explicit format wins over DefaultFormat; when both are null, the type-specific
        // formatting is skipped.
        string df = format ?? m_defaultFormat;
        if(df != null) {
            if(m_type == SPFieldType.User) {
                if(m_value is SPUser) {
                    return SharePointUtility.FormatUser((SPUser)m_value,df,AddUserId);
                }
                // Non-SPUser user values go through user-value conversion, unlike
                // FormattableListItem, which converts them as lookups.
                return ItemUtility.ConvertUserValueToString(m_value,df);
            }
            else if(m_type == SPFieldType.URL) {
                return SharePointUtility.FormatUrl(m_value,df);
            }
            else if(m_type == SPFieldType.Lookup) {
                return ItemUtility.ConvertLookupValueToString(m_value,df);
            }
        }
        return StringUtility.FormatObject(m_value,df);
    }
    #endregion

    public override string ToString() { 
        // Formats with DefaultFormat and the invariant culture.
        return ToString(null,CultureInfo.InvariantCulture) ;
    }
}
}
