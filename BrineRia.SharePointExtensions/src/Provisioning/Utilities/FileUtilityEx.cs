/*
 * Holds static helpers for SharePoint files and list items. They read a page's customization
 * status and setup path, in some cases falling back to a default when the read throws. They also
 * report a library's versioning and moderation settings and a file's checkout state relative to
 * the current web user, and choose a check-in type from a setting string or the list's versioning.
 * Other helpers build library-relative, web-relative and server-relative URLs, create a web part
 * page through a batch command, and return MD5 digests as Base64 strings. FileStatus relies on
 * GetDocumentLibrary and IsFileCheckout from here. The only shared state is the read-only
 * Separators array.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Security.Cryptography;

namespace BrineRia.SharePointExtensions.Provisioning.Utilities
{
    internal static class FileUtilityEx
    {
        /// <summary>
        /// A non-empty compareStatusList takes precedence over the array. For example,
        /// "Uncustomized,Customized" matches either value. Any entry that is not an enum name makes
        /// Enum.Parse throw, and that exception is not caught here.
        /// </summary>
        internal static bool HasPageStatus(SPFile page, string compareStatusList, params SPCustomizedPageStatus[] compareStatusDefault)
        {
            // If reading the status throws, the zero enum value is kept and compared instead.
            SPCustomizedPageStatus status = 0;
            try {
                status = page.CustomizedPageStatus;
            }
            catch (Exception) {
            }

            // from list string
            if (!string.IsNullOrEmpty(compareStatusList)) {
                return HasStatus(status, compareStatusList);
            }

            // from default array
            if (compareStatusDefault != null) {
                foreach (SPCustomizedPageStatus p in compareStatusDefault) {
                    if (status == p) {
                        return true;
                    }
                }
            }

            // not matched
            return false;
        }

        internal static bool HasPageStatus(SPFile page, SPCustomizedPageStatus compareStatus)
        {
            SPCustomizedPageStatus status = 0;
            try {
                status = page.CustomizedPageStatus;
            }
            catch (Exception) {
            }

            return status == compareStatus;
        }

        /// <summary>
        /// Returns defaultStatus when the page's status cannot be read.
        /// </summary>
        internal static SPCustomizedPageStatus TryGetPageStatus(SPFile page, SPCustomizedPageStatus defaultStatus)
        {
            SPCustomizedPageStatus status = defaultStatus;

            try {
                status = page.CustomizedPageStatus;
            }
            catch (Exception) {
            }

            return status;
        }

        /// <summary>
        /// Returns null instead of a default when the status cannot be read, so callers can tell a
        /// failed read from a real value.
        /// </summary>
        internal static SPCustomizedPageStatus? TryGetPageStatus(SPFile page)
        {
            SPCustomizedPageStatus? status = null;

            try {
                status = page.CustomizedPageStatus;
            }
            catch (Exception) {
            }

            return status;
        }

        internal static string GetPageSetupPath(SPFile page)
        {
            // Unlike TryGetPageSetupPath, this lets exceptions from the property bag propagate; it
            // returns null when the entry is missing or is not a string.
            return page.Properties["vti_setuppath"] as string;
        }


        internal static string TryGetPageSetupPath(SPFile page)
        {
            string path = null;

            try {
                path = page.Properties["vti_setuppath"] as string;
            }
            catch (Exception) {
            }

            return path;
        }

        /// <summary>
        /// The first existing file becomes the candidate, and a later existing file replaces it
        /// only if its write time is strictly newer, so ties keep the earlier name. The result is
        /// null for an empty sequence or when no file exists.
        /// </summary>
        public static FileInfo MostRecentLastWriteTimeFile(IEnumerable<string> FileNames)
        {
            FileInfo foundFile = null;
            FileInfo file = null;
            foreach (string fileName in FileNames) {
                file = new FileInfo(fileName);
                if ((null == foundFile) && file.Exists)
                    foundFile = file;
                if (file.Exists && null != foundFile && file.LastWriteTime > foundFile.LastWriteTime)
                    foundFile = file;
            }
            return foundFile;
        }

        #region Ghosting

        /// <summary>
        /// False for files outside a document library; otherwise whether the library has minor
        /// (draft) versions.
        /// </summary>
        internal static bool IsPublishEnabled(SPFile file)
        {
            SPList library = GetDocumentLibrary(file);
            if (library == null) {
                return false;
            }

            return library.EnableMinorVersions;
        }


        /// <summary>
        /// False for files outside a document library; otherwise whether content approval is on.
        /// </summary>
        internal static bool IsApprovalEnabled(SPFile file)
        {
            SPList library = GetDocumentLibrary(file);
            if (library == null) {
                return false;
            }

            return library.EnableModeration;
        }

        #endregion

        #region Checkout

        public static SPList GetDocumentLibrary(SPFile file)
        {
            if (!file.InDocumentLibrary) {
                return null;
            }

            return file.DocumentLibrary;
        }

        /// <summary>
        /// Any checkout type other than None counts, whoever holds the checkout.
        /// </summary>
        public static bool IsFileCheckout(SPFile file)
        {
            bool checkout = false;

            checkout = file.CheckOutType != SPFile.SPCheckOutType.None;

            return checkout;
        }

        /// <summary>
        /// True only when the file is checked out and the holder is the current web user.
        /// </summary>
        public static bool RequiresFileCheckin(SPFile file)
        {
            bool checkin = IsFileCheckout(file);

            if (checkin) {
                checkin = IsCheckedOutToCurrentUser(file);
            }

            return checkin;
        }

        /// <summary>
        /// A file that is not checked out needs checkout only if its library requires it. A
        /// checked-out file needs it when someone else holds it, or when the current user or holder
        /// cannot be resolved.
        /// </summary>
        public static bool RequiresFileCheckout(SPFile file)
        {
            if (!IsFileCheckout(file)) {
                return file.RequiresCheckout;
            }

            return !IsCheckedOutToCurrentUser(file);
        }

        public static bool RequiresFileCheckoutOrOverwrite(SPFile file)
        {
            return IsFileCheckout(file) || file.RequiresCheckout;
        }

        /// <summary>
        /// True only for a file checked out by someone other than the current user, including when
        /// either user cannot be resolved.
        /// </summary>
        public static bool RequiresUndoCheckout(SPFile file)
        {
            if (!IsFileCheckout(file)) {
                return false;
            }

            return !IsCheckedOutToCurrentUser(file);
        }

        /// <summary>
        /// Users are compared by ID; the result is false if either user is null.
        /// </summary>
        public static bool IsCheckedOutToCurrentUser(SPFile file)
        {
            SPUser currentUser = file.ParentFolder.ParentWeb.CurrentUser;
            if (currentUser != null) {
                SPUser checkedOutByUser = file.CheckedOutByUser;
                if (checkedOutByUser != null) {
                    return checkedOutByUser.ID == currentUser.ID;
                }
            }

            return false;
        }

        /// <summary>
        /// An explicit "major" or "minor" maps directly, and any other non-"auto" text must be an
        /// SPCheckinType name or Enum.Parse throws. With empty or "auto", the list decides: minor
        /// versions give MinorCheckIn, versioning alone gives MajorCheckIn, and otherwise
        /// OverwriteCheckIn is kept.
        /// </summary>
        internal static SPCheckinType ParseCheckinType(string checkin, SPList list)
        {
            // default checkin type
            SPCheckinType checktype = SPCheckinType.OverwriteCheckIn;

            // parse settings
            if (!string.IsNullOrEmpty(checkin) && !checkin.Equals("auto", StringComparison.OrdinalIgnoreCase)) {
                if (checkin.Equals("major", StringComparison.OrdinalIgnoreCase)) {
                    checktype = SPCheckinType.MajorCheckIn;
                }
                else if (checkin.Equals("minor", StringComparison.OrdinalIgnoreCase)) {
                    checktype = SPCheckinType.MinorCheckIn;
                }
                else {
                    checktype = (SPCheckinType)Enum.Parse(typeof(SPCheckinType), checkin, true);
                }
            }
            // use list settings
            else if (list != null) {
                if (list.EnableMinorVersions) {
                    checktype = SPCheckinType.MinorCheckIn;
                }
                else if (list.EnableVersioning) {
                    checktype = SPCheckinType.MajorCheckIn;
                }
            }

            return checktype;
        }

        internal static string GetCheckoutUser(SPFile file)
        {
            SPUser user = file.CheckedOutByUser;

            if (user != null) {
                return user.LoginName;
            }

            // An empty string, not null, means no one holds a checkout.
            return string.Empty;
        }

        /// <summary>
        /// Strips the library's root folder and the following slash from the file URL. For example,
        /// "Shared Documents/a/b.docx" with root "Shared Documents" gives "a/b.docx"; files outside
        /// a library keep their full URL.
        /// </summary>
        public static string GetFileFolder(SPFile file)
        {
            string result = file.Url;

            if (file.InDocumentLibrary) {
                SPList library = file.DocumentLibrary;
                string rootFolderUrl = library.RootFolder.Url;

                if (result.StartsWith(rootFolderUrl, StringComparison.OrdinalIgnoreCase)) {
                    result = result.Substring(rootFolderUrl.Length + 1);
                }
            }

            return result;
        }

        internal static string GetLibraryRelativePath(SPFile file)
        {
            if (!file.InDocumentLibrary) {
                return file.Url;
            }

            string result = file.Url;
            SPFolder parentFolder = file.ParentFolder;
            // The library is found through the parent folder's list ID, not through
            // file.DocumentLibrary as in GetFileFolder.
            SPList library = parentFolder.ParentWeb.Lists[parentFolder.ParentListId];
            string root = library.RootFolder.Url;
            if (!result.StartsWith(root, StringComparison.OrdinalIgnoreCase)) {
                return result;
            }

            // The extra character skipped is the slash after the root folder.
            return result.Substring(root.Length + 1);
        }

        #endregion

        #region Document library items

        /// <summary>
        /// Library items use their own URL; other list items point at the display form, so both
        /// kinds yield a link under the web's server-relative URL.
        /// </summary>
        public static string GetServerRelativeUrl(SPListItem item)
        {
            // Use the item url when referring document libraries
            if (item.ParentList.BaseType == SPBaseType.DocumentLibrary) {
                return SPUrlUtility.CombineUrl(item.ParentList.ParentWeb.ServerRelativeUrl, item.Url);
            }

            // Else use default items urls
            return SPUrlUtility.CombineUrl(item.ParentList.ParentWeb.ServerRelativeUrl, FileUtilityEx.GetWebRelativeUrl(item, false));
        }

        public static string GetWebRelativeUrl(SPListItem item)
        {
            // Use the item url when referring document libraries
            if (item.ParentList.BaseType == SPBaseType.DocumentLibrary) {
                return item.Url;
            }

            // Else use default items urls
            return FileUtilityEx.GetWebRelativeUrl(item, false);
        }

        /// <summary>
        /// The form URL gets the item ID appended. For example, item 7 with display form
        /// "Lists/Tasks/DispForm.aspx" gives "Lists/Tasks/DispForm.aspx?ID=7". Without that form,
        /// the item URL is used.
        /// </summary>
        public static string GetWebRelativeUrl(SPListItem item, bool forEdit)
        {
            string result = null;

            SPForm form = item.ParentList.Forms[forEdit ? PAGETYPE.PAGE_EDITFORM : PAGETYPE.PAGE_DISPLAYFORM];
            if (form != null) {
                result = form.Url + "?ID=" + item.ID;
            }
            else {
                result = item.Url;
            }

            return result;
        }

        #endregion

        #region Ghosting

        /// <summary>
        /// Sends a NewWebPage batch command, then fetches the page at the list root folder plus
        /// title + ".aspx". The title is XML-escaped only inside the command. The list ID is
        /// written in braced GUID format, and any failure is rethrown wrapped with the title.
        /// </summary>
        internal static SPFile CreateGhostedPage(SPWeb web, SPList list, int templateName, SPFolder folder, string title, bool doOverwrite)
        {
            SPFile ghostedPage = null;

            string name = title + ".aspx";

            string methodXml = string.Format(CultureInfo.InvariantCulture,
                @"<?xml version=""1.0"" encoding=""UTF-8""?><Method><SetList Scope=""Request"">{0:B}</SetList><SetVar Name=""ID"">New</SetVar><SetVar Name=""Cmd"">NewWebPage</SetVar><SetVar Name=""Type"">WebPartPage</SetVar><SetVar Name=""WebPartPageTemplate"">{1}</SetVar><SetVar Name=""Title"">{2}</SetVar><SetVar Name=""Overwrite"">{3}</SetVar></Method>",
                list.ID, templateName, SecurityElement.Escape(title), doOverwrite ? "True" : "False");

            try {
                web.ProcessBatchData(methodXml);

                string ghostedPageUrl = SPUrlUtility.CombineUrl(list.RootFolder.ServerRelativeUrl, name);
                ghostedPage = web.GetFile(ghostedPageUrl);
            }
            catch (Exception ex) {
                throw new Exception(string.Format(CultureInfo.CurrentCulture, "Could not create ghosted page {0}.", title), ex);
            }

            return ghostedPage;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// The delimiters accepted between status names in HasStatus.
        /// </summary>
        private static readonly char[] Separators = new char[] { ',', ';' };

        private static bool HasStatus(SPCustomizedPageStatus status, string compareStatus)
        {
            if (string.IsNullOrEmpty(compareStatus)) {
                return false;
            }

            string[] statuses = compareStatus.Split(Separators);
            foreach (string s in statuses) {
                SPCustomizedPageStatus parsedStatus = (SPCustomizedPageStatus)Enum.Parse(typeof(SPCustomizedPageStatus), s, true);

                if (parsedStatus == status) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Hashes from the stream's current position to its end, so the stream is consumed. An MD5
        /// digest is 16 bytes, which gives a 24-character Base64 string.
        /// </summary>
        internal static string ComputeStreamHash(Stream stream)
        {
            if (stream == null) {
                throw new ArgumentNullException();
            }

            byte[] hashValue = null;
            using (MD5CryptoServiceProvider MD5 = new MD5CryptoServiceProvider()) {
                hashValue = MD5.ComputeHash(stream);
            }

            return Convert.ToBase64String(hashValue);
        }

        internal static string ComputeStringHash(string input)
        {
            return ComputeStringHash(input, Encoding.UTF8);
        }

        internal static string ComputeStringHash(string input, string encoding)
        {
            // An empty or null encoding name falls back to UTF-8; an unknown name makes
            // Encoding.GetEncoding throw.
            return ComputeStringHash(input, string.IsNullOrEmpty(encoding) ? Encoding.UTF8 : Encoding.GetEncoding(encoding));
        }

        /// <summary>
        /// Identical text hashes the same only under the same encoding, because the bytes, not the
        /// characters, are hashed.
        /// </summary>
        internal static string ComputeStringHash(string input, Encoding encoding)
        {
            if (input == null) {
                throw new ArgumentNullException();
            }

            byte[] hashValue = null;
            using (MD5CryptoServiceProvider MD5 = new MD5CryptoServiceProvider()) {
                hashValue = MD5.ComputeHash(encoding.GetBytes(input));
            }

            return Convert.ToBase64String(hashValue);
        }

        #endregion
    }
}
