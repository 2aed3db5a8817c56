/*
 * Chooses a SetupDefinitionReader for a definition location and defines the reader base type. The
 * factory picks local folder, ZIP, SharePoint folder, SharePoint file or download readers from the
 * path shape or from the gallery type. The base class stores the optional SetupEnvironment, and
 * its explicit Dispose calls the overridable Cleanup. Callers therefore dispose readers, usually
 * in a using block, to free temp folders and contexts.
 */
using BrineRia.Common.Logging;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Galleries;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace BrineRia.SharePointExtensions.Provisioning.Engine
{
    /// <summary>
    /// This static class provides a factory to create a setup definition reader from a specific path url.
    /// </summary>
    internal static class SetupDefinitionReaderFactory
    {
        public static SetupDefinitionReader Create(string path)
        {
            return Create(path, null);
        }

        public static SetupDefinitionReader Create(string path, SetupEnvironment environment)
        {
            SetupDefinitionReader reader = null;

            // Directories are checked first, so a folder named "x.zip" still gets the local
            // reader.
            if (IOUtility.IsDirectory(path)) // Local file system folder
            {
                reader = new LocalFileSetupDefinitionReader(environment, path);
            }            
            else
            {
                string ext = Path.GetExtension(path);
                // The extension comparison is case-sensitive, so "PACKAGE.ZIP" is not treated as a
                // ZIP and goes to the local file reader instead.
                if (string.Equals(ext, ".zip", System.StringComparison.InvariantCulture))
                {
                    reader = new ZipSetupDefinitionReader(environment, path);
                }
                else // setup.xml file
                {
                    reader = new LocalFileSetupDefinitionReader(environment, path);
                }
            }

            return reader;
        }
        /// <summary>
        /// Create a setup definition reader for
        /// </summary>
        /// <param name="gType">the type of the gallery items</param>
        /// <param name="url">url to the gallery item</param>
        /// <param name="environment">SetupEnvironment</param>
        internal static SetupDefinitionReader Create(GalleryType gType, string url, SetupEnvironment environment)
        {
            SetupDefinitionReader reader = null;

            // Undefined, File, Directory and DirectoryList all follow the same extension rule as
            // the path overload.
            switch (gType)
            {
                case GalleryType.Undefined:
                case GalleryType.File:
                case GalleryType.Directory:
                case GalleryType.DirectoryList:
                    string ext = Path.GetExtension(url);
                    if (string.Equals(ext, ".zip", System.StringComparison.InvariantCulture))
                    {
                        reader = new ZipSetupDefinitionReader(environment, url);
                    }
                    else
                    {
                        reader = new LocalFileSetupDefinitionReader(environment, url);
                    }
                    break;
                case GalleryType.Site:
                case GalleryType.Server:
                    // A trailing slash selects the SharePoint folder reader. Any other URL, ".zip"
                    // included, goes to the SharePoint file reader.
                    if (url.EndsWith("/"))
                    {
                        // folder
                        reader = new SharePointFolderSetupDefinitionReader(environment, url);
                    }
                    else
                    {
                        // file in folder
                        reader = new SharePointFileSetupDefinitionReader(environment, url);
                    }
                    break;
                case GalleryType.Download:
                default:
                    // Download and any gallery type not listed above always get the download ZIP
                    // reader, whatever the URL extension.
                    reader = new DownloadZipSetupDefinitionReader(environment, url);
                    break;
            }

            return reader;
        }
    }

    public abstract class SetupDefinitionReader : IDisposable
    {
        private static ILog s_log = LogFactory.GetLogger(typeof(SetupDefinitionReader));

        protected SetupDefinitionReader()
        {
        }

        protected SetupDefinitionReader(SetupEnvironment env)
        {
            this.Environment = env;
        }

        /// <summary>
        /// Dispose is implemented explicitly, so it is reached only through IDisposable, as in a
        /// using statement.
        /// </summary>
        void IDisposable.Dispose()
        {
            Cleanup();
        }

        /// <summary>
        /// No-op by default. Overrides release temp folders or SharePoint contexts and should call
        /// the base method.
        /// </summary>
        protected virtual void Cleanup()
        {
        }

        public abstract SetupDefinition Read();

        /// <summary>
        /// Null when the parameterless constructor or a null environment was used. It is passed
        /// unchanged to SetupProvisioner.Read.
        /// </summary>
        protected SetupEnvironment Environment { get; set; }

    }
}
