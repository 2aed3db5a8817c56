using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Collections.Generic;
namespace BrineRia.SharePointExtensions.Provisioning.Utilities
{
    
    /// <summary>
    /// This class contains utility methods for working with SharePoint features.
    /// </summary>
    internal static class FeatureUtilityEx
    {
        #region Feature definitions

        /// <summary>
        /// Get the feature definitions in the farm, site, web or whatever the specified scope points to.
        /// </summary>
        /// <param name="spctx">The setup context.</param>
        /// <param name="scope">The feature scope/location.</param>
        /// <returns>An <see cref="SPFeatureDefinitionCollection"/>.</returns>
        public static SPFeatureDefinitionCollection GetFeatureDefinitionsInScope(SetupContext spctx, SPFeatureDefinitionScope scope)
        {
            // Farm & no scope
            if ((scope == SPFeatureDefinitionScope.Farm) || (scope == SPFeatureDefinitionScope.None)) {
                // None is treated like Farm, so an empty or missing scope string (parsed to None)
                // searches the farm definitions. This runs before the context check, so spctx may
                // be null here.
                return SPFarm.Local.FeatureDefinitions;
            }

            // Site & Web
            if (spctx == null) {
                // Site and Web definitions need a context. Without one the lookup yields null
                // rather than throwing, and the callers turn that into a not-found result.
                return null;
            }

            if (scope == SPFeatureDefinitionScope.Site) {
                return spctx.Site.FeatureDefinitions;
            }
            if (scope == SPFeatureDefinitionScope.Web) {
                return spctx.Web.FeatureDefinitions;
            }

            // Unknown
            return null;
        }

        /// <summary>
        /// Get a feature definition by its id.
        /// </summary>
        /// <param name="spctx">The setup context.</param>
        /// <param name="scope">The feature definition scope as string.</param>
        /// <param name="id">The <see cref="Guid">feature id</see>.</param>
        /// <returns>A <see cref="SPFeatureDefinition"/>, if a feature definition with the given id was found or <b>null</b>, if no feature definition was found.</returns>
        public static SPFeatureDefinition GetFeatureDefinitionInScope(SetupContext spctx, string scope, Guid id)
        {
            // An empty or null scope becomes None and so searches the farm. An unknown scope name
            // makes Enum.Parse throw before any lookup.
            SPFeatureDefinitionScope sfds = ParseFeatureDefinitionScope(scope);
            return GetFeatureDefinitionInScope(spctx, sfds, id);
        }

        /// <summary>
        /// Get a feature definition by its id.
        /// </summary>
        /// <param name="spctx">The setup context.</param>
        /// <param name="scope">The feature definition scope or <b>null</b> to have it auto.</param>
        /// <param name="id">The <see cref="Guid">feature id</see>.</param>
        /// <returns>A <see cref="SPFeatureDefinition"/>, if a feature definition with the given id was found or <b>null</b>, if no feature definition was found.</returns>
        public static SPFeatureDefinition GetFeatureDefinitionInScope(SetupContext spctx, SPFeatureDefinitionScope scope, Guid id)
        {
            SPFeatureDefinition result = null;

            // Lookup feature definition collection
            SPFeatureDefinitionCollection featureDefinitions = GetFeatureDefinitionsInScope(spctx, scope);
            if (featureDefinitions == null) {
                return null;
            }

            // Lookup feature by id
            try {
                // A failing indexer lookup is logged as a warning and leaves result null, so a
                // missing definition does not abort provisioning.
                result = featureDefinitions[id];
            }
            catch (Exception ex) {
                spctx.Log.Warn(string.Format("Could not find feature '{0}'", id), ex);
            }

            return result;
        }

        /// <summary>
        /// Get a feature definition by its display name.
        /// </summary>
        /// <param name="spctx">The setup context.</param>
        /// <param name="scope">The feature definition scope as string.</param>
        /// <param name="name">The feature name.</param>
        /// <returns>A <see cref="SPFeatureDefinition"/>, if a feature definition with the given name was found or <b>null</b>, if no feature definition was found.</returns>
        public static SPFeatureDefinition GetFeatureDefinitionByName(SetupContext spctx, string scope, string name)
        {
            // An empty or null scope searches the farm. An unknown scope name throws here.
            SPFeatureDefinitionScope sfds = ParseFeatureDefinitionScope(scope);
            return GetFeatureDefinitionByName(spctx, sfds, name);
        }

        /// <summary>
        /// Get a feature definition by its display name.
        /// </summary>
        /// <param name="spctx">The setup context.</param>
        /// <param name="scope">The feature definition scope or <b>null</b> to have it auto.</param>
        /// <param name="name">The feature name.</param>
        /// <returns>A <see cref="SPFeatureDefinition"/>, if a feature definition with the given name was found or <b>null</b>, if no feature definition was found.</returns>
        public static SPFeatureDefinition GetFeatureDefinitionByName(SetupContext spctx, SPFeatureDefinitionScope scope, string name)
        {
            SPFeatureDefinition result = null;

            // Lookup feature definition collection
            SPFeatureDefinitionCollection featureDefinitions = GetFeatureDefinitionsInScope(spctx, scope);
            if (featureDefinitions == null) {
                return null;
            }

            // Lookup feature by name
            try {
                // This uses the collection's own name indexer. TryGetFeatureId instead scans by
                // DisplayName case-insensitively, so the two can disagree for the same string.
                result = featureDefinitions[name];
                }
            catch (Exception ex) {
                spctx.Log.Warn(string.Format("Could not find feature '{0}'", name), ex);
            }

            return result;
        }

        #endregion

        #region Features

        /// <summary>
        /// Get the features in the farm, web application, site or web as given by the feature scope.
        /// <para>Automatic scope detection is not supported.</para>
        /// </summary>
        /// <param name="spctx">The setup context.</param>
        /// <param name="scope">The feature scope/location.</param>
        /// <returns>An <see cref="SPFeatureCollection"/>.</returns>
        private static SPFeatureCollection GetFeaturesInScope(SetupContext spctx, SPFeatureScope scope)
        {
            // Decide on scope
            switch (scope) {
                // None of these cases check spctx for null, unlike the definition lookup. Only
                // Farm works without a context.
                case SPFeatureScope.Web:
                    return spctx.Web.Features;
                case SPFeatureScope.Site:
                    return spctx.Site.Features;
                case SPFeatureScope.WebApplication:
                    return spctx.Site.WebApplication.Features;
                case SPFeatureScope.Farm:
                    // Farm features come from the content web service rather than from spctx.
                    return SPWebService.ContentService.Features;
                // ScopeInvalid also lands here. Automatic detection is handled by the caller.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Get a feature in the farm, web application, site or web.
        /// </summary>
        /// <param name="spctx">The setup context.</param>
        /// <param name="scope">The feature scope or <see cref="SPFeatureScope.ScopeInvalid"/> to have it auto.</param>
        /// <param name="id">The <see cref="Guid">feature id</see>.</param>
        /// <returns>A <see cref="SPFeature"/>, if a feature with the given id was found or <b>null</b>, if no feature was found.</returns>
        public static SPFeature GetFeatureInScope(SetupContext spctx, SPFeatureScope scope, Guid id)
        {
            SPFeature result = null;

            // Automatic case
            if (scope == SPFeatureScope.ScopeInvalid) {
                // Web feature or Site feature
                result = GetFeatureInScope(spctx, SPFeatureScope.Web, id);
                if (result == null) {
                    result = GetFeatureInScope(spctx, SPFeatureScope.Site, id);
                }
            }
            else {
                // Web, Site, Web Application, Farm
                SPFeatureCollection features = GetFeaturesInScope(spctx, scope);
                if (features == null) {
                    return null;
                }

                // Lookup failures are swallowed without logging, unlike the definition lookups,
                // and the method returns null.
                try {
                    result = features[id];
                }
                catch (Exception) {
                }
            }

            return result;
        }

        /// <summary>
        /// Parse the string and return the <see cref="SPFeatureDefinitionScope"/>.
        /// </summary>
        /// <param name="scope">The feature scope or <b>null</b> to have it auto.</param>
        /// <returns>One of the <see cref="SPFeatureDefinitionScope"/> values or <see cref="SPFeatureDefinitionScope.None"/>.</returns>
        public static SPFeatureDefinitionScope ParseFeatureDefinitionScope(string scope)
        {
            return ParseFeatureDefinitionScope(scope, SPFeatureDefinitionScope.None);
        }

        /// <summary>
        /// Parse the string and return the <see cref="SPFeatureDefinitionScope"/>.
        /// </summary>
        /// <param name="scope">The feature scope or <b>null</b> to have it auto.</param>
        /// <param name="defaultScope">The default <see cref="SPFeatureDefinitionScope">scope</see>.</param>
        /// <returns>One of the <see cref="SPFeatureDefinitionScope"/> values.</returns>
        public static SPFeatureDefinitionScope ParseFeatureDefinitionScope(string scope, SPFeatureDefinitionScope defaultScope)
        {
            // Null or empty input yields the default. Otherwise the name is parsed
            // case-insensitively, and an unknown name throws ArgumentException.
            if (string.IsNullOrEmpty(scope)) {
                return defaultScope;
            }

            // Parse the scope
            return (SPFeatureDefinitionScope)Enum.Parse(typeof(SPFeatureDefinitionScope), scope, true);
        }

        /// <summary>
        /// Try to get the feature id for the feature definition in the farm, web application, site, web.
        /// </summary>
        /// <param name="spctx">The setup context.</param>
        /// <param name="scope">The <see cref="SPFeatureDefinitionScope">scope</see>.</param>
        /// <param name="featureName">The feature name.</param>
        /// <param name="featureId">The feature id or <see cref="Guid.Empty"/>.</param>
        /// <returns><b>true</b> if a feature with the name was found or <b>false</b> otherwise.</returns>
        public static bool TryGetFeatureId(SetupContext spctx, SPFeatureDefinitionScope scope, string featureName, ref Guid featureId)
        {
            // The id is reset before any early return, so every false result leaves featureId as
            // Guid.Empty.
            featureId = Guid.Empty;

            if (string.IsNullOrEmpty(featureName)) {
                return false;
            }

            // Lookup feature definition collection
            SPFeatureDefinitionCollection featureDefinitions = GetFeatureDefinitionsInScope(spctx, scope);
            // This is null when the scope is Site or Web without a context, or any other unhandled
            // value.
            if (featureDefinitions == null) {
                return false;
            }

            return TryGetFeatureId(featureDefinitions, featureName, ref featureId);
        }

        /// <summary>
        /// Get a string list with the property names for a feature.
        /// </summary>
        /// <param name="feature">The <see cref="SPFeature"/>.</param>
        /// <returns>A list of strings.</returns>
        public static IList<string> GetFeaturePropertyNames(SPFeature feature)
        {
            // Property names
            List<string> result = new List<string>();

            // Add properties to the list
            foreach (SPFeatureProperty property in feature.Properties) {
                result.Add(property.Name);
            }

            return result;
        }

        private static bool TryGetFeatureId(SPFeatureDefinitionCollection featureDefinitions, string featureName, ref Guid featureId)
        {
            // This is reset again because the helper can be reached with any collection, and a
            // false result must never keep a stale id.
            featureId = Guid.Empty;

            if (string.IsNullOrEmpty(featureName)) {
                return false;
            }

            // Lookup feature by name in lookup collection
            foreach (SPFeatureDefinition sfd in featureDefinitions) {
                // The comparison is ordinal and ignores case, and a definition with a null
                // DisplayName never matches.
                if (featureName.Equals(sfd.DisplayName, StringComparison.OrdinalIgnoreCase)) {
                    featureId = sfd.Id;
                    return true;
                }
            }

            return false;
        }

        #endregion
    }
}
