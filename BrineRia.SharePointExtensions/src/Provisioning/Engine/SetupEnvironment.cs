using System;
using System.Collections;
using System.Reflection;
using BrineRia.Common.Logging;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using System.Collections.Generic;
using Microsoft.SharePoint.Administration;

namespace BrineRia.SharePointExtensions.Provisioning.Engine
{
    // @<summary>@Represents the environment of execution
    // @<remarks@
    // The environment is the abstraction of the SharePoint runtime environment.
    // More specifially, the environment represents the list of active extensions,
    // the BaseUri of resolution of all relative resources and the default
    // logging interface.
    // One of the most important features of the environment is the ability
    // to extand the capability of the Provisioning Engine by registering custom
    // assemblies.
    // Functionally speaking, the engine, the conditions and the actions defined in the
    // extensions are completelly equivalent to the standard one setup in the specs.
    // @</remarks>
    public sealed class SetupEnvironment
    {
        // @<summary>@Read or set the active extensions
        public IDictionary Extensions { get; set; }

        /// <summary>
        /// Default name used both as the local configuration section and as the farm property key
        /// when no section is given.
        /// </summary>
        internal const string ExtensionsConfigurationSection = "BrineRia.Provisioning/Extensions";

        public SetupEnvironment()
        {
        }

        /// <summary>
        /// Builds an environment preloaded with the extensions from the default section, looking in
        /// local configuration before farm properties.
        /// </summary>
        internal static SetupEnvironment CreateDefault()
        {
            SetupEnvironment env = new SetupEnvironment();
            env.AddConfiguredExtensions(null);
            return env;
        }

        // @<summary>@Read or set the default log for the setup
        public BrineRia.Common.Logging.ILog Log { get; set; }

        // @<summary>@Read or set the BaseUri of the execution
        public string BaseUri { get; set; }

        // @<summary>@Adds the extensions specifed in the configuration
        public void AddExtensionsFromConfiguration()
        {
            this.AddConfiguredExtensions(null);
        }

        // @<summary>@Adds the extensions specifed in the specified configuration section
        public void AddExtensionsFromConfiguration(string cfgSection)
        {
            this.AddConfiguredExtensions(cfgSection);
        }

        // @<summary>@Adds the specified extensions
        public void AddExtension(string assemblyName)
        {
            // The assembly name doubles as the dictionary key.
            this.AddExtension(assemblyName, assemblyName);
        }

        // @<summary>@Adds the specified extensions
        // @<param name="assembly">The extension</param>
        public void AddExtension(Assembly assembly)
        {
            // Keyed by the assembly's full display name, so adding the same assembly twice throws
            // from Hashtable.Add.
            this.AddExtension(assembly.FullName, assembly);
        }

        // @<summary>@Adds the specified extensions
        public void AddExtension(string key, string assemblyName)
        {
            // Extensions is created on first add; if a caller has assigned its own dictionary,
            // entries go into that one instead.
            if (Extensions == null)
            {
                this.Extensions = new Hashtable();
            }

            // Hashtable.Add throws ArgumentException on a duplicate key and ArgumentNullException
            // on a null key.
            this.Extensions.Add(key, assemblyName);
        }

        // @<summary>@Adds the specified extensions
        // @<param name="assembly">The extension</param>
        public void AddExtension(string key, Assembly assembly)
        {
            if (Extensions == null)
            {
                this.Extensions = new Hashtable();
            }

            this.Extensions.Add(key, assembly);
        }

        private void AddConfiguredExtensions(string cfgSection)
        {
            this.AddConfiguredExtensions(cfgSection, false);
        }

        /// <summary>
        /// With skipFarm true only local configuration is consulted. An entry with an empty value
        /// registers its key as the assembly name; otherwise the key maps to the value.
        /// </summary>
        private void AddConfiguredExtensions(string cfgSection, bool skipFarm)
        {
            
            // A null section means the default section name.
            IDictionary<string, string> extensions = GetExtensions(cfgSection ?? ExtensionsConfigurationSection, skipFarm);
            if (extensions != null)
            {
                foreach (var extension in extensions)
                {
                    if (String.IsNullOrEmpty(extension.Value))
                    {
                        AddExtension(extension.Key);
                    }
                    else
                    {
                        AddExtension(extension.Key, extension.Value);
                    }
                }
            }
        }


        /// <summary>
        /// Returns null when neither local configuration nor the farm property yields a dictionary,
        /// and the caller then adds nothing.
        /// </summary>
        private static IDictionary<string, string> GetExtensions(string cfgSection, bool skipFarm)
        {
            IDictionary<string, string> extensions = null;
            // Try local config first.
            extensions = ConfigurationUtils.GetConfigurationDictionary(cfgSection);
            // Fall back to farm properties if available.
            if (extensions == null && !skipFarm)
            {
                // The farm lookup is skipped when no local farm is available.
                SPFarm farm = SPFarm.Local;
                if (farm != null)
                {
                    string globalKey = cfgSection;
                    Object setting = null;
                    setting = SPFarm.Local.Properties[globalKey];

                    if (setting != null)
                    {
                        // The farm property holds a single string, parsed by PropertyUtility into
                        // pairs split on "=".
                        extensions = PropertyUtility.ReadAsDictionary(setting.ToString(), "=", null, true);
                    }
                 }
            }
            //Try local config again.
            if (extensions == null)
            {
                extensions = ConfigurationUtils.GetConfigurationDictionary(cfgSection);
            }

            return extensions;
        }

    }
}
