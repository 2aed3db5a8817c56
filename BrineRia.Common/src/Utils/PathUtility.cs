using System;
using System.IO;

namespace BrineRia.Common.Utils
{
    /// <summary>
    /// Static path helpers; the private constructor keeps the class from being instantiated.
    /// </summary>
    public sealed class PathUtility
    {
        private PathUtility()
        {
        }

        public static string GetDirectoryName(string path)
        {
            // File.Exists is false for a directory or a missing path, so both give their own last
            // segment; a file gives its parent's name.
            bool isFile = File.Exists(path);
            DirectoryInfo directory = new DirectoryInfo(path);
            if (isFile)
            {
                directory = directory.Parent;
            }
            return directory.Name;
        }

        public static string GetParentDirectoryPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return String.Empty;
            }
            // Only '\' counts as a separator: "c:\a\b" gives "c:\a"; a path with only '/' or no
            // separator gives an empty string.
            int end = path.LastIndexOf("\\");
            return end < 0 ? String.Empty : path.Substring(0, end);
        }

        public static string ResolvePath(string path)
        {
            // A null base makes a relative path full, against the current directory.
            return ResolvePath(path, (string)null);
        }

        public static string ResolvePath(string path, bool makeFullPath)
        {
            // An empty base leaves a relative path as it is; null makes it full.
            return ResolvePath(path, makeFullPath ? null : string.Empty);
        }

        /// <remarks>
        /// Accepts following prefixes:
        /// <list>
        /// <item>%APPLICATION%</item> of the application (configuration) file
        /// <item>%APPDATA%</item> Application Data
        /// <item>%LOCALAPPDATA%</item> Local Application Data
        /// <item>%COMMONAPPLICATIONDATA%</item> Common Application Data
        /// <item>%TEMP%</item> Path to temp folder
        /// <item>%PROGRAMFILES%</item> Program Files folder
        /// <item>%COMMONPROGRAMFILES%</item> Common Program Files folder
        /// </list>
        /// </remarks>
        public static string ResolvePath(string path, string basePath)
        {
            if (path == null)
            {
                return null;
            }
            string resolvedPath = path;
            if (path.StartsWith("~"))
            {
                // '~' is mapped by the web server while a request is running; otherwise the first
                // two characters are dropped, so "~/data" becomes the application directory
                // combined with "data".
                System.Web.HttpContext currentContext = System.Web.HttpContext.Current;
                if (currentContext != null)
                    return currentContext.Server.MapPath(path);
                else
                {
                    // User does not want to make path be mapped but supplied '~' prefix is now invalid so just remove it.
                    if (path.Length > 2)
                        resolvedPath = Path.Combine(ApplicationDirectory, path.Substring(2));
                    else
                        resolvedPath = ApplicationDirectory;
                }
            }
            else if (path.StartsWith("%"))
            {
                int pathEnd = path.IndexOf('%', 1);
                // pathEnd below 2 rejects both a missing closing '%' (IndexOf gives -1) and an
                // empty key "%%".
                if (pathEnd < 2)
                {
                    throw new ArgumentException("Invalid path syntax (missing %)", "path");
                }
                string key = path.Substring(1, pathEnd - 1);

                string prefix = GetPathForKey(key);

                if (path.Length > pathEnd + 1)
                {
                    // pathEnd + 2 skips the closing '%' and the separator after it: "%TEMP%\logs"
                    // gives the temp path combined with "logs".
                    resolvedPath = Path.Combine(prefix, path.Substring(pathEnd + 2));
                }
                else
                {
                    resolvedPath = prefix;
                }
            }
            else if (!Path.IsPathRooted(resolvedPath))
            {
                // Rooted paths fall through unchanged. A non-null base is combined without
                // normalizing; only the null case resolves to a full path.
                if (basePath != null)
                {
                    if (basePath.Length > 0)
                    {
                        resolvedPath = Path.Combine(basePath, resolvedPath);
                    }
                }
                else
                {
                    resolvedPath = Path.GetFullPath(path);
                }
            }

            return resolvedPath;
        }

        internal static string GetPathForKey(string key)
        {
            string prefix = null;
            // Keys match in any case; APPDATA and LOCALAPPDATA also accept their long forms. An
            // unknown key throws ArgumentException.
            switch (key.ToUpperInvariant())
            {
                case "TEMP":
                    prefix = Path.GetTempPath();
                    break;
                case "APPLICATION":
                    prefix = ApplicationDirectory;
                    break;
                case "PROGRAMFILES":
                    prefix = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    break;
                case "COMMONPROGRAMFILES":
                    prefix = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                    break;
                case "APPDATA":
                case "APPLICATIONDATA":
                    prefix = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    break;
                case "COMMONAPPLICATIONDATA":
                    prefix = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    break;
                case "LOCALAPPDATA":
                case "LOCALAPPLICATIONDATA":
                    prefix = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    break;
                default:
                    throw new ArgumentException(string.Format("Invalid path syntax (%{0}% is unknown prefix) ", key), "key");
            }
            return prefix;
        }

        /// <summary>
        /// Returns a relative path from one path to another.
        /// </summary>
        /// <param name="pcFrom">The source path the result should be relative to.</param>
        /// <param name="pcTo">The destination path.</param>
        /// <returns>The relative path or <see langword="null"/> if the paths don't share the same root.</returns>
        /// <example>GetRelativePath(@"c:\a\b\", @"c:\a\c\d") returns the string "..\c\d".</example>
        public static string GetRelativePath(string pcFrom, string pcTo)
        {
            //Dummy value for nullReference issue with Path class clipped below in 'IF' statement
            string relativePath = null;

            //Clean up parameters in case they need it
            string pcF = (pcFrom == null?"":pcFrom.Trim());
            string pcT = (pcTo == null?"":pcTo.Trim());

            //Test for valid (non-zero length) + if paths match
            if (pcF.Length > 0 && pcT.Length > 0 && Path.GetPathRoot(pcF.ToUpper()).Equals(Path.GetPathRoot(pcT.ToUpper())))
            {
                // Reached only when both paths are non-empty and their roots match
                // case-insensitively, e.g. "c:\" and "C:\".
                char[] aSeperator = new char[] { '\\', '/' };

                //If the .DirectoryName degrades to no-slashes, GetPathRoot will catch it
                string sFromDir = (Path.GetDirectoryName(pcF) == null? Path.GetPathRoot(pcF.ToUpper()):Path.GetDirectoryName(pcF));
                string sToDir = (Path.GetDirectoryName(pcT) == null? Path.GetPathRoot(pcT.ToUpper()):Path.GetDirectoryName(pcT));

                //Pick up file if Path is not a directory, get anything past the last slash if it's there
                string sToFileName = (Directory.Exists(pcT) || Path.GetFileName(pcT) == null?"":Path.GetFileName(pcT));

                //Break the paths up so we can search
                string[] psaFromDirSections = sFromDir.Split(aSeperator);
                string[] psaToDirSections = sToDir.Split(aSeperator);

                //Array lengths (getting one directory deeper than the last common path)
                int lFromDirSections = psaFromDirSections.Length;
                int lToDirSections = psaToDirSections.Length;

                //Working variables
                int lCheckLngth = 0;
                int x = 0;

                //Check the path one directory deep at a time and bail at the point they are different
                while (lToDirSections > 0 && lCheckLngth < lToDirSections)
                {
                    // Sections compare case-insensitively; x < lFromDirSections stops the match
                    // when From is the shorter path.
                    if (x < lFromDirSections && psaFromDirSections[x].ToUpper().Equals(psaToDirSections[x].ToUpper()))
                    {
                        lCheckLngth++;
                        x++;
                    }
                    else break;
                }

                //Build out 'parent directory' path.  Doing if from here means it will default to building use the 'To' path if they match
                string sTempToTail = "";

                //Get outstanding path sections of 'To' path
                for(x=lCheckLngth;x<lToDirSections;x++)
                {
                    // An empty section, e.g. from a doubled separator, ends the tail early.
                    if (psaToDirSections[x].Length > 0)
                        sTempToTail = sTempToTail + psaToDirSections[x] + "\\";
                    else
                        break;
                }

                //Get the number of directories away from the common ground there are
                int iTrv = System.Math.Abs(lFromDirSections - lCheckLngth);

                //Build the path by the number of directories known to be above the from 'common ground'
                //Confirms having a trailing character on ths From Directory before applying any additional '../' prefixes
                if (iTrv>0 && psaFromDirSections[lFromDirSections-1].Length > 0)
                {
                    // No '..' is added when From is a root: "C:\" splits into "C:" and an empty
                    // last section, which is no directory to leave. E.g. c:\a\b\ to c:\a\c\d:
                    // sections c:,a,b and c:,a,c share 2, so one '..' precedes "c\" and the file
                    // name d.
                    while(iTrv>0)
                    {
                        --iTrv;
                        sTempToTail = @"..\" + sTempToTail;
                    }
                }

                //Pickup the filename from the original 'To' to finish the path
                relativePath = sTempToTail + sToFileName;
            }
            //Return the value
            return relativePath;

        }

        /// <summary>
        /// Returns a relative directory path from one path to another.
        /// </summary>
        /// <param name="pcFrom">The source path the result should be relative to. This path is always considered to be a directory.</param>
        /// <param name="pcTo">The destination directory.</param>
        /// <returns>The relative path or <see langword="null"/> if the paths don't share the same root.</returns>
        /// <example>GetRelativeDirectoryPath(@"c:\a\b\", @"c:\a\c\d") returns the string "..\c\d".</example>
        public static string GetRelativeDirectoryPath(string pcFrom, string pcTo)
        {
            //Dummy value for nullReference issue with Path class clipped below in 'IF' statement
            string relativePath = null;

            //Clean up parameters in case they need it
            string pcF = (pcFrom == null ? "" : pcFrom.Trim());
            string pcT = (pcTo == null ? "" : pcTo.Trim());

            //Test for valid (non-zero length) + if paths match
            if (pcF.Length > 0 && pcT.Length > 0 && Path.GetPathRoot(pcF.ToUpper()).Equals(Path.GetPathRoot(pcT.ToUpper())))
            {
                char[] aSeperator = new char[] { '\\', '/' };

                string sFromDir = pcF;
                string sToDir = pcT;

                //Break the paths up so we can search
                string[] psaFromDirSections = sFromDir.Split(aSeperator, StringSplitOptions.RemoveEmptyEntries);
                // RemoveEmptyEntries makes trailing and doubled separators irrelevant: "c:\a\b\"
                // and "c:\a\b" split alike, and the last From section is never empty.
                string[] psaToDirSections = sToDir.Split(aSeperator, StringSplitOptions.RemoveEmptyEntries);

                //Array lengths (getting one directory deeper than the last common path)
                int lFromDirSections = psaFromDirSections.Length;
                int lToDirSections = psaToDirSections.Length;

                //Working variables
                int lCheckLngth = 0;
                int x = 0;

                //Check the path one directory deep at a time and bail at the point they are different
                while (lToDirSections > 0 && lCheckLngth < lToDirSections)
                {
                    if (x < lFromDirSections && psaFromDirSections[x].ToUpper().Equals(psaToDirSections[x].ToUpper()))
                    {
                        lCheckLngth++;
                        x++;
                    }
                    else break;
                }

                //Build out 'parent directory' path.  Doing if from here means it will default to building use the 'To' path if they match
                string sTempToTail = "";

                //Get outstanding path sections of 'To' path
                for (x = lCheckLngth; x < lToDirSections; x++)
                {
                    if (psaToDirSections[x].Length > 0)
                    {
                        // Sections are joined with '\' and no trailing separator, unlike
                        // GetRelativePath.
                        if (sTempToTail.Length > 0)
                            sTempToTail += "\\";
                        sTempToTail += psaToDirSections[x];
                    }
                    else
                        break;
                }

                //Get the number of directories away from the common ground there are
                int iTrv = System.Math.Abs(lFromDirSections - lCheckLngth);

                //Build the path by the number of directories known to be above the from 'common ground'
                //Confirms having a trailing character on ths From Directory before applying any additional '../' prefixes
                if (iTrv > 0 && psaFromDirSections[lFromDirSections - 1].Length > 0)
                {
                    while (iTrv > 0)
                    {
                        --iTrv;
                        // E.g. c:\a\b\ to c:\a\c\d shares c: and a, leaving the tail "c\d" and one
                        // level up, giving "..\c\d"; c:\a\b to c:\a gives "..".
                        if (sTempToTail.Length > 0)
                            sTempToTail = @"..\" + sTempToTail;
                        else
                            sTempToTail = @"..";
                    }
                }

                //Return the value
                relativePath = string.IsNullOrEmpty(sTempToTail)?".":sTempToTail;
            }

            // Equal paths give "." rather than an empty string; differing roots or empty input
            // give null.
            return relativePath;
        }


        /// <summary>
        /// Make sure that <paramref name="path"/> point to a local directory
        /// and create one if not exists.
        /// </summary>
        /// <returns><see langword="true"/> if directory was created.</returns>
        public static bool EnsureLocalDirectory(string path)
        {
            // false when the directory already exists; CreateDirectory also creates missing
            // parents, and throws if a file has that path.
            if (Directory.Exists(path))
            {
                return false;
            }
            Directory.CreateDirectory(path);
            return true;
        }

        /// <summary>
        /// The directory of the application (configuration) file. (Read-only)
        /// </summary>
        /// <remarks>
        /// This is mainly useful in desktop applications where relative paths are calculated against the <see cref="AppDomainSetup.ApplicationBase"/>.
        /// </remarks>
        public static string ApplicationDirectory
        {
            // The base of the current AppDomain, not the working directory that Path.GetFullPath
            // uses.
            get { return AppDomain.CurrentDomain.SetupInformation.ApplicationBase; }
        }
    }
}
