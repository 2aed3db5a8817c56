using System;
using System.IO;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.Utilities;

using BrineRia.Common.Utils;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions
{
    /// <summary>
    /// Defines methods to help ease development against Microsoft SharePoint 2010.
    /// </summary>
    public sealed class FolderUtility
    {
        private static ILog s_log = LogFactory.GetLogger(typeof(FolderUtility));

        private const int MaxIterationsForUniqueFilename = 10;

        /// <summary>
        /// Get the parent list of a particular folder.
        /// </summary>
        /// <param name="folder">The folder to get the parent list for.</param>
        /// <returns>The list of the parent folder.</returns>
        public static SPList GetParentList(SPFolder folder)
        {
            if (folder.ParentListId == Guid.Empty)
            {
                // An empty list id means the folder does not belong to a list, so there is nothing
                // to look up.
                return null;
            }

            return folder.ParentWeb.Lists[folder.ParentListId];
        }

        /// <summary>
        /// Gets the document library for a given folder.
        /// </summary>
        /// <param name="folder">The folder that exists in a document library.</param>
        /// <returns>The document library that contains the given folder.</returns>
        public static SPList GetDocumentLibrary(SPFolder folder)
        {
            return folder.DocumentLibrary;
        }

        #region Get folder

        /// <summary>
        /// Gets a folder object referenced by a specified URL.
        /// </summary>
        /// <param name="web">The web that contains the folder.</param>
        /// <param name="url">The URL of the folder.</param>
        /// <returns>The folder at the given URL.</returns>
        public static SPFolder GetFolder(SPWeb web, String url)
        {
            return web.GetFolder(url);
        }

        /// <summary>
        /// Ensures that folder exists within the list
        /// </summary>
        /// <param name="rootFolder">Folder to create the folder in</param>
        /// <param name="folderUrl">Path of the folder to create</param>
        /// <returns>SPFolder that is created os ensured</returns>
        public static SPFolder EnsureFolder(SPFolder rootFolder, string folderUrl)
        {
            SPFolder folder = rootFolder;

            try
            {
                // Leading, trailing or doubled slashes produce empty segments, and each one is
                // still looked up or added.
                string[] folders = folderUrl.Split("/".ToCharArray());
                foreach (String name in folders)
                {
                    SPFolder innerFolder = null;
                    // Only '&' is replaced; other characters pass through unchanged. For example,
                    // "a&b/c" ensures the folders "a_b" and then "c".
                    String saneName = name.Replace('&', '_');
                    try
                    {
                        // The indexer throws when the subfolder is missing, so the catch below is
                        // what creates it. Lookup and creation both use the sanitized name, so a
                        // second call finds the folder the first one created.
                        innerFolder = folder.SubFolders[saneName];
                    }
                    catch (Exception)
                    {
                        innerFolder = folder.SubFolders.Add(saneName);
                    }
                    folder = innerFolder;
                }
            }
            catch (Exception ex)
            {
                // The message reports the deepest folder reached before the failure, not the root,
                // since folder is advanced on each step.
                throw new ApplicationException(string.Format("Folder '{0}' could not be created in folder {1}.", folderUrl, folder.ServerRelativeUrl), ex);
            }

            return folder;
        }

        /// <summary>
        /// Gets the folder URL after accounting for relative urls.
        /// </summary>
        /// <param name="web">The SPWeb for the URL you are trying to reference.</param>
        /// <param name="list">The SPList for the URL you are trying to reference.</param>
        /// <param name="prefixedUrl">The URL you wish to get the corrected reference for.</param>
        /// <returns>A string containing a resolved URL.</returns>
        public static string ResolveFolderUrl(SPWeb web, SPList list, String prefixedUrl)
        {
            // Null, empty and single-character values are returned unchanged, including a bare
            // "~".
            if (prefixedUrl == null || prefixedUrl.Length <= 1)
            {
                return prefixedUrl;
            }

            if (prefixedUrl[0] == '~')
            {
                StringBuilder sb = new StringBuilder(prefixedUrl.Length);
                Int32 index = -1;

                if (prefixedUrl.StartsWith(SPUtility.WebRelativeUrlPrefix, true, System.Globalization.CultureInfo.InvariantCulture))
                {
                    sb.Append(web.ServerRelativeUrl);
                    index = SPUtility.WebRelativeUrlPrefix.Length;
                }
                else if (prefixedUrl.StartsWith(SPUtility.SiteRelativeUrlPrefix, true, System.Globalization.CultureInfo.InvariantCulture))
                {
                    sb.Append(web.Site.ServerRelativeUrl);
                    index = SPUtility.SiteRelativeUrlPrefix.Length;
                }
                else if (prefixedUrl.StartsWith("~list/", true, System.Globalization.CultureInfo.InvariantCulture))
                {
                    // For example, root folder "/sites/a/Docs" and "~list/sub" give
                    // "/sites/a/Docs/sub".
                    sb.Append(list.RootFolder.ServerRelativeUrl);
                    index = "~list/".Length;
                }

                // A root URL such as "/" already ends in a slash, so a slash is appended only when
                // needed, which avoids "//".
                if (sb.Length == 0 || sb[sb.Length - 1] != '/')
                {
                    sb.Append('/');
                }

                sb.Append(prefixedUrl.Substring(index));

                return sb.ToString();
            }
            else if (prefixedUrl[0] != '/')
            {
                StringBuilder sb = new StringBuilder(prefixedUrl.Length);
                sb.Append(list.RootFolder.ServerRelativeUrl);
                if (sb.Length == 0 || sb[sb.Length - 1] != '/')
                {
                    sb.Append('/');
                }

                sb.Append(prefixedUrl);
                return sb.ToString();
            }

            return prefixedUrl;
        }

        #endregion

        #region Creating unique file names

        /// <summary>
        /// Ensures that the name of a folder is safe (removes unsupported characters).
        /// </summary>
        /// <param name="inputName">The name of the folder to evaluate.</param>
        /// <returns>A string that is a safe folder name.</returns>
        public static string EnsureSafeFoldername(string inputName)
        {
            return EnsureSafeFoldername(inputName, null);
        }

        /// <summary>
        /// Ensures that the name of a folder is safe (removes unsupported characters) and replaces it with an optionally given replacement char.
        /// </summary>
        /// <param name="inputName">String to ensure safe folder.</param>
        /// <param name="replacementChar">Character to replace unsafe characters with.</param>
        /// <returns>A string that is a safe folder name.</returns>
        public static string EnsureSafeFoldername(string inputName, char? replacementChar)
        {
            // A null replacementChar drops illegal characters entirely, so the result can be
            // shorter than the input, or empty.
            int length = inputName.Length;
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < length; i++)
            {
                char c = inputName[i];
                if (SPUrlUtility.IsLegalCharInUrl(c))
                {
                    // The character is valid, keep it
                    sb.Append(c);
                }
                else if (replacementChar != null)
                {
                    // The character is invalid, replace it
                    sb.Append(replacementChar.Value);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Creates unique file name.
        /// </summary>
        /// <param name="folder">Folder to validate the file name against.</param>
        /// <param name="fileName">File name that we'd like to save as.</param>
        /// <param name="fCheckExistance">Identifies whether or not to perform an extra pass to make sure.</param>
        /// <returns>String that contains unique file name.</returns>
        public static string CreateUniqueFileName(SPFolder folder, string fileName, bool fCheckExistance)
        {
            string extension = Path.GetExtension(fileName);
            string basename = Path.GetFileNameWithoutExtension(fileName);

            // When fCheckExistance is false, a random suffix is always appended without checking
            // the folder.
            if (fCheckExistance && (!ExistsFileInFolder(folder, fileName)))
            {
                return fileName;
            }

            string uniqueExtension = UniqueExtension.GetUniqueExtension();
            // The result is kept to at most 128 characters. With ".docx" (5) and a suffix of 7,
            // the base name is cut to 116, giving 116 + 7 + 5 = 128.
            basename = StringUtility.Limit(basename, 128 - UniqueExtension.Length - extension.Length);
            
            string newFilename = basename + uniqueExtension + extension;

            if (fCheckExistance)
            {
                bool found = false;
                // The first candidate plus up to 9 regenerated ones are checked, ten existence
                // checks in all.
                for (int i = 0; i < MaxIterationsForUniqueFilename && !found; i++)
                {
                    if (!ExistsFileInFolder(folder, newFilename))
                    {
                        found = true;
                    }
                    else
                    {
                        uniqueExtension = UniqueExtension.GetUniqueExtension();
                        newFilename = basename + uniqueExtension + extension;
                    }
                }

                if (!found)
                {
                    if (s_log.IsWarnEnabled)
                    {
                        s_log.Warn(string.Format("Unable to find unique filename. Maximum iterations ({0}) reached.", MaxIterationsForUniqueFilename));
                    }
                    // Callers receive null, not a name, when every attempt collides.
                    return null;
                }
            }           
            
            return newFilename;
        }

        private static bool ExistsFileInFolder(SPFolder folder, string fileName)
        {
            // folder.Url is relative to the web, which matches GetFile on ParentWeb.
            string fileUrl = SPUtility.ConcatUrls(folder.Url, fileName);

            // Any exception while resolving the file counts as "does not exist", which lets a name
            // be proposed rather than failing.
            try
            {
                SPFile file = folder.ParentWeb.GetFile(fileUrl);
                if (file != null)
                    return file.Exists;
            }
            catch (Exception) { }

            return false;
        }

        /// <summary>
        /// Helper class for creating unique names.
        /// </summary>        
        private static class UniqueExtension
        {
            /// <summary>
            /// The seed comes from the clock's ticks, so instances created at different moments
            /// produce different sequences.
            /// </summary>
            private static Random rand = new Random(unchecked((int)DateTime.Now.Ticks));

            // Number of digits in the extension,
            // Should be enough so that the risk
            // of collision is low
            private static int cchDigits = 6;
            private static string Separator = "_";

            /// <summary>
            /// This must equal the length GetUniqueExtension returns (1 + 6 = 7), because
            /// CreateUniqueFileName uses it to size the base name.
            /// </summary>
            public static int Length
            {
                get
                {
                    return cchDigits + Separator.Length;
                }
            }

            /// <summary>
            /// Gets the unique extension character by character
            /// </summary>
            /// <returns>Unique alphanumeric string</returns>
            public static string GetUniqueExtension()
            {
                StringBuilder sb = new StringBuilder(Separator);

                for (int i = 0; i < cchDigits; i++)
                {
                    // Generate a random digit/letter and append to extension
                    uint digit = (uint)rand.Next(36);
                    // Values 0-9 become digits and 10-35 become 'A'-'Z', giving 36^6 =
                    // 2,176,782,336 possible suffixes.
                    if (digit < 10)
                        sb.Append(digit);
                    else
                        sb.Append((char)(unchecked((uint)'A') + (digit - 10)));
                }

                string ext = sb.ToString();
                if (s_log.IsDebugEnabled)
                {
                    s_log.Debug(string.Format("Generated unique extension {0}", ext));
                }

                return ext;
            }
        }
        #endregion
    }
}
