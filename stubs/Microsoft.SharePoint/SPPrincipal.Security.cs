// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Each user of a site collection has an item in the root web's User Information List, whose id is the user's;
    /// its UserInfoHidden value hides the user in the UI.
    /// </summary>
    public sealed partial class SPUser
    {
        internal static void AddInfoItem(SPList userInfoList, SPUser user)
        {
            Hashtable row = new Hashtable(StringComparer.Ordinal);
            row["ID"] = user.ID;
            row["UniqueId"] = Guid.NewGuid();
            row["Created"] = row["Modified"] = DateTime.Now;
            row["Title"] = user.Name;
            row["UserInfoHidden"] = false;
            row["FSObjType"] = (int)SPFileSystemObjectType.File;
            SPList.SetFileRef(row, userInfoList.RootFolder.ServerRelativeUrl + "/" + user.ID + "_.000");
            userInfoList.AddRow(row);
        }

        internal static void RemoveInfoItem(SPList userInfoList, SPUser user)
        {
            userInfoList.RemoveRow(userInfoList.GetItemById(user.ID).Row);
        }

        private bool InfoHidden
        {
            get
            {
                try
                {
                    return true.Equals(ParentWeb.SiteUserInfoList.GetItemById(ID)[SPBuiltInFieldId.UserInfoHidden]);
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }
        }
    }
}
