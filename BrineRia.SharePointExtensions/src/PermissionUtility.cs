using System;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Globalization;

namespace BrineRia.SharePointExtensions
{
    /// <summary>
    /// Utility for loading / convert SPBasePermissions
    /// </summary>
    public sealed class PermissionUtility
    {
        static ILog s_log = LogFactory.GetLogger(typeof(PermissionUtility));

        /// <summary>
        /// Format SPBasePermissions to the following string :
        /// BasePermission.FullMask = 'all',
        /// BasePermission.EmptyMask = 'empty',
        /// otherwise the names of the set permissions,
        /// e.g.: 'AddListItems, EditListItems'
        /// </summary>
        public static string FormatPermissions(SPBasePermissions rights)
        {
            string sRighs = string.Empty;
            if (rights == SPBasePermissions.EmptyMask)
            {
                sRighs = "empty";
            }
            else if ((long)rights == long.MaxValue)
            {
                sRighs = "all";
            }
            else
            {
                // For this flags enum, "g" joins the set names with ", ". If some set bits have no
                // name, the result is the decimal number instead.
                sRighs = Enum.Format(typeof(SPBasePermissions), rights, "g");
            }
            return sRighs;
        }

        /// <summary>
        /// Parse a string of SPBasePermissions.<br/>
        /// Valid string formats:<br/>
        /// '35899238104' = The decimal value of the permissions<br/>
        /// '0x000001bc' = Hex representation of the permissions<br/>
        /// 'ManageLists, ManageLinks, AddListItems, EditListItems, DeleteListItems, ApproveItems, ManagePermissions, BrowseUserInfo'<br/>
        /// 'AddListItems;EditListItems;DeleteListItems'
        /// </summary>
        public static SPBasePermissions ParsePermissions(string permissionString)
        {
            return ParsePermissions(permissionString, SPBasePermissions.EmptyMask);
        }

        /// <summary>
        /// Parse a string of SPBasePermissions.<br/>
        /// If no permission string is given, the default value is returned.<br/>
        /// Valid string formats:<br/>
        /// '35899238104' = The decimal value of the permissions<br/>
        /// '0x000001bc' = Hex representation of the permissions<br/>
        /// 'ManageLists, ManageLinks, AddListItems, EditListItems, DeleteListItems, ApproveItems, ManagePermissions, BrowseUserInfo'<br/>
        /// 'AddListItems;EditListItems;DeleteListItems'
        /// </summary>
        public static SPBasePermissions ParsePermissions(string permissionString, SPBasePermissions defaultPerms)
        {
            SPBasePermissions perms = defaultPerms;

            // Only null or "" return the default. A whitespace-only string falls through to name
            // parsing.
            if (string.IsNullOrEmpty(permissionString))
                return perms;

            // Only a leading sign is allowed: no surrounding whitespace and no thousands
            // separators. A negative number such as "-5" fails here and is then tried as names.
            NumberStyles style = NumberStyles.AllowLeadingSign;
            ulong lval;
            // The prefix check is case-sensitive, so "0X1bc" is not read as hex and goes to name
            // parsing.
            if (permissionString.StartsWith("0x"))
            {
                perms = (SPBasePermissions)SPUtility.HexStringToLong(permissionString.Substring(2));
            }
            else if (UInt64.TryParse(permissionString, style, CultureInfo.InvariantCulture, out lval))
            {
                perms = (SPBasePermissions)lval;
            }
            else
            {
                // Starts from the empty mask rather than the default. If no name can be parsed,
                // the result is EmptyMask, not defaultPerms.
                perms = SPBasePermissions.EmptyMask;
                // Accepts ',' and ';' as separators. Empty parts, such as after a trailing ';',
                // are skipped.
                string[] parts = permissionString.Split(',', ';');
                foreach (string s in parts)
                {
                    if (!string.IsNullOrEmpty(s))
                    {
                        try
                        {
                            // Names are case-sensitive. An unknown name is logged and left out,
                            // and the remaining names are still combined.
                            SPBasePermissions p = (SPBasePermissions)Enum.Parse(typeof(SPBasePermissions), s);
                            perms = perms | p;
                        }
                        catch (Exception ex)
                        {
                            s_log.Error(string.Format("Could not parse permission {0}.", s), ex);
                        }
                    }
                }
            }
            return perms;
        }
    }



}
