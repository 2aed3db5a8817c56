/*
 * Copies and deletes files and folders listed in an XML document into SharePoint setup paths or
 * into a web application's IIS virtual directories. A constructor loads that document, either from
 * a path or from a feature definition, and stores it with the source root and the default
 * overwrite flag. The public CopyFiles and RemoveFiles read the root element's "root" and "zone"
 * attributes and pick one destination: none, each IIS zone, or one named zone. They then walk the
 * child elements, where "file" elements handle a single file and any other element name treats src
 * as a directory tree. A failing element is logged and skipped, and the per-element counts are
 * summed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using BrineRia.Common.Logging;
using BrineRia.Common.Utils;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace BrineRia.SharePointExtensions
{
    /// <summary>
    /// A helper class for features to copy and remove data such as files, xml or similar.
    /// </summary>
    internal sealed class SetupFileCopy
    {
        /// <summary>
        /// One logger shared by all instances; every log call is guarded by the matching
        /// Is...Enabled check.
        /// </summary>
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(SetupFileCopy));

        /// <summary>
        /// Source root used only when the root element has no "root" attribute; if it is also
        /// empty, the folder holding the XML file is used instead.
        /// </summary>
        private string m_setupPath;
        private string m_xmlPath;
        /// <summary>
        /// Default overwrite flag for copies; an "overwrite" attribute on an element replaces it
        /// for that element only.
        /// </summary>
        private bool m_overwrite = false;
        /// <summary>
        /// Stays null when the path constructor finds no file, and CopyFiles and RemoveFiles then
        /// return -2.
        /// </summary>
        private XmlDocument m_xmldoc = null;

        /// <summary>
        /// Initialize filecopy.xml file
        /// </summary>
        internal SetupFileCopy(string xmlFile) : this(xmlFile, null) { }

        /// <summary>
        /// Initialize SetupFileCopy with a filecopy xml and a sourcePath. If the sourcepath is not set,
        /// the xml path will be used.
        /// </summary>
        internal SetupFileCopy(string xmlFile, string sourcePath)
        {
            // An empty string is rejected the same way as null, both with ArgumentNullException.
            if (string.IsNullOrEmpty(xmlFile))
            {
                throw new ArgumentNullException("xmlFile", "Missing XML File for Copy");
            }
            m_setupPath = sourcePath;
            // A rooted xmlFile is used as is; a relative one is combined with the SharePoint setup
            // root from SPUtility.GetGenericSetupPath.
            string xmlPath = BuildFileCopyPath(xmlFile, SPUtility.GetGenericSetupPath(string.Empty));

            // A missing file is not an error here: the object is still built, Exists is false and
            // XmlPath stays null.
            if (!File.Exists(xmlPath))
            {
                if (s_log.IsInfoEnabled)
                    s_log.Info(string.Format("No FileCopy.xml in path {0} found.", xmlPath));
                return;
            }

            // The file exists at this point, but LoadFileCopyFile can still throw
            // ApplicationException if the XML cannot be parsed.
            m_xmldoc = LoadFileCopyFile(xmlPath);
            m_xmlPath = xmlPath;
        }

        /// <summary>
        /// Constructor for filecopy data from a feature
        /// </summary>
        internal SetupFileCopy(SPFeatureDefinition featureDef)
        {
            // Unlike the path constructor, a missing definition file throws from LoadFileCopyFile,
            // so a successfully built instance always has a document.
            Init(featureDef);
        }

        private void Init(SPFeatureDefinition featureDef)
        {
            string xmlPath = SetupFileCopyHelper.GetCopyDefinitionPath(featureDef);
            m_xmldoc = LoadFileCopyFile(xmlPath);
            m_setupPath = SetupFileCopyHelper.GetCopySourcePath(featureDef);
            // The overwrite default comes from the feature, and the source path may be empty,
            // which falls back to the XML file's folder in GetSourceRoot.
            m_overwrite = SetupFileCopyHelper.GetCopyOverwrite(featureDef);
            m_xmlPath = xmlPath;
        }

        /// <summary>
        /// Gets a value indicating wether the underlying data exists or not
        /// This method checks whether or not the constructor has found a Filecopy
        /// XML data
        /// </summary>
        public bool Exists
        {
            get { return m_xmldoc != null; }
        }

        public bool Overwrite
        {
            get { return m_overwrite; }
            set { m_overwrite = value; }
        }
        /// <summary>
        /// Null when the path constructor found no XML file.
        /// </summary>
        internal string XmlPath
        {
            get { return m_xmlPath; }
        }

        /// <summary>
        /// Copies the files based on the file copy data. 
        /// If no file copy data was loaded, the method returns -2.
        /// </summary>
        /// <returns>The method returns the number of copied files</returns>
        public int CopyFiles(SPWebApplication webapp)
        {
            // -2 means no document was loaded at all; -1 below means the document has no root
            // element.
            if (m_xmldoc == null)
            {
                return -2;
            }

            XmlElement files = m_xmldoc.DocumentElement;
            if (files == null)
            {
                return -1;
            }


            // The source root is resolved once and shared by every zone processed below.
            string sourceRoot = GetSourceRoot(files);
            string destinationZone = GetDestinationZone(files);

            int copied = 0;
            // With no zone or no web application, the destination root is null, so entries whose
            // dest starts with %wwwroot% are skipped (GetDestination returns null) and only other
            // destinations are copied.
            if (string.IsNullOrEmpty(destinationZone) || webapp == null)
            {
                if (s_log.IsDebugEnabled)
                    s_log.Debug(string.Format("Copying files from path {0} (no zone)", sourceRoot, destinationZone));
                copied += CopyFiles(files, null, sourceRoot);
            }
            else if (destinationZone.Equals("ALL", StringComparison.InvariantCultureIgnoreCase))
            {
                if (s_log.IsDebugEnabled)
                    s_log.Debug(string.Format("Copying files from path {0} (all zones)", sourceRoot, destinationZone));

                // Each configured IIS zone gets its own copy, and counts add up: for example, 3
                // files and 2 zones give 6.
                foreach (SPUrlZone zone in webapp.IisSettings.Keys)
                {
                    SPIisSettings iisSettings = webapp.IisSettings[zone];
                    string dest = iisSettings.Path.FullName;
                    copied += CopyFiles(files, dest, sourceRoot);
                }
            }
            else
            {
                if (s_log.IsDebugEnabled)
                    s_log.Debug(string.Format("Copying files from path {0} (zone: {1})", sourceRoot, destinationZone));
                // The zone name is matched case-insensitively; an unknown name makes Enum.Parse
                // throw, and that exception is not caught here but reaches the caller.
                SPUrlZone zone = (SPUrlZone)Enum.Parse(typeof(SPUrlZone), destinationZone, true);
                SPIisSettings iisSettings = webapp.GetIisSettingsWithFallback(zone);
                string dest = iisSettings.Path.FullName;

                copied += CopyFiles(files, dest, sourceRoot);
            }

            if (s_log.IsInfoEnabled)
                s_log.Info(string.Format("Copied {0} files from path {1}", copied, sourceRoot));

            return copied;
        }

        /// <summary>
        /// Chooses destinations exactly as CopyFiles does and returns the same -2 and -1 codes, but
        /// writes no log lines of its own.
        /// </summary>
        public int RemoveFiles(SPWebApplication webapp)
        {
            if (m_xmldoc == null)
            {
                return -2;
            }

            XmlElement files = m_xmldoc.DocumentElement;
            if (files == null)
            {
                return -1;
            }


            string sourceRoot = GetSourceRoot(files);
            string destinationZone = GetDestinationZone(files);

            int removed = 0;

            if (string.IsNullOrEmpty(destinationZone) || webapp == null)
            {
                removed += this.RemoveFiles(files, null, sourceRoot);
            }
            else if (destinationZone.Equals("ALL", StringComparison.InvariantCultureIgnoreCase))
            {
                foreach (SPUrlZone zone in webapp.IisSettings.Keys)
                {
                    SPIisSettings iisSettings = webapp.IisSettings[zone];
                    string dest = iisSettings.Path.FullName;
                    removed += RemoveFiles(files, dest, sourceRoot);
                }
            }
            else
            {
                SPUrlZone zone = (SPUrlZone)Enum.Parse(typeof(SPUrlZone), destinationZone, true);
                SPIisSettings iisSettings = webapp.GetIisSettingsWithFallback(zone);
                string dest = iisSettings.Path.FullName;

                removed += this.RemoveFiles(files, dest, sourceRoot);
            }

            return removed;
        }

        /// <summary>
        /// Removes files from the system (deep delete)
        /// </summary>
        /// <param name="files">The fileBlock to remove</param>
        /// <param name="destPath">The root destination path</param>
        /// <param name="rootPath">The source path root</param>
        private int RemoveFiles(XmlElement files, string destPath, string rootPath)
        {
            int removed = 0;

            // Only element children are processed, so comments and whitespace in the XML are
            // ignored; an exception on one element is logged at error level and the rest still
            // run.
            XmlNodeList nodes = files.ChildNodes;
            foreach (XmlNode node in nodes)
            {
                if (node is XmlElement)
                {
                    try
                    {
                        removed += this.RemoveFileData((XmlElement)node, destPath, rootPath);
                    }
                    catch (Exception ex)
                    {
                        if (s_log.IsErrorEnabled)
                            s_log.Error(string.Format("Error at copy node {0}. Exception : {1}", node.OuterXml, ex.Message));
                    }
                }
            }
            return removed;
        }

        /// <summary>
        /// Removes one file
        /// </summary>
        /// <param name="node">The fileBlock to remove</param>
        /// <param name="destPath">The root destination path</param>
        /// <param name="rootPath">The source path root</param>
        private int RemoveFileData(XmlElement node, string destPath, string rootPath)
        {
            string nodeName = node.LocalName;

            int successfull = 0;
            // Both attributes are required; the exception is caught and logged by the calling
            // loop, which then moves on to the next element.
            if (!node.HasAttribute("src"))
                throw new ApplicationException("Node 'src' in file missing");
            if (!node.HasAttribute("dest"))
                throw new ApplicationException("Node 'dest' in file missing");

            string src = node.Attributes["src"].Value;
            string dest = node.Attributes["dest"].Value;

            bool removeEmpty = false;
            // bool.Parse accepts only "true" or "false" (case-insensitive); any other value throws
            // and the whole element is skipped.
            if (node.HasAttribute("removeempty"))
                removeEmpty = bool.Parse(node.Attributes["removeempty"].Value);

            // The source path matters only for directory entries: the source listing decides which
            // destination files are deleted, and destination files not present in the source are
            // left alone.
            string srcFilePath = Path.Combine(rootPath, src);
            string destFilePath = this.GetDestination(dest, destPath);
            if (destFilePath != null)
            {
                if (nodeName == "file")
                {
                    if (File.Exists(destFilePath))
                        File.Delete(destFilePath);
                    // Counts 1 even when the destination file was already gone.
                    successfull = 1;
                }
                else
                {
                    return this.RemoveFilesRecursive(srcFilePath, destFilePath, removeEmpty);
                }
            }
            return successfull;
        }

        /// <summary>
        /// Removes a folder and all subfolders recursivly
        /// </summary>
        /// <param name="srcFilePath">The absolute root path of the source files</param>
        /// <param name="destFilePath">The absolute root path of the destination files</param>
        /// <param name="removeEmpty">When true, removes the destination folder when no file is inside after with removing the source direcoty files.</param>
        private int RemoveFilesRecursive(string srcFilePath, string destFilePath, bool removeEmpty)
        {
            // The source tree must still exist, because GetDirectories throws on a missing source
            // and that element is then skipped.
            DirectoryInfo srcDir = new DirectoryInfo(srcFilePath);
            DirectoryInfo[] srcSubFolder = srcDir.GetDirectories();
            FileInfo[] srcFiles = srcDir.GetFiles("*.*");

            DirectoryInfo destDir = new DirectoryInfo(destFilePath);
            // A missing destination returns 0 at once, and its subfolders are not visited.
            if (!destDir.Exists)
            {
                return 0;
            }

            int successfull = 0;
            foreach (FileInfo srcFile in srcFiles)
            {
                string destFileName = Path.Combine(destFilePath, srcFile.Name);
                try
                {
                    // File.Delete does not throw for a missing file, so the count reflects source
                    // files matched rather than files actually present.
                    File.Delete(destFileName);
                    successfull++;
                }
                catch (Exception ex)
                {
                    if (s_log.IsWarnEnabled)
                        s_log.Warn(string.Format("Error at remove file {0}. {1}", destFileName, ex.Message), ex);
                }
            }

            // Subfolders are handled after the files, so with removeEmpty the deepest folders are
            // emptied and deleted before their parent checks itself.
            foreach (DirectoryInfo dir in srcSubFolder)
            {
                successfull += this.RemoveFilesRecursive(Path.Combine(srcFilePath, dir.Name), Path.Combine(destFilePath, dir.Name), removeEmpty);
            }

            if (removeEmpty)
            {
                // Refresh makes sure the listing reflects the deletions just made.
                destDir.Refresh();
                // Only files are counted, so a folder that still holds subfolders passes this
                // check and the deletion below then fails.
                FileInfo[] destinationFiles = destDir.GetFiles();
                if (destinationFiles.Length == 0)
                {
                    try
                    {
                        // A non-recursive Delete throws IOException if subfolders remain; that
                        // case is logged as a warning and the folder is kept.
                        destDir.Delete();
                    }
                    catch (System.IO.IOException)
                    {
                        if (s_log.IsWarnEnabled)
                            s_log.Warn(string.Format("Coud not remove non empty directory {0}.", destDir.FullName));
                    }
                }
            }

            return successfull;
        }

        /// <summary>
        /// Copies a all fies and directories from source to destination
        /// </summary>
        /// <param name="files">The copy node</param>
        /// <param name="destPath">The destination path root</param>
        /// <param name="rootPath">The source path root</param>
        private int CopyFiles(XmlElement files, string destPath, string rootPath)
        {
            int copied = 0;
            XmlNodeList nodes = files.ChildNodes;
            // Mirrors RemoveFiles, but failures are logged at warning level.
            foreach (XmlNode node in nodes)
            {
                if (node is XmlElement)
                {
                    try
                    {
                        copied += this.CopyFileData((XmlElement)node, destPath, rootPath);
                    }
                    catch (Exception ex)
                    {
                        if (s_log.IsWarnEnabled)
                            s_log.Warn(string.Format("Error at copy node {0}. Exception : {1}", node.OuterXml, ex.Message));
                    }
                }
            }
            return copied;
        }

        /// <summary>
        /// Copies one node / file from source to destination
        /// </summary>
        /// <param name="node">The node to copy</param>
        /// <param name="destPath">The destination root path</param>
        /// <param name="rootPath">The source root path</param>
        private int CopyFileData(XmlElement node, string destPath, string rootPath)
        {
            string nodeName = node.LocalName;
            bool isFile = nodeName == "file";
            if (!node.HasAttribute("src"))
                throw new ApplicationException("Node 'src' in file missing");
            if (!node.HasAttribute("dest"))
                throw new ApplicationException("Node 'dest' in file missing");

            string src = node.Attributes["src"].Value;
            string dest = node.Attributes["dest"].Value;

            bool overwrite = m_overwrite;
            if (node.HasAttribute("overwrite"))
                overwrite = bool.Parse(node.Attributes["overwrite"].Value);
            string srcFilePath = Path.Combine(rootPath, src);
            string destFilePath = this.GetDestination(dest, destPath);

            // Null means a %wwwroot% destination with no zone path, so the element is skipped and
            // counted as 0.
            if (destFilePath == null)
            {
                return 0;
            }
            if (isFile)
            {
                if (!File.Exists(srcFilePath))
                    throw new ApplicationException(string.Format("File '{0}' doesn't exist", srcFilePath));

                PathUtility.EnsureLocalDirectory(Path.GetDirectoryName(destFilePath));
                // With overwrite false, an existing target makes File.Copy throw, and the element
                // is logged and skipped.
                File.Copy(srcFilePath, destFilePath, overwrite);

                return 1;
            }

            if (!Directory.Exists(srcFilePath))
                throw new ApplicationException(string.Format("Directory '{0}' doesn't exist", srcFilePath));
            // Only the parent is ensured here; CopyFilesRecursive creates the target folder
            // itself.
            PathUtility.EnsureLocalDirectory(Path.GetDirectoryName(destFilePath));

            return this.CopyFilesRecursive(srcFilePath, destFilePath, overwrite);
        }

        /// <summary>
        /// Recursively copy a directory and its subdirectories from a source to a destination
        /// </summary>
        /// <param name="srcFilePath">Source</param>
        /// <param name="destFilePath">Destination</param>
        /// <param name="overwrite">Overwrite file flag</param>
        private int CopyFilesRecursive(string srcFilePath, string destFilePath, bool overwrite)
        {
            DirectoryInfo srcDir = new DirectoryInfo(srcFilePath);
            DirectoryInfo[] srcSubFolder = srcDir.GetDirectories();
            FileInfo[] srcFiles = srcDir.GetFiles("*.*");

            DirectoryInfo destDir = new DirectoryInfo(destFilePath);
            if (!destDir.Exists)
            {
                destDir.Create();
            }

            int successfull = 0;
            //Copy files
            foreach (FileInfo srcFile in srcFiles)
            {
                // With overwrite false, an existing file throws here, which ends this whole tree
                // and loses its partial count, because the calling loop only logs the exception.
                srcFile.CopyTo(Path.Combine(destFilePath, srcFile.Name), overwrite);
                successfull++;
            }

            //Recurse in subdirectories
            foreach (DirectoryInfo dir in srcSubFolder)
            {
                // Recursion copies nested folders depth-first, and each level adds its own file
                // count.
                successfull += this.CopyFilesRecursive(Path.Combine(srcFilePath, dir.Name), string.Format("{0}/{1}", destFilePath, dir.Name), overwrite);
            }

            return successfull;
        }

        /// <summary>
        /// Gets a absolute file path for the source root
        /// </summary>
        private string GetSourceRoot(XmlNode files)
        {
            // Precedence: the "root" attribute (resolved by SharePointUtility.ResolvePath), then
            // m_setupPath, then the folder of the loaded XML file.
            string rootPath;
            if (files.Attributes["root"] != null)
            {
                rootPath = SharePointUtility.ResolvePath(files.Attributes["root"].Value);
            }
            else if (!string.IsNullOrEmpty(m_setupPath))
            {
                rootPath = m_setupPath;
            }
            else
            {
                rootPath = Path.GetDirectoryName(this.m_xmlPath);
            }
            return rootPath;
        }

        /// <summary>
        /// Returns the raw attribute text, or null when it is absent; callers treat null and empty
        /// alike as "no zone".
        /// </summary>
        private string GetDestinationZone(XmlNode files)
        {
            string zone;
            if (files.Attributes["zone"] != null)
            {
                zone = files.Attributes["zone"].Value;
            }
            else
            {
                zone = null;
            }
            return zone;
        }

        /// <summary>
        /// Gets the absolute destination path
        /// </summary>
        /// <param name="dest">The destination path from fileCopy</param>
        /// <param name="destPath">The destination root path</param>
        private string GetDestination(string dest, string destPath)
        {
            // For example, dest "%wwwroot%\bin\a.dll" with destPath "C:\site" gives
            // "C:\site\bin\a.dll"; Replace substitutes every occurrence, not only the prefix.
            if (dest.StartsWith("%wwwroot%"))
            {
                if (destPath == null)
                {
                    return null;
                }
                return dest.Replace("%wwwroot%", destPath);
            }
            else
            {
                // Any destination without the %wwwroot% prefix is independent of the zone, so with
                // ALL the same path is written once per zone.
                return SharePointUtility.ResolvePath(dest);
            }
        }

        private string BuildFileCopyPath(string path, string rootPath)
        {
            string xmlPath = null;
            if (Path.IsPathRooted(path))
            {
                xmlPath = path;
            }
            else
            {
                xmlPath = Path.Combine(rootPath, path);
            }
            return xmlPath;
        }

        private XmlDocument LoadFileCopyFile(string xmlpath)
        {
            XmlDocument xmldoc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the file are not fetched
            // during Load.
            xmldoc.XmlResolver = null;
            try
            {
                // Missing or unreadable files surface as FileLoadException, and the outer catch
                // wraps every failure in an ApplicationException.
                if (!File.Exists(xmlpath))
                {
                    string msg = string.Format("FileCopy: filecopy file not found at '{0}'", xmlpath);
                    if (s_log.IsErrorEnabled)
                        s_log.Error(string.Format(msg));
                    throw new FileLoadException(msg);
                }

                try
                {
                    xmldoc.Load(xmlpath);
                }
                catch (Exception)
                {
                    // The parser's own exception is not kept as the inner exception, so the parse
                    // error details are lost.
                    throw new FileLoadException(string.Format("Could not load filecopy file '{0}'", xmlpath));
                }
            }
            catch (Exception error)
            {
                throw new ApplicationException("Exception in LoadFileCopyFile", error);
            }
            return xmldoc;
        }
    }
}
