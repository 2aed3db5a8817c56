/*
 * Base for readers that must first copy or extract a definition into a local folder before parsing
 * it. It creates one uniquely named temp folder per instance on demand, under elevated SharePoint
 * privileges. When elevation changes the Windows identity, it locks the folder's ACL down to the
 * administrators, the elevated identity and the caller. Cleanup, reached through Dispose, deletes
 * the folder recursively and only logs failures.
 */
using System;
using System.Text;

using System.IO;

using System.IO.Compression;
using BrineRia.Common.Utils;
using System.Web;
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using System.Security.AccessControl;
using System.Security.Principal;

namespace BrineRia.SharePointExtensions.Provisioning.Engine
{
    internal abstract class PackageSetupDefinitionReader : SetupDefinitionReader
    {
        private static ILog s_log = LogFactory.GetLogger(typeof(PackageSetupDefinitionReader));

        protected PackageSetupDefinitionReader()
        {
        }

        protected PackageSetupDefinitionReader(SetupEnvironment env)
            : base(env)
        {
        }

        /// <summary>
        /// Null until GetTempPath first runs. Afterwards it holds the single folder owned by this
        /// instance.
        /// </summary>
        private string tempPath = null;

        /// <summary>
        /// Create or return an path where this reader can extract contents from packages
        /// like ZIP.
        /// </summary>
        protected string GetTempPath()
        {
            // Lazy creation means readers that fail before needing a folder never create one.
            if (tempPath == null)
            {
                tempPath = CreateDefinitionFolder();
            }
            return tempPath;
        }

        /// <summary>
        /// Cleans up any temp directories.
        /// </summary>
        protected override void Cleanup()
        {
            // Skipped when no folder was ever created.
            if (!string.IsNullOrEmpty(tempPath))
            {
                CleanupFolder(tempPath);
            }
        }

        /// <summary>
        /// Generates a unique temp folder on the local file system. Used to extract
        /// packages like ZIP.
        /// </summary>
        /// <returns>A unique temp folder path.</returns>
        private static string CreateDefinitionFolder()
        {
            // Path.GetTempPath is evaluated before elevation, so the folder lands in the caller's
            // temp directory. The folder name is "bbprovisioning" followed by a new GUID, which
            // keeps parallel readers apart.
            string tempFolderPath = Path.Combine(Path.GetTempPath(), string.Format("bbprovisioning{0}", Guid.NewGuid()));
            // Captures the caller's SID before elevation, for comparison with the identity inside
            // the delegate.
            var spUserSID = System.Security.Principal.WindowsIdentity.GetCurrent().User;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                DirectoryInfo tempFolder = new DirectoryInfo(tempFolderPath);
                try
                {
                    tempFolder.Create();
                }
                catch (System.IO.IOException)
                {
                    // Only IOException is translated, into a SetupException with a localized
                    // message. Other errors, such as access denied, propagate unchanged.
                    throw new SetupException(
                        SPResource.GetString("CannotCreateTempFolder", tempFolderPath));
                }

                // set ACL for BUILTIN\Administrators if not running under a service account
                var currentSID = System.Security.Principal.WindowsIdentity.GetCurrent().User;
                // The SIDs differ only when elevation switched to another account. Only then are
                // the ACL changes made, and otherwise the folder keeps its inherited permissions.
                if (!currentSID.Equals(spUserSID))
                {
                    // SetAccessRuleProtection(true, false) removes the inherited rules without
                    // copying them. Full control is then granted, inherited by subfolders and
                    // files, to the Administrators group, the elevated identity and the original
                    // caller.
                    var tempFolderSecurity = tempFolder.GetAccessControl();
                    // protect rule set and remove inherited rules
                    tempFolderSecurity.SetAccessRuleProtection(true, false);
                    tempFolderSecurity.SetAccessRule(new FileSystemAccessRule(
                        new System.Security.Principal.SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                        FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow));
                    tempFolderSecurity.SetAccessRule(new FileSystemAccessRule(
                        System.Security.Principal.WindowsIdentity.GetCurrent().User,
                        FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow));
                    // Without this rule the caller, once back outside elevation, could not read
                    // the files this reader writes into the folder.
                    tempFolderSecurity.SetAccessRule(new FileSystemAccessRule(
                        spUserSID,
                        FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow));
                    tempFolder.SetAccessControl(tempFolderSecurity);
                }
            });

            return tempFolderPath;
        }

        /// <summary>
        /// Deletes recursively. Exceptions are logged and swallowed so Dispose never throws, which
        /// can leave the folder behind on disk.
        /// </summary>
        private static void CleanupFolder(string tempFolderPath)
        {
            try
            {
                if (Directory.Exists(tempFolderPath))
                {
                    if (s_log.IsDebugEnabled)
                    {
                        s_log.Debug(String.Format("Delete temp dir '{0}'", tempFolderPath));
                    }

                    Directory.Delete(tempFolderPath, true);
                }
            }
            catch (Exception e)
            {
                if (s_log.IsErrorEnabled)
                {
                    s_log.Error(String.Format("Failed to delete the dir '{0}'", tempFolderPath), e);
                }
            }
        }
    }
}
