using System;

using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions
{
/// <summary>
/// User class that provides SPUser specific formatter.
/// </summary>
public sealed class FormattableUser : IFormattable
{
    private SPUser user;

    public FormattableUser(SPUser user) {
      this.user = user;
    }

    #region IFormatProvider Members

    //
    // p u b l i c   m e t h o d s
    //

    public string ToString(string format,IFormatProvider fp) {
        if(format != null) {
            return SharePointUtility.FormatUser(user,format);
        }
        // With no format the display name is used, falling back to the login name when Name is
        // null.
        return user.Name == null ? user.LoginName : user.Name;
    }
    #endregion
}
}
