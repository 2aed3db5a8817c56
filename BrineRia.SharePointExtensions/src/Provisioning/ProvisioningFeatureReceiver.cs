/*
 * Runs a provisioning setup definition when its SharePoint feature is activated, or when it is
 * upgraded with the action "setup". Other feature events do nothing. ExecuteSetup finds the
 * definition in one of two ways, both driven by feature properties. It either reads a file path
 * resolved against the feature's folder, or takes a definition name and reads it from a gallery
 * configured in the feature properties. It then gathers parameters from web properties that share
 * a prefix, enables unsafe updates and runs SetupProvisioner.Execute. The reader and the gallery
 * are disposed in a finally block whether or not setup succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

using BrineRia.SharePointExtensions.Provisioning.Engine;

using BrineRia.Common.Logging;

using BrineRia.Common.Utils;
using System.Collections;
using BrineRia.SharePointExtensions.Galleries;

namespace BrineRia.SharePointExtensions.Provisioning
{
    /// <summary>
    /// Represents an event handler for SharePoint feature events.
    /// </summary>
    public sealed class ProvisioningFeatureReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public ProvisioningFeatureReceiver()
        {
        }

        /// <summary>
        /// Names of the feature properties that ExecuteSetup reads from the feature definition.
        /// </summary>
        private static class FeaturePropertyNames
        {
            internal const string GalleryType = "GalleryType";
            internal const string GalleryUrl = "GalleryUrl";
            internal const string GalleryConfiguration = "GalleryConfiguration";
            internal const string DefinitionName = "Definition";
            internal const string DefinitionPath = "DefinitionPath";
            internal const string DefinitionProperty = "DefinitionProperty";
            internal const string DefinitionParameterPrefix = "DefinitionParameters";
        }

        /// <summary>
        /// Occurs after a Feature is activated.
        /// </summary>
        /// <param name="properties">Properties of the feature receiver.</param>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            this.ExecuteSetup(properties);
        }
        /// <summary>
        /// Occurs when a Feature is deactivated.
        /// </summary>
        /// <param name="properties">Properties of the feature receiver.</param>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }

        /// <summary>
        /// Occurs after a Feature is installed.
        /// </summary>
        /// <param name="properties">Properties of the feature receiver.</param>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        /// <summary>
        /// Occurs when a Feature is uninstalled.
        /// </summary>
        /// <param name="properties">Properties of the feature receiver.</param>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

        /// <summary>
        /// Occurs when a Feature is upgrading.
        /// </summary>
        /// <param name="properties">Properties of the feature receiver.</param>
        /// <param name="upgradeActionName">The upgrade action to be performed.</param>
        /// <param name="parameters">The parameters for the upgrade action.</param>
        public override void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, IDictionary<string, string> parameters)
        {
            // The action name is compared case-sensitively, so only "setup" runs. Any other action
            // is logged as a warning and the upgrade continues without error.
            switch (upgradeActionName)
            {
                case "setup":
                    this.ExecuteSetup(properties);
                    break;

                default:
                    s_log.Warn(string.Format(
                        "Unknown upgrade action {0}",
                        upgradeActionName));
                    break;
            }
        }

        private void ExecuteSetup(SPFeatureReceiverProperties properties)
        {
            ILog log = s_log;

            SharePointContext spctx = SharePointContext.CreateContext(properties);

            SetupOptions options = new SetupOptions();
            options.Log = log;
            SetupDefinitionReader definitionReader = null;
            SetupGallery gallery = null;

            try
            {
                #region Read setup definition
                SetupDefinition setupDef = null;
                // DefinitionPath takes precedence. When it is set, the name and gallery lookup is
                // skipped entirely and options.Gallery stays unset.
                string defPath = FeatureUtility.GetProperty(properties.Definition, FeaturePropertyNames.DefinitionPath, null);
                if (defPath != null)
                {
                    string definitionPath = properties.Feature.Definition.RootDirectory;
                    // A relative DefinitionPath is resolved against the feature's root directory.
                    definitionPath = PathUtility.ResolvePath(defPath, definitionPath);

                    s_log.Info(string.Format("Reading setup from path {0} ...", definitionPath));
                    setupDef = SetupProvisioner.Read(definitionPath);
                }
                else
                {
                    #region find definition name

                    string definitionName = null;
                    string definitionPropName = FeatureUtility.GetProperty(properties.Definition, FeaturePropertyNames.DefinitionProperty, null);
                    // DefinitionProperty does not hold the name itself; it names a property whose
                    // value is the definition name. The Definition feature property is used only
                    // when that lookup gives nothing.
                    if (definitionPropName != null)
                    {
                        definitionName = PropertyUtility.GetProperty(spctx, definitionPropName, true);
                        if (s_log.IsDebugEnabled)
                        {
                            s_log.Debug(string.Format(
                                "Definition {0} in property defined {1}",
                                definitionName,
                                definitionPropName));
                        }
                    }

                    if (string.IsNullOrEmpty(definitionName))
                    {
                        definitionName = FeatureUtility.GetProperty(properties.Definition, FeaturePropertyNames.DefinitionName, null);
                    }

                    #endregion

                    if (string.IsNullOrEmpty(definitionName))
                    {
                        s_log.Error("Missing definition or definition property");
                        // Without a definition name there is nothing to look up, so activation
                        // fails with SetupException.
                        throw new SetupException(string.Format(
                            "No valid definition in feature {0}",
                            properties.Feature.DefinitionId));
                    }

                    #region find definition gallery
                    GalleryConfiguration galleryConfiguration = null;

                    string galleryType = FeatureUtility.GetProperty(properties.Definition, FeaturePropertyNames.GalleryType, null);
                    string galleryUrl = FeatureUtility.GetProperty(properties.Definition, FeaturePropertyNames.GalleryUrl, null);
                    // Setting either GalleryType or GalleryUrl builds an explicit configuration,
                    // and the GalleryConfiguration property is then ignored.
                    if (galleryType != null || galleryUrl != null)
                    {
                        GalleryType galleryTypeParsed = GalleryType.DirectoryList;
                        string galleryUrlParsed = null;

                        if (galleryType != null)
                        {
                            // When GalleryType is absent, the type stays DirectoryList. When it
                            // cannot be parsed, the type becomes default(GalleryType), because
                            // TryParse overwrites its out argument even on failure.
                            Enum.TryParse<GalleryType>(galleryType, true, out galleryTypeParsed);
                        }
                        if (galleryUrl != null)
                        {
                            galleryUrlParsed = galleryUrl;
                        }
                        galleryConfiguration = GalleryConfiguration.Create(galleryTypeParsed, galleryUrlParsed, null, null);
                    }
                    else
                    {
                        string galleryProp = FeatureUtility.GetProperty(properties.Definition, FeaturePropertyNames.GalleryConfiguration, null);
                        if (!string.IsNullOrEmpty(galleryProp))
                        {
                            // Here the feature property is a key naming a configured gallery
                            // configuration, not the configuration itself.
                            galleryConfiguration = GalleryUtility.GetConfiguredConfiguration(spctx, galleryProp);
                        }
                    }

                    // galleryConfiguration may still be null at this point. Only a null gallery
                    // aborts the setup.
                    gallery = SetupGallery.Create(null, galleryConfiguration, null);
                    #endregion

                    if (gallery == null)
                    {
                        log.Error(string.Format(
                            "Missing gallery. Please specify the gallery in web.config or feature properties"
                            ));

                        throw new SetupException("Missing gallery");
                    }

                    options.Gallery = gallery;

                    // The format arguments are swapped on purpose: {1} is the definition name and
                    // {0} is the gallery.
                    s_log.Info(string.Format("Reading setup {1} from gallery {0} ...", gallery, definitionName));
                    definitionReader = gallery.GetSetupReader(definitionName);
                    // A gallery with no reader for this name leaves setupDef null, which leads to
                    // the warning branch below rather than an exception.
                    setupDef = definitionReader != null ? definitionReader.Read() : null;
                }
                #endregion

                if (setupDef != null)
                {
                    #region parse feature parameters
                    string paramPrefix = FeatureUtility.GetProperty(properties.Definition, FeaturePropertyNames.DefinitionParameterPrefix, null);
                    // Parameters are collected only when DefinitionParameters names a prefix;
                    // otherwise options.Parameters is left unset.
                    if (!string.IsNullOrEmpty(paramPrefix))
                    {
                        options.Parameters = this.GetParameters(spctx, paramPrefix);
                    }
                    #endregion

                    s_log.Info(string.Format(
                        "Starting setup {0} [httpcontext={1}, site unsafe: {2}, web unsafe: {3}]...",
                        setupDef.Name,
                        (System.Web.HttpContext.Current != null),
                        spctx.Site.AllowUnsafeUpdates, spctx.Web.AllowUnsafeUpdates));
                    // The log line above records the unsafe-update flags before this call changes
                    // them, which helps diagnose permission problems.
                    spctx.EnsureUnsafeUpdates();
                    SetupProvisioner.Execute(spctx, setupDef, options);
                    s_log.Info(string.Format("Finished setup {0}.", setupDef.Name));
                }
                else
                {
                    s_log.Warn(string.Format(
                        "Missing setup. Please check feature properties"
                        ));
                }
            }
            finally
            {
                // Runs even when reading or execution throws, so the reader and the gallery are
                // always released.
                if (definitionReader != null)
                {
                    ((IDisposable)definitionReader).Dispose();
                }

                if (gallery != null)
                {
                    gallery.Dispose();
                }
            }
        }

        /// <summary>
        /// Turns web properties into setup parameters by stripping a prefix. For example, with
        /// prefix "setup." the key "setup.Title" becomes the parameter "Title". The match is
        /// case-insensitive, and a key equal to the prefix alone is skipped by the length check.
        /// </summary>
        private IDictionary GetParameters(SharePointContext spctx, string parameterPrefix)
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();
            SPPropertyBag bag = spctx.Web.Properties;

            int pos = parameterPrefix.Length;
            foreach (string key in bag.Keys)
            {
                if (key.StartsWith(parameterPrefix, StringComparison.OrdinalIgnoreCase)
                    && key.Length > pos)
                {
                    properties.Add(
                        key.Substring(pos),
                        bag[key]);

                }
            }

            return properties;
        }

        private static ILog s_log = LogFactory.GetLogger(typeof(ProvisioningFeatureReceiver));
    }
}
