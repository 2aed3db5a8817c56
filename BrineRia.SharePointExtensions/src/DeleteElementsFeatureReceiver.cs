/*
 * Removes or resets files that a feature provisioned into its web, driven by a comma-separated
 * list of module names and a comma-separated list of file URLs. The receiver runs a delete pass
 * when the feature is deactivating, and a delete or revert pass during an upgrade, depending on
 * the upgrade action name. DeleteElementsHelper takes these lists from upgrade parameters or
 * feature properties and resolves the feature's web once in its constructor. It then runs the
 * module pass first and the explicit-file pass second. Each file is handled on its own: a failure
 * is logged as a warning and the loop moves on.
 */
using System;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Globalization;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions
{
    /// <summary>
    /// Feature receiver that deletes elements from list definitions.
    /// </summary>
    public sealed class DeleteElementsFeatureReceiver : SPFeatureReceiver
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(DeleteElementsFeatureReceiver));

        public DeleteElementsFeatureReceiver()
        { }

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        { }

        /// <summary>
        /// Deactivation reads both lists from the feature properties only, since no upgrade
        /// parameters exist here. Any exception from the helper is logged as an error and
        /// swallowed, so it never propagates out of this method.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            try
            {
                if (s_log.IsDebugEnabled)
                {
                    s_log.Debug("Removing ghosted elements...");
                }
                DeleteElementsHelper.DeleteElementsFromFeature(properties.Feature);
            }
            catch (Exception ex)
            {
                s_log.Error("Failed to remove ghosted elements", ex);
            }

        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        { }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        { }

        /// <summary>
        /// Action names are matched with case-sensitive ordinal equality, and any other action name
        /// is ignored. Unlike deactivation, exceptions raised here are not caught.
        /// </summary>
        public override void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, System.Collections.Generic.IDictionary<string, string> parameters)
        {
            if (upgradeActionName == "DeleteElements")
            {
                DeleteElementsHelper.DeleteElementsFromFeature(properties.Feature, parameters);
            }
            else if (upgradeActionName == "RevertElements")
            {
                DeleteElementsHelper.RevertElementsFromFeature(properties.Feature, parameters);
            }
        }
    }

    /// <summary>
    /// Holds the feature, its web and the parsed module and file lists for one run. Callers build
    /// it through one of the constructors and then call Delete or Revert.
    /// </summary>
    internal sealed class DeleteElementsHelper
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(DeleteElementsHelper));
        /// <summary>
        /// Key under which the module list is read, both from upgrade parameters and from feature
        /// properties. The value is comma-separated, or "*" to mean every module.
        /// </summary>
        private const string ModulesParam = "ModulesToDelete";
        /// <summary>
        /// Key for the comma-separated list of file URLs, resolved relative to the feature's web.
        /// </summary>
        private const string FilesParam = "FilesToDelete";

        private readonly SPFeature feature;
        private readonly SPWeb web;

        private string modulesToRemove;
        private string[] modulesToRemoveArray;
        /// <summary>
        /// Set to true only when the module value is exactly "*". In that case modulesToRemoveArray
        /// stays null, and the per-module filter lets every module through.
        /// </summary>
        private bool modulesToRemoveAll;
        private string filesToRemove;
        private string[] filesToRemoveArray;

        #region Delete

        internal static void DeleteElementsFromFeature(SPFeature feature)
        {
            var helper = new DeleteElementsHelper(feature);
            helper.Delete();
        }

        internal static void DeleteElementsFromFeature(SPFeature feature, System.Collections.Generic.IDictionary<string, string> parameters)
        {
            var helper = new DeleteElementsHelper(feature, parameters);
            helper.Delete();
        }

        #endregion

        #region Revert

        internal static void RevertElementsFromFeature(SPFeature feature, System.Collections.Generic.IDictionary<string, string> parameters)
        {
            var helper = new DeleteElementsHelper(feature, parameters);
            helper.Revert();
        }

        #endregion

        #region Properties

        internal DeleteElementsHelper(SPFeature feature)
        {
            this.feature = feature;
            web = FeatureUtility.GetFeatureWeb(feature);
            ModulesToRemove = FeatureUtility.GetProperty(feature, ModulesParam);
            FilesToRemove = FeatureUtility.GetProperty(feature, FilesParam);
        }

        /// <summary>
        /// Each key is looked up on its own, with an upgrade parameter taking precedence over the
        /// feature property. For example, parameters holding only FilesToDelete="a.aspx" take the
        /// module list from the feature property and the file list "a.aspx" from the parameters.
        /// </summary>
        internal DeleteElementsHelper(SPFeature feature, System.Collections.Generic.IDictionary<string, string> parameters)
        {
            this.feature = feature;
            web = FeatureUtility.GetFeatureWeb(feature);
            if (parameters.ContainsKey(ModulesParam))
            {
                ModulesToRemove = parameters[ModulesParam];
            }
            else
            {
                ModulesToRemove = FeatureUtility.GetProperty(feature, ModulesParam);
            }

            if (parameters.ContainsKey(FilesParam))
            {
                FilesToRemove = parameters[FilesParam];
            }
            else
            {
                FilesToRemove = FeatureUtility.GetProperty(feature, FilesParam);
            }
        }

        /// <summary>
        /// The setter parses the value: null or empty clears the array, "*" sets the all flag, and
        /// anything else is split on commas with no trimming. For example, "A, B" yields "A" and "
        /// B", and " B" will not match a module whose Name is "B".
        /// </summary>
        internal string ModulesToRemove
        {
            get
            {
                return modulesToRemove;
            }
            set
            {
                modulesToRemove = value;
                if (string.IsNullOrEmpty(modulesToRemove))
                {
                    modulesToRemoveArray = null;
                }
                else if (modulesToRemove == "*")
                {
                    modulesToRemoveAll = true;
                }
                else
                {
                    modulesToRemoveArray = modulesToRemove.Split(',');
                }
            }
        }

        /// <summary>
        /// Split the same way as the module list, with no trimming. Each entry is later passed
        /// unchanged to SPWeb.GetFile.
        /// </summary>
        internal string FilesToRemove
        {
            get
            {
                return filesToRemove;
            }
            set
            {
                filesToRemove = value;
                if (string.IsNullOrEmpty(filesToRemove))
                {
                    filesToRemoveArray = null;
                }
                else
                {
                    filesToRemoveArray = filesToRemove.Split(',');
                }
            }
        }

        #endregion

        #region Delete

        /// <summary>
        /// Module-defined files are processed before the explicitly listed files.
        /// </summary>
        internal void Delete()
        {
            DeleteElements();
            DeleteFiles();
        }

        internal void DeleteElements()
        {
            // Nothing happens unless either a module list or "*" was given. The explicit file list
            // is handled separately by DeleteFiles.
            if (modulesToRemoveArray == null && !modulesToRemoveAll)
            {
                if (s_log.IsDebugEnabled)
                {
                    s_log.Debug(string.Format("No modules to delete"));
                }
                return;
            }
            // The web's language LCID selects the culture, so the element definitions are read for
            // that language.
            CultureInfo ci = CultureInfo.GetCultureInfo((int)web.Language);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
            // The "sp" prefix is bound to the element manifest namespace so that the XPath
            // "sp:File" in RemoveGhostedElements matches the File children of each Module.
            nsmgr.AddNamespace("sp", "http://schemas.microsoft.com/sharepoint/");

            SPElementDefinitionCollection elements = feature.Definition.GetElementDefinitions(ci);

            if (s_log.IsDebugEnabled)
            {
                s_log.Debug(string.Format("Try to delete {0} elements", elements.Count));
            }

            foreach (SPElementDefinition definition in elements)
            {
                // Only Module elements carry files to delete, so every other element type is
                // skipped.
                if (definition.ElementType == "Module")
                {
                    RemoveGhostedElements(web, (XmlElement)definition.XmlDefinition, nsmgr);
                }
            }
        }

        internal void DeleteFiles()
        {
            if (filesToRemoveArray == null)
            {
                return;
            }
            if (s_log.IsDebugEnabled)
            {
                s_log.Debug(string.Format("Try to delete {0} files", filesToRemoveArray.Length));
            }
            // Each entry is handled independently. A file that cannot be fetched or deleted is
            // logged as a warning and does not stop the remaining entries.
            foreach (var targetFile in filesToRemoveArray)
            {
                try
                {
                    SPFile file = web.GetFile(targetFile);
                    if (file != null)
                    {
                        file.Delete();
                        if (s_log.IsInfoEnabled)
                        {
                            s_log.Info(string.Format("Deleted file {0}", targetFile));
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (s_log.IsWarnEnabled)
                    {
                        s_log.Warn(string.Format("Failed to delete file {0}.", targetFile), ex);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes every File listed under one Module element, whatever its customization state.
        /// When a module list is set, a module whose Name is not in it is skipped. With "*" the
        /// array is null, so no module is filtered out.
        /// </summary>
        private void RemoveGhostedElements(SPWeb web, XmlElement elementXml, XmlNamespaceManager nsmgr)
        {
            var module = BrineRia.Common.Utils.XmlUtility.GetAttributeValue(elementXml, "Name");
            if (modulesToRemoveArray != null && Array.IndexOf(modulesToRemoveArray, module) < 0)
            {
                s_log.Info(string.Format("Module {0} should not be delete.", module));
                return;
            }

            var relativeUrl = BrineRia.Common.Utils.XmlUtility.GetAttributeValue(elementXml, "Url");

            // RootWebOnly defaults to false when the attribute is absent. A module marked true is
            // skipped entirely on subwebs.
            bool rootWebOnly = BrineRia.Common.Utils.XmlUtility.GetAttributeValue(elementXml, "RootWebOnly", false);
            if (rootWebOnly && !web.IsRootWeb)
            {
                s_log.Info(string.Format("Web {0} is not a rootweb", web.ServerRelativeUrl));
                return;
            }

            if (s_log.IsDebugEnabled)
            {
                s_log.Debug(string.Format("Deleting files in module {0}.", module));
            }

            XmlNodeList files = elementXml.SelectNodes("sp:File", nsmgr);
            foreach (XmlElement fileXml in files)
            {
                var targetFile = BrineRia.Common.Utils.XmlUtility.GetAttributeValue(fileXml, "Url");
                // The module's Url acts as a folder prefix for each file's Url. For example,
                // module Url "Pages" with file Url "home.aspx" gives "Pages/home.aspx". Without a
                // module Url, the file Url is used as is.
                if (!string.IsNullOrEmpty(relativeUrl))
                {
                    targetFile = SPUrlUtility.CombineUrl(relativeUrl, targetFile);
                }
                try
                {
                    SPFile file = web.GetFile(targetFile);
                    if (file != null)
                    {
                        file.Delete();
                        if (s_log.IsInfoEnabled)
                        {
                            s_log.Info(string.Format("Deleted file {0}", targetFile));
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (s_log.IsWarnEnabled)
                    {
                        s_log.Warn(string.Format("Failed to delete file {0}.", targetFile), ex);
                    }
                }
            }
        }
        #endregion

        #region Revert

        /// <summary>
        /// Same order as Delete: module files first, then explicit files.
        /// </summary>
        internal void Revert()
        {
            RevertElements();
            RevertFiles();
        }

        internal void RevertElements()
        {
            // The ModulesToDelete list, or "*", also selects which modules to revert, so revert
            // and delete share one configuration.
            if (modulesToRemoveArray == null && !modulesToRemoveAll)
            {
                if (s_log.IsDebugEnabled)
                {
                    s_log.Debug(string.Format("No modules to revert"));
                }
                return;
            }

            CultureInfo ci = CultureInfo.GetCultureInfo((int)web.Language);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
            nsmgr.AddNamespace("sp", "http://schemas.microsoft.com/sharepoint/");

            SPElementDefinitionCollection elements = feature.Definition.GetElementDefinitions(ci);
            if (s_log.IsDebugEnabled)
            {
                s_log.Debug(string.Format("Try to revert {0} elements", elements.Count));
            }

            foreach (SPElementDefinition definition in elements)
            {
                if (definition.ElementType == "Module")
                {
                    RevertGhostedElements(web, (XmlElement)definition.XmlDefinition, nsmgr);
                }
            }
        }

        /// <summary>
        /// Reuses the FilesToDelete list, but only resets files whose CustomizedPageStatus is
        /// Customized. Uncustomized or missing files are left untouched.
        /// </summary>
        internal void RevertFiles()
        {
            if (filesToRemoveArray == null)
            {
                return;
            }
            if (s_log.IsDebugEnabled)
            {
                s_log.Debug(string.Format("Try to delete {0} files", filesToRemoveArray.Length));
            }
            foreach (var targetFile in filesToRemoveArray)
            {
                try
                {
                    SPFile file = web.GetFile(targetFile);
                    if (file != null && file.CustomizedPageStatus == SPCustomizedPageStatus.Customized)
                    {
                        // RevertContentStream discards the customized content, so the file goes
                        // back to serving its definition from the feature.
                        file.RevertContentStream();
                        if (s_log.IsInfoEnabled)
                        {
                            s_log.Info(string.Format("Reverted file {0}", targetFile));
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (s_log.IsWarnEnabled)
                    {
                        s_log.Warn(string.Format("Failed to revert file {0}.", targetFile), ex);
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors RemoveGhostedElements: the same Name filter, RootWebOnly check and Url
        /// combination apply. The difference is that it reverts only customized files instead of
        /// deleting them, and a failure on one file is logged without stopping the others.
        /// </summary>
        private void RevertGhostedElements(SPWeb web, XmlElement elementXml, XmlNamespaceManager nsmgr)
        {
            var module = BrineRia.Common.Utils.XmlUtility.GetAttributeValue(elementXml, "Name");
            if (modulesToRemoveArray != null && Array.IndexOf(modulesToRemoveArray, module) < 0)
            {
                s_log.Info(string.Format("Module {0} should not be reverted.", module));
                return;
            }

            var relativeUrl = BrineRia.Common.Utils.XmlUtility.GetAttributeValue(elementXml, "Url");

            bool rootWebOnly = BrineRia.Common.Utils.XmlUtility.GetAttributeValue(elementXml, "RootWebOnly", false);
            if (rootWebOnly && !web.IsRootWeb)
            {
                s_log.Info(string.Format("Web {0} is not a rootweb", web.ServerRelativeUrl));
                return;
            }

            if (s_log.IsDebugEnabled)
            {
                s_log.Debug(string.Format("Reverting files in module {0}.", module));
            }

            XmlNodeList files = elementXml.SelectNodes("sp:File", nsmgr);
            foreach (XmlElement fileXml in files)
            {
                // A File without a Url attribute still goes through CombineUrl when the module has
                // a Url. The resulting path is then passed to GetFile inside the try block, so any
                // error there is only logged.
                var targetFile = BrineRia.Common.Utils.XmlUtility.GetAttributeValue(fileXml, "Url");
                if (!string.IsNullOrEmpty(relativeUrl))
                {
                    targetFile = SPUrlUtility.CombineUrl(relativeUrl, targetFile);
                }
                try
                {
                    SPFile file = web.GetFile(targetFile);
                    if (file != null && file.CustomizedPageStatus == SPCustomizedPageStatus.Customized)
                    {
                        file.RevertContentStream();
                        if (s_log.IsInfoEnabled)
                        {
                            s_log.Info(string.Format("Reverted file {0}", targetFile));
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (s_log.IsWarnEnabled)
                    {
                        s_log.Warn(string.Format("Failed to revert file {0}.", targetFile), ex);
                    }
                }
            }
        }
        #endregion
    }

}
