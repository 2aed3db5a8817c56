/*
 * Reads a setup definition from a file stored in a SharePoint web. A file whose extension is .xml
 * is parsed straight from its binary stream. Any other file is unpacked as a zip archive into the
 * directory that GetTempPath returns, and the definition is read from there. The SharePoint
 * context is either passed in by the caller or opened from the definition path. Cleanup disposes
 * the context only when this reader opened it itself. Any failure while reading is logged with its
 * cause and rethrown as a general exception that names the path.
 */
using System;
using System.IO;
using System.IO.Compression;

using Microsoft.SharePoint;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Provisioning.Engine
{
    #region SharePointFileSetupDefinitionReader

    internal sealed class SharePointFileSetupDefinitionReader : PackageSetupDefinitionReader
    {
        /// <summary>
        /// Disposed in Cleanup only when spctxCleanup is set, so a context passed in by the caller
        /// stays open for the caller to dispose.
        /// </summary>
        SharePointContext spctx;
        bool spctxCleanup;

        string path;

        /// <summary>
        /// Passes a null environment on to the three-argument constructor, which hands it to the
        /// base class.
        /// </summary>
        internal SharePointFileSetupDefinitionReader(SharePointContext spctx, string path)
            : this(null, spctx, path)
        {
        }

        /// <summary>
        /// The context is opened from the definition path itself, so that path must locate the web
        /// for SharePointContext.Open and then the file for GetFile. The flag makes Cleanup dispose
        /// this context.
        /// </summary>
        internal SharePointFileSetupDefinitionReader(SetupEnvironment env, string path)
            : base(env)
        {
            this.spctx = SharePointContext.Open(path);
            this.spctxCleanup = true;
            this.path = path;
        }

        internal SharePointFileSetupDefinitionReader(SetupEnvironment env, SharePointContext spctx, string path)
            : base(env)
        {
            this.spctx = spctx;
            this.path = path;
        }

        public override SetupDefinition Read()
        {
            string definitionPath = this.path;

            if (s_log.IsErrorEnabled)
            {
                s_log.Error(string.Format(
                    "Begin to read definition from the file '{0}'",
                    definitionPath));
            }

            try
            {
                // GetFile returns an object even for a missing file, so Exists is checked. The
                // FileNotFoundException is caught below and replaced by the invalid-definition
                // exception, leaving the cause only in the error log.
                SPFile definitionFile = this.spctx.Web.GetFile(definitionPath);
                if (!definitionFile.Exists)
                {
                    throw new FileNotFoundException(
                        string.Format("The definition file does not exist at '{0}'.",
                        definitionFile.ServerRelativeUrl));
                }

                SetupDefinition def;

                // Only the extension decides the format: 'Setups/demo.XML' and 'demo.xml' are
                // parsed as XML, while 'demo.zip' or a name with no extension is opened as a zip
                // archive.
                string fileExtension = Path.GetExtension(definitionPath);
                if (string.Equals(fileExtension, ".XML", StringComparison.OrdinalIgnoreCase))
                {
                    using (Stream s = definitionFile.OpenBinaryStream())
                    {
                        def = SetupProvisioner.Read(s, this.Environment);
                    }
                }
                else
                {
                    string tmpPath = this.GetTempPath();
                    using (Stream s = definitionFile.OpenBinaryStream())
                    {
                        ZipArchive z = new ZipArchive(s, ZipArchiveMode.Read);
                        // ExtractToDirectory throws IOException if an entry would overwrite an
                        // existing file. The stream is closed before the definition is read from
                        // the extracted directory.
                        z.ExtractToDirectory(tmpPath);
                    }

                    s_log.Debug(string.Format(
                        "Begin to read definition from the file '{0}'",
                        tmpPath));

                    def = SetupProvisioner.Read(tmpPath, this.Environment);
                }

                return def;

            }
            catch (Exception ex)
            {
                if (s_log.IsErrorEnabled)
                {
                    s_log.Error(string.Format(
                        "Failed to read definition from the file '{0}'",
                        definitionPath), ex);
                }

                throw new Exception(string.Format(
                    "Setup definition file '{0}' invalid.",
                    definitionPath));
            }
        }

        /// <summary>
        /// Disposes the SharePoint context only when the path constructor opened it, then lets the
        /// base class clean up.
        /// </summary>
        protected override void Cleanup()
        {
            if (this.spctx != null && this.spctxCleanup)
            {
                this.spctx.Dispose();
            }

            base.Cleanup();
        }

        private static ILog s_log = LogFactory.GetLogger(typeof(SharePointFileSetupDefinitionReader));
    }

    #endregion
}
