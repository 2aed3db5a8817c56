/*
 * Reads a setup definition straight from the local file system, from either a folder or a single
 * setup file. The path goes unchanged to SetupProvisioner.Read, and nothing is copied or
 * extracted, so no temp folder is left to clean up.
 */
using System;

using BrineRia.Common.Logging;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

namespace BrineRia.SharePointExtensions.Provisioning.Engine
{
    /// <summary>
    /// Created by SetupDefinitionReaderFactory for directories and for paths not ending in ".zip".
    /// </summary>
    internal sealed class LocalFileSetupDefinitionReader : SetupDefinitionReader
    {
        private string path;

        private static ILog s_log = LogFactory.GetLogger(typeof(ZipSetupDefinitionReader));

        internal LocalFileSetupDefinitionReader(string path)
            : this(null, path)
        {
        }

        internal LocalFileSetupDefinitionReader(SetupEnvironment env, string path)
            : base(env)
        {
            this.path = path;
        }

        public override SetupDefinition Read()
        {
            string path = this.path;

            if (s_log.IsDebugEnabled)
            {
                s_log.Debug(String.Format("Begin to read definition from the file '{0}'", path));
            }

            try
            {
                // Environment may be null when the single-argument constructor was used.
                return SetupProvisioner.Read(path, Environment);
            }
            catch (Exception ex)
            {
                if (s_log.IsErrorEnabled)
                {
                    s_log.Error(String.Format("Failed to read definition from the file '{0}'", path), ex);
                }
                // Any failure is logged with its cause and rethrown as an ApplicationException
                // that names only the path.
                throw new ApplicationException(String.Format("Setup definition file '{0}' invalid.", path));
            }
        }
    }
}
