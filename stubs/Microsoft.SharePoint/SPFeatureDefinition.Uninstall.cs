// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using Microsoft.SharePoint;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// Uninstalling a feature definition from the farm.
    /// </summary>
    public sealed partial class SPFeatureDefinitionCollection
    {
        public void Remove(Guid featureId)
        {
            Remove(featureId, false);
        }

        /// <summary>
        /// Calls the receiver's FeatureUninstalling and uninstalls the feature; when forced, a receiver's
        /// exception does not stop the uninstallation.
        /// </summary>
        public void Remove(Guid featureId, bool force)
        {
            SPFeatureDefinition definition = Find(featureId);
            if (definition == null)
            {
                throw new SPException("Feature '" + featureId + "' is not installed in this farm.");
            }
            SPFeatureReceiver receiver = definition.CreateReceiver();
            if (receiver != null)
            {
                try
                {
                    receiver.FeatureUninstalling(new SPFeatureReceiverProperties(definition, null));
                }
                catch
                {
                    if (!force)
                    {
                        throw;
                    }
                }
            }
            m_definitions.Remove(definition);
        }
    }
}
