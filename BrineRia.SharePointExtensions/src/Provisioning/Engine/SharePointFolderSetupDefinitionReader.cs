/*
 * Reads a setup definition stored in a SharePoint folder. It copies the folder tree recursively
 * into the reader's temp folder and then parses the copied Setup.xml. The SharePoint context is
 * either opened by the reader from the path or supplied by the caller, and the reader disposes it
 * only in the first case.
 */
using System;

using BrineRia.Common.Logging;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using System.IO;
using BrineRia.Common.Utils;

namespace BrineRia.SharePointExtensions.Provisioning.Engine
{
    internal sealed class SharePointFolderSetupDefinitionReader : PackageSetupDefinitionReader
    {
        SharePointContext spctx;

        /// <summary>
        /// Ownership flag. It is true only when the constructor opened the context itself, so a
        /// context supplied by the caller is never disposed here.
        /// </summary>
        bool spctxCleanup;

        string path;

        private static ILog s_log = LogFactory.GetLogger(typeof(SetupDefinitionReader));

        /// <summary>
        /// The caller keeps ownership of spctx, and no environment is set.
        /// </summary>
        internal SharePointFolderSetupDefinitionReader(SharePointContext spctx, string path)
            : this(null, spctx, path)
        {
        }
        internal SharePointFolderSetupDefinitionReader(SetupEnvironment env, string path)
            : base(env)
        {
            // Opens a context from the same URL that is later passed to GetFolder.
            spctx = SharePointContext.Open(path);
            spctxCleanup = true;

            this.path = path;
        }
        internal SharePointFolderSetupDefinitionReader(SetupEnvironment env, SharePointContext spctx, string path)
            : base(env)
        {
            this.spctx = spctx;
            this.path = path;
        }


        public override SetupDefinition Read()
        {
            string path = this.path;

            if (s_log.IsDebugEnabled)
            {
                s_log.Debug(String.Format("Begin to read definition from sharepoint folder '{0}'", path));
            }

            try
            {
                SPFolder folder = spctx.Web.GetFolder(path);
                if (!folder.Exists)
                {
                    // Thrown inside the try block, so callers receive it only as the generic
                    // wrapped exception.
                    throw new FileNotFoundException(String.Format("The definition folder does not exist at '{0}'.", folder.ServerRelativeUrl));
                }
                if (s_log.IsDebugEnabled)
                {
                    s_log.Debug(String.Format("Exporting folder '{0}'", folder.ServerRelativeUrl));
                }
                string tempPath = GetTempPath();
                CopyFolder(folder, tempPath);
                // CopyFolder adds a subfolder named after the source folder. For example, a folder
                // named "Base" ends up as <temp>\Base\Setup.xml, and the file name is expected
                // with exactly that name.
                string setupXmlPath = Path.Combine(tempPath, folder.Name, "Setup.xml");

                s_log.Debug(String.Format("Begin to read definition from the file '{0}'", setupXmlPath));

                return SetupProvisioner.Read(setupXmlPath, Environment);
            }
            catch (Exception ex)
            {
                if (s_log.IsErrorEnabled)
                {
                    s_log.Error(String.Format("Failed to read definition from the file '{0}'", path), ex);
                }
                // A plain Exception without the inner exception. The details are only in the log.
                throw new Exception(String.Format("Setup definition file '{0}' invalid.", path));
            }
        }

        /// <summary>
        /// Depth-first copy. The folder's files are written first, then each subfolder is recursed
        /// into under the newly created directory.
        /// </summary>
        private static void CopyFolder(SPFolder folder, string parentDir)
        {
            var dir = Directory.CreateDirectory(Path.Combine(parentDir, folder.Name));

            foreach (SPFile file in folder.Files)
            {
                var fileDest = Path.Combine(dir.FullName, file.Name);

                using (Stream stream = file.OpenBinaryStream())
                {
                    IOUtility.SaveAsFile(stream, fileDest);
                }
            }
            foreach (SPFolder subFolder in folder.SubFolders)
            {
                CopyFolder(subFolder, dir.FullName);
            }
        }

        /// <summary>
        /// The context is disposed only when owned. The base call then deletes the temp copy.
        /// </summary>
        protected override void Cleanup()
        {
            if (spctx != null && spctxCleanup)
            {
                spctx.Dispose();
            }
            base.Cleanup();
        }
    }
}
