// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Upgrade;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A feature activated on a farm (SPWebService), web application, site collection or web.
    /// Activation calls the receiver; element manifests are not provisioned by this stand-in yet.
    /// </summary>
    public sealed partial class SPFeature
    {
        private readonly SPFeatureDefinition m_definition;
        private readonly object m_parent;
        private readonly SPFeaturePropertyCollection m_properties = new SPFeaturePropertyCollection();
        private Version m_version;

        internal SPFeature(SPFeatureDefinition definition, object parent)
        {
            m_definition = definition;
            m_parent = parent;
            m_version = definition.Version;
            foreach (SPFeatureProperty property in definition.Properties)
            {
                m_properties.Add(new SPFeatureProperty(property.Name, property.Value));
            }
        }

        public Guid DefinitionId
        {
            get { return m_definition.Id; }
        }

        /// <summary>
        /// The definition installed in the farm now: after a feature is installed again (as a solution upgrade does)
        /// its Version may be above this feature's, which keeps its own until it is upgraded.
        /// </summary>
        public SPFeatureDefinition Definition
        {
            get { return SPFarm.Local.FeatureDefinitions[m_definition.Id] ?? m_definition; }
        }

        /// <summary>
        /// The SPWebService, SPWebApplication, SPSite or SPWeb the feature is activated on.
        /// </summary>
        public object Parent
        {
            get { return m_parent; }
        }

        /// <summary>
        /// The properties of this activation, copied from the definition's.
        /// </summary>
        public SPFeaturePropertyCollection Properties
        {
            get { return m_properties; }
        }

        public Version Version
        {
            get { return m_version; }
        }

        /// <summary>
        /// Runs the custom upgrade actions whose version range holds this feature's version (all of them when forced),
        /// then takes the definition's version. Returns the exceptions of the actions that failed.
        /// </summary>
        public ICollection<Exception> Upgrade(bool force)
        {
            List<Exception> errors = new List<Exception>();
            if (!force && m_version >= Definition.Version)
            {
                return errors;
            }
            foreach (SPFeatureDefinition.UpgradeAction action in Definition.UpgradeActions)
            {
                if (force || action.Applies(m_version))
                {
                    try
                    {
                        RunUpgradeAction(action.Name, action.Parameters);
                    }
                    catch (Exception ex)
                    {
                        errors.Add(ex);
                    }
                }
            }
            if (errors.Count == 0)
            {
                m_version = Definition.Version;
            }
            return errors;
        }

        /// <summary>
        /// Runs one upgrade action: the parameters of feature.xml's CustomUpgradeAction of that name, overridden by
        /// the given ones, go to the receiver's FeatureUpgrading while an upgrade runs.
        /// Not SharePoint's API: the host's `upgrade NAME ACTION` command.
        /// </summary>
        public void Upgrade(string upgradeActionName, IDictionary<string, string> parameters)
        {
            Dictionary<string, string> all = new Dictionary<string, string>();
            foreach (SPFeatureDefinition.UpgradeAction action in Definition.UpgradeActions)
            {
                if (action.Name == upgradeActionName)
                {
                    foreach (KeyValuePair<string, string> pair in action.Parameters)
                    {
                        all[pair.Key] = pair.Value;
                    }
                }
            }
            if (parameters != null)
            {
                foreach (KeyValuePair<string, string> pair in parameters)
                {
                    all[pair.Key] = pair.Value;
                }
            }
            RunUpgradeAction(upgradeActionName, all);
        }

        private void RunUpgradeAction(string name, IDictionary<string, string> parameters)
        {
            SPFeatureReceiver receiver = Definition.CreateReceiver();
            if (receiver == null)
            {
                return;
            }
            SPManager.BeginUpgrade();
            try
            {
                receiver.FeatureUpgrading(new SPFeatureReceiverProperties(Definition, this), name, parameters);
            }
            finally
            {
                SPManager.EndUpgrade();
            }
        }
    }

    /// <summary>
    /// The features activated on one farm, web application, site collection or web.
    /// </summary>
    public sealed partial class SPFeatureCollection : IEnumerable<SPFeature>
    {
        private readonly object m_parent;
        private readonly SPFeatureScope m_scope;
        private readonly List<SPFeature> m_features = new List<SPFeature>();

        internal SPFeatureCollection(object parent, SPFeatureScope scope)
        {
            m_parent = parent;
            m_scope = scope;
        }

        /// <summary>
        /// The active feature with the definition id, or null.
        /// </summary>
        public SPFeature this[Guid featureId]
        {
            get { return m_features.Find(f => f.DefinitionId == featureId); }
        }

        public int Count
        {
            get { return m_features.Count; }
        }

        /// <summary>
        /// Activates the feature; the definition scope (farm, site or sandboxed solution) does not matter here, as all features are farm features.
        /// </summary>
        public SPFeature Add(Guid featureId, bool force, SPFeatureDefinitionScope featdefScope)
        {
            return Add(featureId, force);
        }

        public SPFeature Add(Guid featureId)
        {
            return Add(featureId, false);
        }

        /// <summary>
        /// Activates the installed feature here and calls its receiver's FeatureActivated;
        /// when the receiver throws, the feature is not kept and the exception goes on.
        /// </summary>
        public SPFeature Add(Guid featureId, bool force)
        {
            SPFarm farm = SPFarm.Local;
            SPFeatureDefinition definition = farm == null ? null : farm.FeatureDefinitions[featureId];
            if (definition == null)
            {
                throw new SPException("Feature with Id '" + featureId + "' is not installed in this farm, and cannot be added to this scope.");
            }
            if (definition.Scope != m_scope)
            {
                throw new SPException("Feature '" + definition.DisplayName + "' (ID: " + featureId + ") is scoped at " + definition.Scope + " and cannot be activated at " + m_scope + " scope.");
            }
            SPFeature existing = this[featureId];
            if (existing != null)
            {
                if (!force)
                {
                    throw new SPException("Feature '" + definition.DisplayName + "' (ID: " + featureId + ") is already activated at scope '" + ScopeUrl + "'.");
                }
                m_features.Remove(existing);
            }
            SPFeature feature = new SPFeature(definition, m_parent);
            m_features.Add(feature);
            ProvisionModules(definition);
            SPFeatureReceiver receiver = definition.CreateReceiver();
            if (receiver != null)
            {
                try
                {
                    receiver.FeatureActivated(new SPFeatureReceiverProperties(definition, feature));
                }
                catch
                {
                    m_features.Remove(feature);
                    throw;
                }
            }
            return feature;
        }

        public void Remove(Guid featureId)
        {
            Remove(featureId, false);
        }

        /// <summary>
        /// Calls the receiver's FeatureDeactivating and deactivates the feature; when forced, a receiver's
        /// exception does not stop the deactivation.
        /// </summary>
        public void Remove(Guid featureId, bool force)
        {
            SPFeature feature = this[featureId];
            if (feature == null)
            {
                throw new SPException("Feature with Id '" + featureId + "' is not activated at this scope.");
            }
            SPFeatureReceiver receiver = feature.Definition.CreateReceiver();
            if (receiver != null)
            {
                try
                {
                    receiver.FeatureDeactivating(new SPFeatureReceiverProperties(feature.Definition, feature));
                }
                catch
                {
                    if (!force)
                    {
                        throw;
                    }
                }
            }
            m_features.Remove(feature);
        }

        private string ScopeUrl
        {
            get
            {
                SPWeb web = m_parent as SPWeb;
                if (web != null)
                {
                    return web.Url;
                }
                SPSite site = m_parent as SPSite;
                return site != null ? site.Url : m_scope.ToString();
            }
        }

        public IEnumerator<SPFeature> GetEnumerator()
        {
            return m_features.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A key and value of a feature's properties.
    /// </summary>
    public sealed partial class SPFeatureProperty
    {
        private readonly string m_name;
        private string m_value;

        public SPFeatureProperty(string name, string value)
        {
            m_name = name;
            m_value = value;
        }

        public string Name
        {
            get { return m_name; }
        }

        public string Value
        {
            get { return m_value; }
            set { m_value = value; }
        }
    }

    /// <summary>
    /// The properties of a feature definition or of an activated feature.
    /// </summary>
    public sealed partial class SPFeaturePropertyCollection : IEnumerable<SPFeatureProperty>
    {
        private readonly List<SPFeatureProperty> m_properties = new List<SPFeatureProperty>();

        /// <summary>
        /// The property with the name, or null.
        /// </summary>
        public SPFeatureProperty this[string name]
        {
            get { return m_properties.Find(p => p.Name == name); }
        }

        /// <summary>
        /// Adds the property; one with the same name is replaced.
        /// </summary>
        public void Add(SPFeatureProperty property)
        {
            m_properties.RemoveAll(p => p.Name == property.Name);
            m_properties.Add(property);
        }

        public int Count
        {
            get { return m_properties.Count; }
        }

        public IEnumerator<SPFeatureProperty> GetEnumerator()
        {
            return m_properties.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Base of feature receivers; each event does nothing unless overridden.
    /// </summary>
    public abstract partial class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, IDictionary<string, string> parameters)
        {
        }
    }

    /// <summary>
    /// What a feature receiver is told: the definition, and the activated feature (null on install).
    /// </summary>
    public sealed partial class SPFeatureReceiverProperties
    {
        private readonly SPFeatureDefinition m_definition;
        private readonly SPFeature m_feature;

        internal SPFeatureReceiverProperties(SPFeatureDefinition definition, SPFeature feature)
        {
            m_definition = definition;
            m_feature = feature;
        }

        public SPFeatureDefinition Definition
        {
            get { return m_definition; }
        }

        public SPFeature Feature
        {
            get { return m_feature; }
        }
    }
}
