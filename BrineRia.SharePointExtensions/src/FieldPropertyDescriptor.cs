using System;
using System.ComponentModel;
using Microsoft.SharePoint;

#pragma warning disable 1591

namespace BrineRia.SharePointExtensions
{
using C = BrineRia.Common.Utils.StringUtility;
/// <summary>
/// Property descriptor for a SharePoint list field.
/// </summary>
internal sealed class FieldPropertyDescriptor : PropertyDescriptor {
    //
    // f i e l d s
    //
    private SPField		m_field;

    //
    // p u b l i c   c o n s t r u c t o r s
    //

    internal FieldPropertyDescriptor(SPField field) : base(field.InternalName,null) {
        // Keyed by the field's internal name, not its display title.
        m_field = field;
    }

    //
    // p u b l i c   m e t h o d s
    //

    public override object GetValue(object component) {
        // component must be an SPListItem; any other object fails the cast.
        SPListItem item = (SPListItem)component;
        return item[m_field.InternalName];
    }

    public override void SetValue(object component,object value) {
        SPListItem item = (SPListItem)component;
        // Only changes the item in memory; nothing here calls Update.
        item[m_field.InternalName] = value;
    }

    //
    // p u b l i c   p r o p e r t i e s
    //

    public override bool IsReadOnly { get { return m_field.ReadOnlyField; }}

    public override Type PropertyType { get { return SharePointConvert.SharepointToClr(m_field.Type); }}

    /// <summary>
    /// Returns false, so designers offer no reset, even though ResetValue would set the field to
    /// null.
    /// </summary>
    public override bool CanResetValue(object component) { return false; }

    public override Type ComponentType { get { return SharePointConvert.SharepointToClr(m_field.Type); }}

    public override void ResetValue(object component) {
        SPListItem item = (SPListItem)component;
        item[m_field.InternalName] = null;
    }

    public override bool ShouldSerializeValue(object component) {
        return false;
    }

    public override string DisplayName { get { return m_field.Title; }}
    public override string Name        { get { return m_field.InternalName; }}
    public override string Description { get { return m_field.Description;  }}
}
}
#pragma warning restore 1591
