/*
 * Reads a setup definition from a ZIP archive fetched as a whole into memory by ContentDownloader.
 * The archive is extracted into the temp folder managed by PackageSetupDefinitionReader, and the
 * extracted folder is handed to SetupProvisioner.Read. Disposing the reader deletes that folder.
 */
using System;

using System.IO;
using BrineRia.Common.Utils;
using System.Web;
using Microsoft.SharePoint;

using System.IO.Compression;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Engine
{
    /// <summary>
    /// Chosen by SetupDefinitionReaderFactory for GalleryType.Download and for any unlisted gallery
    /// type.
    /// </summary>
    internal sealed class DownloadZipSetupDefinitionReader : PackageSetupDefinitionReader
    {
        private string path;

        private static ILog s_log = LogFactory.GetLogger(typeof(DownloadZipSetupDefinitionReader));

        internal DownloadZipSetupDefinitionReader(string path)
            : this(null, path)
        {
        }

        internal DownloadZipSetupDefinitionReader(SetupEnvironment env, string path)
            : base(env)
        {
            this.path = path;
        }

        public override SetupDefinition Read()
        {
            string path = this.path;

            if (s_log.IsDebugEnabled)
            {
                s_log.Debug(String.Format("Begin to read definition from the ZIP file '{0}'", path));
            }

            try
            {
                // The temp folder is created on first use and reused by later calls on this
                // instance, so a second Read extracts into the same folder.
                string tempPath = GetTempPath();
                // The whole archive is loaded into a byte array before extraction, so memory use
                // grows with the archive size.
                byte[] content = ContentDownloader.GetExternalContent(path);
                using (Stream stream = new MemoryStream(content))
                {
                    ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read);
                    archive.ExtractToDirectory(tempPath);
                }

                if (s_log.IsDebugEnabled)
                {
                    s_log.Debug(String.Format("Read definition from extracted ZIP in '{0}'", tempPath));
                }
                // The extracted folder root, not a file inside it, is passed on.
                return SetupProvisioner.Read(tempPath, Environment);
            }
            catch (Exception ex)
            {
                if (s_log.IsErrorEnabled)
                {
                    s_log.Error(String.Format("Failed to read definition from the file '{0}'", path), ex);
                }
                // Every failure, whether download, extraction or parsing, becomes an
                // ApplicationException carrying only the path. The cause appears only in the error
                // log.
                throw new ApplicationException(String.Format("Setup definition file '{0}' invalid.", path));
            }
        }

        /// <summary>
        /// Adds nothing of its own. The base class deletes the extracted temp folder.
        /// </summary>
        protected override void Cleanup()
        {
            base.Cleanup();
        }

    }
}
