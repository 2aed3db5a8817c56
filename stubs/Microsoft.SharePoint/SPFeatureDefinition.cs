// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// A feature installed in the farm, read from its feature.xml.
    /// </summary>
    public sealed partial class SPFeatureDefinition
    {
        private readonly Guid m_id;
        private readonly string m_displayName;
        private readonly string m_title;
        private readonly string m_description;
        private readonly SPFeatureScope m_scope;
        private readonly Version m_version;
        private readonly string m_receiverAssembly;
        private readonly string m_receiverClass;
        private readonly string m_rootDirectory;
        private readonly SPFeaturePropertyCollection m_properties = new SPFeaturePropertyCollection();
        private readonly List<string> m_elementManifests = new List<string>();
        private readonly List<UpgradeAction> m_upgradeActions = new List<UpgradeAction>();

        /// <summary>
        /// Reads the feature.xml; the folder's name is the DisplayName.
        /// </summary>
        internal SPFeatureDefinition(string featureXmlPath)
        {
            XElement feature = XElement.Load(featureXmlPath);
            m_rootDirectory = Path.GetDirectoryName(Path.GetFullPath(featureXmlPath));
            m_displayName = Path.GetFileName(m_rootDirectory);
            m_id = new Guid((string)feature.Attribute("Id"));
            m_title = (string)feature.Attribute("Title") ?? m_displayName;
            m_description = (string)feature.Attribute("Description") ?? "";
            m_scope = (SPFeatureScope)Enum.Parse(typeof(SPFeatureScope), (string)feature.Attribute("Scope"), true);
            m_version = new Version((string)feature.Attribute("Version") ?? "0.0.0.0");
            m_receiverAssembly = (string)feature.Attribute("ReceiverAssembly");
            m_receiverClass = (string)feature.Attribute("ReceiverClass");

            foreach (XElement property in Children(feature, "Properties", "Property"))
            {
                m_properties.Add(new SPFeatureProperty((string)property.Attribute("Key"), (string)property.Attribute("Value")));
            }
            foreach (XElement manifest in Children(feature, "ElementManifests", "ElementManifest"))
            {
                m_elementManifests.Add((string)manifest.Attribute("Location"));
            }
            foreach (XElement action in feature.Descendants().Where(e => e.Name.LocalName == "CustomUpgradeAction"))
            {
                m_upgradeActions.Add(new UpgradeAction(action));
            }
        }

        public Guid Id
        {
            get { return m_id; }
        }

        /// <summary>
        /// The name of the feature's folder.
        /// </summary>
        public string DisplayName
        {
            get { return m_displayName; }
        }

        public SPFeatureScope Scope
        {
            get { return m_scope; }
        }

        public Version Version
        {
            get { return m_version; }
        }

        public string ReceiverAssembly
        {
            get { return m_receiverAssembly; }
        }

        public string ReceiverClass
        {
            get { return m_receiverClass; }
        }

        /// <summary>
        /// The feature's folder under TEMPLATE/FEATURES.
        /// </summary>
        public string RootDirectory
        {
            get { return m_rootDirectory; }
        }

        public SPFeaturePropertyCollection Properties
        {
            get { return m_properties; }
        }

        /// <summary>
        /// The Title of feature.xml (no resources here: the same for every culture).
        /// </summary>
        public string GetTitle(CultureInfo culture)
        {
            return m_title;
        }

        public string GetDescription(CultureInfo culture)
        {
            return m_description;
        }

        /// <summary>
        /// Locations of the element manifests, relative to RootDirectory.
        /// </summary>
        internal IList<string> ElementManifests
        {
            get { return m_elementManifests; }
        }

        internal IList<UpgradeAction> UpgradeActions
        {
            get { return m_upgradeActions; }
        }

        /// <summary>
        /// A new instance of the receiver class, or null when the feature has none.
        /// </summary>
        internal SPFeatureReceiver CreateReceiver()
        {
            if (string.IsNullOrEmpty(m_receiverClass))
            {
                return null;
            }
            Assembly assembly = LoadReceiverAssembly(m_receiverAssembly);
            Type type = assembly.GetType(m_receiverClass, true);
            return (SPFeatureReceiver)Activator.CreateInstance(type);
        }

        /// <summary>
        /// Loads the receiver assembly by its full name; as the project's assemblies are not signed here,
        /// then by its simple name (from the application's bin).
        /// </summary>
        internal static Assembly LoadReceiverAssembly(string receiverAssembly)
        {
            try
            {
                return Assembly.Load(receiverAssembly);
            }
            catch (IOException)
            {
                return Assembly.Load(new AssemblyName(receiverAssembly).Name);
            }
        }

        private static IEnumerable<XElement> Children(XElement feature, string listName, string itemName)
        {
            return feature.Elements()
                .Where(e => e.Name.LocalName == listName)
                .SelectMany(e => e.Elements())
                .Where(e => e.Name.LocalName == itemName);
        }

        /// <summary>
        /// A CustomUpgradeAction of feature.xml with its parameters and the version range it is in, if any.
        /// </summary>
        internal sealed class UpgradeAction
        {
            public readonly string Name;
            public readonly Dictionary<string, string> Parameters = new Dictionary<string, string>();
            public readonly Version BeginVersion;
            public readonly Version EndVersion;

            public UpgradeAction(XElement action)
            {
                Name = (string)action.Attribute("Name");
                foreach (XElement parameter in Children(action, "Parameters", "Parameter"))
                {
                    Parameters[(string)parameter.Attribute("Name")] = parameter.Value;
                }
                XElement range = action.Parent;
                if (range != null && range.Name.LocalName == "VersionRange")
                {
                    string begin = (string)range.Attribute("BeginVersion");
                    string end = (string)range.Attribute("EndVersion");
                    BeginVersion = begin == null ? null : new Version(begin);
                    EndVersion = end == null ? null : new Version(end);
                }
            }

            /// <summary>
            /// True when the version is in [BeginVersion, EndVersion).
            /// </summary>
            public bool Applies(Version version)
            {
                return (BeginVersion == null || version >= BeginVersion) && (EndVersion == null || version < EndVersion);
            }
        }
    }

    /// <summary>
    /// The feature definitions installed in the farm.
    /// </summary>
    public sealed partial class SPFeatureDefinitionCollection : IEnumerable<SPFeatureDefinition>
    {
        private readonly SPFarm m_farm;
        private readonly List<SPFeatureDefinition> m_definitions = new List<SPFeatureDefinition>();

        internal SPFeatureDefinitionCollection(SPFarm farm)
        {
            m_farm = farm;
        }

        /// <summary>
        /// Installs the feature whose feature.xml is at the path relative to TEMPLATE\FEATURES,
        /// and calls its receiver's FeatureInstalled.
        /// </summary>
        public SPFeatureDefinition Add(string relativePathToFeatureManifest, Guid solutionId, bool force)
        {
            string path = Path.Combine(SPUtility.GetGenericSetupPath(@"TEMPLATE\FEATURES"), relativePathToFeatureManifest.Replace('\\', Path.DirectorySeparatorChar));
            SPFeatureDefinition definition = new SPFeatureDefinition(path);
            SPFeatureDefinition installed = Find(definition.Id);
            if (installed != null)
            {
                if (!force)
                {
                    throw new SPException("A feature with ID " + definition.Id + " has already been installed in this farm.");
                }
                m_definitions.Remove(installed);
            }
            definition.SolutionId = solutionId;
            m_definitions.Add(definition);
            SPFeatureReceiver receiver = definition.CreateReceiver();
            if (receiver != null)
            {
                receiver.FeatureInstalled(new SPFeatureReceiverProperties(definition, null));
            }
            return definition;
        }

        /// <summary>
        /// The definition with the id, or null.
        /// </summary>
        public SPFeatureDefinition this[Guid featureId]
        {
            get { return Find(featureId); }
        }

        /// <summary>
        /// The definition with the display name (folder name), or null.
        /// </summary>
        public SPFeatureDefinition this[string displayName]
        {
            get { return m_definitions.Find(d => string.Equals(d.DisplayName, displayName, StringComparison.OrdinalIgnoreCase)); }
        }

        public int Count
        {
            get { return m_definitions.Count; }
        }

        private SPFeatureDefinition Find(Guid featureId)
        {
            return m_definitions.Find(d => d.Id == featureId);
        }

        public IEnumerator<SPFeatureDefinition> GetEnumerator()
        {
            return m_definitions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

}

namespace Microsoft.SharePoint
{
    public enum SPFeatureScope
    {
        ScopeInvalid = 0,
        Farm = 1,
        WebApplication = 2,
        Site = 3,
        Web = 4
    }
}
