using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using BrineRia.Common.Logging;
using System.Globalization;
using SPDisposeCheck;
using System.Web;

namespace BrineRia.SharePointExtensions {

    /// <summary>
    /// Helper class to work with features and feature properties.
    /// </summary>
    public sealed class FeatureUtility {
        /// <summary>
        /// There is one logger for the class, named after its full type name, and it is shared by
        /// all the static members.
        /// </summary>
        private static ILog s_log = LogFactory.GetLogger(typeof(FeatureUtility).FullName);

        /// <summary>
        /// A private constructor prevents instances, since every member is static.
        /// </summary>
        private FeatureUtility() {
        }

        /// <summary>
        /// Determines the web application based on the scope of the given feature.
        /// </summary>
        /// <param name="feature">Feature for the scope-based search</param>
        /// <returns>Scoping web application; otherwise, <c>null</c></returns>
        /// <remarks>
        /// Inpath the web application cannot determined based on the scope; in these cases <c>null</c>
        /// will be returned.
        /// </remarks>
        public static SPWebApplication GetFeatureWebApplication(SPFeature feature) {
            // Without a parent the scope casts below cannot run. Farm-scoped features also fall
            // through all branches, so they return null as well.
            if(feature.Parent == null)
                return null;

            SPWebApplication webapp = null;
            if(feature.Definition.Scope == SPFeatureScope.WebApplication) {
                webapp = (SPWebApplication)feature.Parent;
            }
            else if(feature.Definition.Scope == SPFeatureScope.Site) {
                // Site-scoped features have an SPSite parent and web-scoped ones an SPWeb parent.
                // The casts rely on this pairing of Scope and Parent type.
                webapp = ((SPSite)feature.Parent).WebApplication;
            }
            else if(feature.Definition.Scope == SPFeatureScope.Web) {
                webapp = ((SPWeb)feature.Parent).Site.WebApplication;
            }

            return webapp;
        }

        /// <summary>
        /// Returns the web application based on the feature definition.
        /// </summary>
        /// <param name="featureDef">Defines the feature</param>
        /// <returns>The web application, which deploy the feature or <c>null</c> if the web application can't determined; otherwise, <c>null</c></returns>
        /// <remarks>
        /// It's very easy to determine a web application bases on a feature definition, that belongs
        /// to a farm solution, because the solution deploys the feature to specific web applications.
        /// </remarks>
        public static Collection<SPWebApplication> GetFeatureWebApplications(SPFeatureDefinition featureDef) {
            return GetFeatureWebApplications(featureDef, false);
        }

        /// <summary>
        /// Returns the web application based on the feature definition.
        /// </summary>
        /// <param name="featureDef">Defines the feature</param>
        /// <param name="allWebapps">If <c>true</c>, the function returns all web applications if the feature isn't solution scoped; otherwise, <c>null</c></param>
        /// <returns>The web application, which deploy the feature or <c>null</c> if the web application can't determined.</returns>
        /// <remarks>
        /// It's very easy to determine a web application bases on a feature definition, that belongs
        /// to a farm solution, because the solution deploys the feature to specific web applications.
        /// </remarks>
        public static Collection<SPWebApplication> GetFeatureWebApplications(SPFeatureDefinition featureDef, bool allWebapps) {
            // This stays null unless a solution lookup succeeds or the fallback below fills it.
            Collection<SPWebApplication> webapps = null;

            var farm = featureDef.Farm;
            // Guid.Empty means the definition was not deployed by a solution, so no deployment
            // targets can be looked up.
            if(featureDef.SolutionId != Guid.Empty) {
                SPSolution sol = farm.Solutions[featureDef.SolutionId];
                if(sol != null) {
                    // The level check avoids building the String.Format message when debug output
                    // is off.
                    if(s_log.IsDebugEnabled)
                        s_log.Debug(String.Format("Getting applications for solution '{0}' ({1}).", sol.Name, featureDef.SolutionId));

                    // An exception from DeployedWebApplications is logged and swallowed. webapps
                    // then stays null, so the caller gets null, or the all-web-applications
                    // fallback when allWebapps is set.
                    try {
                        webapps = sol.DeployedWebApplications;
                    }
                    catch(Exception) {
                        if(s_log.IsWarnEnabled)
                            s_log.Warn(String.Format("Getting deployed applications for solution '{0}' ({1}) failed.", sol.Name, featureDef.SolutionId));
                    }
                }
                else if(s_log.IsDebugEnabled)
                    s_log.Debug(String.Format("No solution with id {0} found.", featureDef.SolutionId));
            }

            // The fallback applies only when allWebapps is set and the solution lookup gave
            // nothing: no solution id, no such solution, a failed read, or zero deployed
            // applications. In that case every non-administration web application of the content
            // service is returned, and any solution result is replaced.
            if(allWebapps) {
                if(webapps == null || webapps.Count == 0) {
                    SPWebService contentService = SPWebService.ContentService;
                    webapps = new Collection<SPWebApplication>();
                    foreach(SPWebApplication webapp in contentService.WebApplications) {

                        // only content web applications
                        if(!webapp.IsAdministrationWebApplication)
                            webapps.Add(webapp);
                    }
                }
            }

            // Without allWebapps the result can be null, or an empty collection when the solution
            // is deployed nowhere. Callers must handle both.
            return webapps;
        }

        /// <summary>
        /// Determines the site based on the scope of the given feature.
        /// </summary>
        /// <param name="feature">Feature for the scope-based search</param>
        /// <returns>Scoping site; otherwise, <c>null</c></returns>
        public static SPSite GetFeatureSite(SPFeature feature) {
            // Only Web and Site scopes resolve to a site; WebApplication and Farm return null.
            // Unlike GetFeatureWebApplication, there is no null check on Parent.
            SPSite site = null;
            if(feature.Definition.Scope == SPFeatureScope.Web) {
                site = ((SPWeb)feature.Parent).Site;
            }
            else if(feature.Definition.Scope == SPFeatureScope.Site) {
                site = (SPSite)feature.Parent;
            }
            return site;
        }

        /// <summary>
        /// Determines the web based on the scope of the given feature.
        /// </summary>
        /// <param name="feature">Feature for the scope-based search</param>
        /// <returns>Scoping web; otherwise, <c>null</c></returns>
        [SPDisposeCheckIgnore(SPDisposeCheckID.SPDisposeCheckID_140, "Returns Rootweb")]
        public static SPWeb GetFeatureWeb(SPFeature feature) {
            // WebApplication and Farm scopes have no web, so they return null.
            SPWeb web = null;
            if(feature.Definition.Scope == SPFeatureScope.Web) {
                web = (SPWeb)feature.Parent;
            }
            else if(feature.Definition.Scope == SPFeatureScope.Site) {
                // The returned RootWeb belongs to the scoping site and is not disposed here. The
                // attribute above exempts this method from the dispose check for that reason.
                SPSite scopingSite = (SPSite)feature.Parent;
                web = scopingSite.RootWeb;
            }
            return web;
        }

        /// <summary>
        /// Returns whether the specified feature in the given context is enabled.
        /// </summary>
        /// <param name="ctx">SharePoint context</param>
        /// <param name="featureId">Guid of the feature</param>
        /// <param name="scope">Scope in which the feature should activated</param>
        /// <returns><c>true</c> if a feature with the given id exists; otherwise, <c>false</c></returns>
        /// <remarks>
        /// Use <paramref name="scope"/> to check the feature activation for the specific scope (e.g. web).
        /// </remarks>
        public static bool IsFeatureEnabled(SharePointContext ctx, Guid featureId, SPFeatureScope scope) {
            // Scope values other than the four handled below leave the result false.
            bool enabled = false;

            if(scope == SPFeatureScope.Web) {
                enabled = IsFeatureEnabled(ctx.Web, featureId);
            }
            else if(scope == SPFeatureScope.Site) {
                enabled = IsFeatureEnabled(ctx.Site, featureId);
            }
            else if(scope == SPFeatureScope.WebApplication) {
                // The web application scope is resolved through the context's current site.
                enabled = IsFeatureEnabled(ctx.Site.WebApplication, featureId);
            }
            else if(scope == SPFeatureScope.Farm) {
                // The farm check does not use ctx at all.
                enabled = IsFarmFeatureEnabled(featureId);
            }

            return enabled;
        }

        /// <summary>
        /// Returns whether the specified feature in the given context is enabled.
        /// </summary>
        /// <param name="ctx">SharePoint context</param>
        /// <param name="featureId">Guid of the feature</param>
        /// <param name="scope">Scope in which the feature should activated</param>
        /// <returns><c>true</c> if a feature with the given id exists; otherwise, <c>false</c></returns>
        /// <remarks>
        /// Use <paramref name="scope"/> to check the feature activation for the specific scope (e.g. web).
        /// </remarks>
        public static bool IsFeatureEnabled(SPContext ctx, Guid featureId, SPFeatureScope scope) {
            // This is the same dispatch as the SharePointContext overload, so scopes not handled
            // below also give false.
            bool enabled = false;

            if(scope == SPFeatureScope.Web) {
                enabled = IsFeatureEnabled(ctx.Web, featureId);
            }
            else if(scope == SPFeatureScope.Site) {
                enabled = IsFeatureEnabled(ctx.Site, featureId);
            }
            else if(scope == SPFeatureScope.WebApplication) {
                enabled = IsFeatureEnabled(ctx.Site.WebApplication, featureId);
            }
            else if(scope == SPFeatureScope.Farm) {
                enabled = IsFarmFeatureEnabled(featureId);
            }

            return enabled;
        }

        /// <summary>
        /// Searches for a farm-scoped feature with the given id.
        /// </summary>
        /// <param name="featureId">Guid of the feature</param>
        /// <returns><c>true</c> if a feature with the given id exists; otherwise, <c>false</c></returns>
        /// <remarks>
        /// Use this function to search for activated farm-scoped features.
        /// </remarks>
        public static bool IsFarmFeatureEnabled(Guid featureId) {
            // Unlike the other IsFeatureEnabled overloads, this does not go through the guarded
            // helper. An exception from the indexer reaches the caller.
            return SPWebService.ContentService.Features[featureId] != null;
        }

        /// <summary>
        /// Returns whether the given feature id belongs to an activated feature within the web application.
        /// </summary>
        /// <param name="webapp">Web application to lookup features</param>
        /// <param name="featureId">Guid of the feature</param>
        /// <returns><c>true</c> if a feature with the given id exists; otherwise, <c>false</c></returns>
        /// <remarks>
        /// Use this function to search for activated web-application-scoped features.
        /// </remarks>
        public static bool IsFeatureEnabled(SPWebApplication webapp, Guid featureId) {
            return IsFeatureEnabled(webapp.Features, featureId);
        }

        /// <summary>
        /// Returns whether the given feature id belongs to an activated feature within the site collection.
        /// </summary>
        /// <param name="site">Site collection to lookup features</param>
        /// <param name="featureId">Guid of the feature</param>
        /// <returns><c>true</c> if a feature with the given id exists; otherwise, <c>false</c></returns>
        /// <remarks>
        /// Use this function to search for activated site-collection-scoped features.
        /// </remarks>
        public static bool IsFeatureEnabled(SPSite site, Guid featureId) {
            return IsFeatureEnabled(site.Features, featureId);
        }

        /// <summary>
        /// Returns whether the given feature id belongs to an activated feature within the web site.
        /// </summary>
        /// <param name="web">Web site to lookup features</param>
        /// <param name="featureId">Guid of the feature</param>
        /// <returns><c>true</c> if a feature with the given id exists; otherwise, <c>false</c></returns>
        /// <remarks>
        /// Use this function to search for activated web-scoped features.
        /// </remarks>
        public static bool IsFeatureEnabled(SPWeb web, Guid featureId) {
            return IsFeatureEnabled(web.Features, featureId);
        }

        /// <summary>
        /// A null collection and any exception from the indexer both give false. So a feature whose
        /// definition fails to load reads as not enabled rather than throwing to the caller.
        /// </summary>
        private static bool IsFeatureEnabled(SPFeatureCollection features, Guid featureId) {
            if(features == null)
                return false;

            try {
                return features[featureId] != null;
            }
            catch(Exception) {
                // invalid feature xml
            }

            return false;
        }

        /// <summary>
        /// Returns whether the given feature is available within the web application.
        /// </summary>
        /// <param name="application">Web application to lookup the features</param>
        /// <param name="featureId">Id of the feature</param>
        /// <returns><c>true</c> if a feature with the given id exists; otherwise, <c>false</c></returns>
        /// <remarks>
        /// Use this function to search for web-application-scoped features.
        /// </remarks>
        public static bool IsFeatureAvailable(SPWebApplication application, string featureId) {
            // The string must be a valid Guid. Null throws ArgumentNullException and malformed
            // text throws FormatException, before any lookup.
            return IsFeatureAvailable(application, new Guid(featureId));
        }

        /// <summary>
        /// Returns whether the given feature is available within the web application.
        /// </summary>
        /// <param name="application">Web application to lookup the features</param>
        /// <param name="featureId">Guid of the feature</param>
        /// <returns><c>true</c> if a feature with the given id exists; otherwise, <c>false</c></returns>
        /// <remarks>
        /// Use this function to search for web-application-scoped features.
        /// </remarks>
        public static bool IsFeatureAvailable(SPWebApplication application, Guid featureId) {
            // This compares DefinitionId across the whole collection instead of using the indexer,
            // so it costs time linear in the number of features. Exceptions during enumeration are
            // not caught.
            foreach(SPFeature feature in application.Features) {
                if(feature.DefinitionId == featureId)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns whether the given feature is available within the site collection.
        /// </summary>
        /// <param name="site">Site to lookup the features</param>
        /// <param name="featureId">Id of the feature</param>
        /// <returns><c>true</c> if a feature with the given id exists; otherwise, <c>false</c></returns>
        /// <remarks>
        /// Use this function to search for site-collection-scoped features.
        /// </remarks>
        public static bool IsFeatureAvailable(SPSite site, string featureId) {
            return IsFeatureAvailable(site, new Guid(featureId));
        }

        /// <summary>
        /// Returns whether the given feature is available within the site collection.
        /// </summary>
        /// <param name="site">Site to lookup the features</param>
        /// <param name="featureId">Guid of the feature</param>
        /// <returns><c>true</c> if a feature with the given id exists; otherwise, <c>false</c></returns>
        /// <remarks>
        /// Use this function to search for site-collection-scoped features.
        /// </remarks>
        public static bool IsFeatureAvailable(SPSite site, Guid featureId) {
            foreach(SPFeature feature in site.Features) {
                if(feature.DefinitionId == featureId)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns whether the given feature is available within the web site.
        /// </summary>
        /// <param name="web">Web site to lookup the features</param>
        /// <param name="featureId">Id of the feature</param>
        /// <returns><c>true</c> if a feature with the given id exists; otherwise, <c>false</c></returns>
        /// <remarks>
        /// Use this function to search for web-scoped features.
        /// </remarks>
        public static bool IsFeatureAvailable(SPWeb web, string featureId) {
            return IsFeatureAvailable(web, new Guid(featureId));
        }

        /// <summary>
        /// Returns whether the given feature is available within the web site.
        /// </summary>
        /// <param name="web">Web site to lookup the feature</param>
        /// <param name="featureId">Guid of the feature</param>
        /// <returns><c>true</c> if a feature with the given id exists; otherwise, <c>false</c></returns>
        /// <remarks>
        /// Use this function to search for web-scoped features.
        /// </remarks>
        public static bool IsFeatureAvailable(SPWeb web, Guid featureId) {
            foreach(SPFeature feature in web.Features) {
                if(feature.DefinitionId == featureId)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns whether the given feature is installed within the farm.
        /// </summary>
        /// <param name="featureId">Id of the feature</param>
        /// <returns><c>true</c> if the feature is installed; otherwise, <c>false</c></returns>
        public static bool IsFeatureInstalled(string featureId) {
            return IsFeatureInstalled(new Guid(featureId));
        }

        /// <summary>
        /// Returns whether the given feature is installed within the farm.
        /// </summary>
        /// <param name="featureId">Guid of the feature</param>
        /// <returns><c>true</c> if the feature is installed; otherwise, <c>false</c></returns>
        public static bool IsFeatureInstalled(Guid featureId) {
            // This is a linear scan of all farm feature definitions, and it does not consider
            // scope. Use the scope overload to also match the definition scope.
            foreach(SPFeatureDefinition featureDef in SPFarm.Local.FeatureDefinitions) {
                if(featureDef.Id == featureId)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns whether the given feature is installed within the farm and is scoped as specified.
        /// </summary>
        /// <param name="scope">Scope to lookup the feature</param>
        /// <param name="guid">Id of the feature</param>
        /// <returns><c>true</c> if the feature is installed within the farm and is scoped as specified; otherwise, <c>false</c></returns>
        public static bool IsFeatureInstalled(SPFeatureScope scope, Guid guid) {
            // A missing definition, a scope mismatch, or any exception from the lookup all give
            // false.
            SPFarm farm = SPFarm.Local;
            try {
                SPFeatureDefinition def = farm.FeatureDefinitions[guid];
                if(def != null)
                    return def.Scope == scope;
            }
            catch(Exception) {
            }

            return false;
        }

        /// <summary>
        /// Try to get the feature id for the given feature name.
        /// </summary>
        /// <param name="featureName">The feature name</param>
        /// <param name="featureId">The feature id</param>
        /// <remarks>
        /// Uses an ordinal ignore case comparison to get the feature id.
        /// </remarks>
        public static bool TryGetFeatureId(string featureName, ref Guid featureId) {
            // featureId is reset before the name check, so callers always see Guid.Empty after a
            // false result.
            featureId = Guid.Empty;
            if(String.IsNullOrEmpty(featureName))
                return false;

            return TryGetFeatureId(SPFarm.Local.FeatureDefinitions, featureName, ref featureId);
        }

        /// <summary>
        /// Farm scope never reads spctx, so it works with a null context. Site and Web return null
        /// for a null context, as does any other scope value.
        /// </summary>
        public static SPFeatureDefinitionCollection GetFeatureDefinitionsInScope(SharePointContext spctx, SPFeatureDefinitionScope scope) {
            if(scope == SPFeatureDefinitionScope.Farm)
                return SPFarm.Local.FeatureDefinitions;

            if(spctx == null)
                return null;

            if(scope == SPFeatureDefinitionScope.Site)
                return spctx.Site.FeatureDefinitions;

            if(scope == SPFeatureDefinitionScope.Web)
                return spctx.Web.FeatureDefinitions;
            return null;
        }

        /// <summary>
        /// Try to get the feature id for the given feature name within the specified definition scope.
        /// </summary>
        /// <param name="spctx">SharePoint context</param>
        /// <param name="scope">Feature scope</param>
        /// <param name="featureName">The feature name</param>
        /// <param name="featureId">The feature id</param>
        /// <returns><c>true</c>, if the feature was found; otherwise, <c>false</c></returns>
        /// <remarks>
        /// Uses an ordinal ignore case comparison to get the feature id.
        /// </remarks>
        public static bool TryGetFeatureId(SharePointContext spctx, SPFeatureDefinitionScope scope, string featureName, ref Guid featureId) {
            // featureId is cleared first, so a failed lookup leaves Guid.Empty in the caller's
            // variable.
            featureId = Guid.Empty;
            if(String.IsNullOrEmpty(featureName)) {
                return false;
            }

            // A null collection covers three cases: a null context for Site or Web scope, and any
            // scope other than Farm, Site or Web.
            SPFeatureDefinitionCollection definitions = GetFeatureDefinitionsInScope(spctx, scope);
            if(definitions == null)
                return false;

            return TryGetFeatureId(definitions, featureName, ref featureId);
        }

        /// <summary>
        /// The first definition whose DisplayName matches, ignoring case ordinally, wins. With
        /// duplicate display names the result depends on enumeration order. A null DisplayName
        /// never matches.
        /// </summary>
        private static bool TryGetFeatureId(SPFeatureDefinitionCollection featureDefinitions, string featureName, ref Guid featureId) {
            featureId = Guid.Empty;
            if(String.IsNullOrEmpty(featureName))
                return false;

            foreach(SPFeatureDefinition featureDef in featureDefinitions) {
                if(featureName.Equals(featureDef.DisplayName, StringComparison.OrdinalIgnoreCase)) {
                    featureId = featureDef.Id;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the value of the property with the given <paramref name="name"/> from feature instance.
        /// </summary>
        /// <param name="feature">The deployed feature instance in the content database</param>
        /// <param name="name">Name of the feature property</param>
        /// <returns>The value of the requested feature property or <c>null</c>, if the property doesn't exists</returns>
        public static string GetProperty(SPFeature feature, string name) {
            // A null default means a missing property comes back as null.
            return GetProperty(feature, name, null);
        }

        /// <summary>
        /// Returns the value of the property with the given <paramref name="name"/> from feature instance.
        /// </summary>
        /// <param name="feature">The deployed feature instance in the content database</param>
        /// <param name="name">Name of the feature property</param>
        /// <param name="defValue">The default value, if the feature is not deployed or the feature has not the requested feature property</param>
        /// <returns>The value of the requested feature property or default value, if the property is not defined</returns>
        public static string GetProperty(SPFeature feature, string name, string defValue) {
            // A property that exists but holds a null value falls back to defValue. An empty
            // string is returned as it is, which is why the numeric overloads test for
            // IsNullOrEmpty.
            string value = defValue;
            SPFeatureProperty fp = feature.Properties[name];

            if(fp == null)
                return defValue;

            if(fp.Value != null)
                value = fp.Value;

            return value;
        }

        /// <summary>
        /// Returns the value of the property with the given <paramref name="name"/> from feature instance.
        /// </summary>
        /// <param name="feature">The deployed feature instance in the content database</param>
        /// <param name="name">Name of the feature property</param>
        /// <param name="defValue">The default value, if the feature is not deployed or the feature has not the requested feature property</param>
        /// <returns>The value of the requested feature property or default value, if the property is not defined</returns>
        public static bool GetProperty(SPFeature feature, string name, bool defValue) {
            bool value = defValue;
            SPFeatureProperty fp = feature.Properties[name];

            if(fp == null)
                return defValue;

            if(fp.Value != null) {
                // Boolean.TryParse ignores case and surrounding whitespace, so "true", " TRUE "
                // and "True" all read as true. "True"/"False" is the form the bool SetProperty
                // overload writes.
                Boolean.TryParse(fp.Value, out value);
            }

            return value;
        }

        /// <summary>
        /// Returns the value of the property with the given <paramref name="name"/> from feature instance.
        /// </summary>
        /// <param name="feature">The deployed feature instance in the content database</param>
        /// <param name="name">Name of the feature property</param>
        /// <param name="defValue">The default value, if the feature is not deployed or the feature has not the requested feature property</param>
        /// <returns>The value of the requested feature property or default value, if the property is not defined</returns>
        public static int GetProperty(SPFeature feature, string name, int defValue) {
            // Only a missing, null or empty value yields defValue. Any other text must be a valid
            // Int32, or Parse throws FormatException or OverflowException. For example,
            // "3000000000" overflows. Parsing here uses the current culture, while the int
            // SetProperty overload writes with InvariantCulture.
            string value = GetProperty(feature, name, null);
            if(string.IsNullOrEmpty(value))
                return defValue;

            return Int32.Parse(value);
        }

        /// <summary>
        /// Returns the value of the property with the given <paramref name="name"/> from feature instance.
        /// </summary>
        /// <param name="feature">The deployed feature instance in the content database</param>
        /// <param name="name">Name of the feature property</param>
        /// <param name="defValue">The default value, if the feature is not deployed or the feature has not the requested feature property</param>
        /// <returns>The value of the requested feature property or default value, if the property is not defined</returns>
        public static long GetProperty(SPFeature feature, string name, long defValue) {
            string value = GetProperty(feature, name, null);
            if(string.IsNullOrEmpty(value))
                return defValue;

            return Int64.Parse(value);
        }

        /// <summary>
        /// Returns the value of the property with the given <paramref name="name"/> from feature instance.
        /// </summary>
        /// <param name="feature">The deployed feature instance in the content database</param>
        /// <param name="name">Name of the feature property</param>
        /// <param name="defValue">The default value, if the feature is not deployed or the feature has not the requested feature property</param>
        /// <returns>The value of the requested feature property or default value, if the property is not defined</returns>
        public static float GetProperty(SPFeature feature, string name, float defValue) {
            string value = GetProperty(feature, name, null);
            if(string.IsNullOrEmpty(value))
                return defValue;

            // InvariantCulture makes "1.5" read as 1.5 whatever the server culture. This matches
            // the float SetProperty overload, which also writes invariant text. Text that does not
            // parse throws instead of falling back to defValue.
            return Single.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the value of the property with the given <paramref name="name"/> from feature instance.
        /// </summary>
        /// <param name="feature">The deployed feature instance in the content database</param>
        /// <param name="name">Name of the feature property</param>
        /// <param name="defValue">The default value, if the feature is not deployed or the feature has not the requested feature property</param>
        /// <returns>The value of the requested feature property or default value, if the property is not defined</returns>
        public static double GetProperty(SPFeature feature, string name, double defValue) {
            string value = GetProperty(feature, name, null);
            if(string.IsNullOrEmpty(value))
                return defValue;

            // Invariant parsing pairs with the double SetProperty overload. A value of 2.25 is
            // stored as "2.25" and read back as 2.25 on any culture.
            return Double.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the value of the property with the given <paramref name="name"/> from feature instance.
        /// </summary>
        /// <param name="feature">The deployed feature instance in the content database</param>
        /// <param name="name">Name of the feature property</param>
        /// <param name="defValue">The default value, if the feature is not deployed or the feature has not the requested feature property</param>
        /// <returns>The value of the requested feature property or default value, if the property is not defined</returns>
        public static Guid GetProperty(SPFeature feature, string name, Guid defValue) {
            string value = GetProperty(feature, name, null);
            if(string.IsNullOrEmpty(value))
                return defValue;

            // A non-empty value that is not a valid Guid throws FormatException. The Guid
            // SetProperty overload writes the hyphenated 36-character form, which this constructor
            // reads back.
            return new Guid(value);
        }

        /// <summary>
        /// Returns the value of the property with the given <paramref name="name"/> from feature definition.
        /// </summary>
        /// <param name="featureDef">The feature definition in the farm</param>
        /// <param name="name">Name of the feature property</param>
        /// <returns>The value of the requested feature property or <c>null</c>, if the property is not defined</returns>
        public static string GetProperty(SPFeatureDefinition featureDef, string name) {
            // A null default means a property missing from the definition comes back as null.
            return GetProperty(featureDef, name, null);
        }

        /// <summary>
        /// Returns the value of the property with the given <paramref name="name"/> from feature definition.
        /// </summary>
        /// <param name="featureDef">The feature definition in the farm</param>
        /// <param name="name">Name of the feature property</param>
        /// <param name="defValue">The default value, if the feature definition does'nt the requested feature property</param>
        /// <returns>The value of the requested feature property or default value, if the property is not defined</returns>
        public static string GetProperty(SPFeatureDefinition featureDef, string name, string defValue) {
            // This applies the same rules as the instance overload: a null property value falls
            // back to defValue, and an empty string is returned as it is.
            string value = defValue;
            SPFeatureProperty fp = featureDef.Properties[name];

            if(fp == null)
                return defValue;

            if(fp.Value != null)
                value = fp.Value;

            return value;
        }

        /// <summary>
        /// Returns the value of the property with the given <paramref name="name"/> from feature definition.
        /// </summary>
        /// <param name="featureDef">The feature definition in the farm</param>
        /// <param name="name">Name of the feature property</param>
        /// <param name="defValue">The default value, if the feature definition does'nt the requested feature property</param>
        /// <returns>The value of the requested feature property or default value, if the property is not defined</returns>
        public static bool GetProperty(SPFeatureDefinition featureDef, string name, bool defValue) {
            bool value = defValue;
            SPFeatureProperty fp = featureDef.Properties[name];

            if(fp == null)
                return defValue;

            if(fp.Value != null) {
                Boolean.TryParse(fp.Value, out value);
            }

            return value;
        }

        /// <summary>
        /// Returns the value of the property with the given <paramref name="name"/> from feature definition.
        /// </summary>
        /// <param name="featureDef">The feature definition in the farm</param>
        /// <param name="name">Name of the feature property</param>
        /// <param name="defValue">The default value, if the feature definition does'nt the requested feature property</param>
        /// <returns>The value of the requested feature property or default value, if the property is not defined</returns>
        public static int GetProperty(SPFeatureDefinition featureDef, string name, int defValue) {
            // As with the instance overload, empty text gives defValue, and invalid text throws
            // from Parse under the current culture.
            string value = GetProperty(featureDef, name, null);
            if(string.IsNullOrEmpty(value))
                return defValue;

            return Int32.Parse(value);
        }

        /// <summary>
        /// Returns the value of the property with the given <paramref name="name"/> from feature definition.
        /// </summary>
        /// <param name="featureDef">The feature definition in the farm</param>
        /// <param name="name">Name of the feature property</param>
        /// <param name="defValue">The default value, if the feature definition does'nt the requested feature property</param>
        /// <returns>The value of the requested feature property or default value, if the property is not defined</returns>
        public static long GetProperty(SPFeatureDefinition featureDef, string name, long defValue) {
            string value = GetProperty(featureDef, name, null);
            if(string.IsNullOrEmpty(value))
                return defValue;

            return Int64.Parse(value);
        }

        /// <summary>
        /// Returns the value of the property with the given <paramref name="name"/> from feature definition.
        /// </summary>
        /// <param name="featureDef">The feature definition in the farm</param>
        /// <param name="name">Name of the feature property</param>
        /// <param name="defValue">The default value, if the feature definition does'nt the requested feature property</param>
        /// <returns>The value of the requested feature property or default value, if the property is not defined</returns>
        public static float GetProperty(SPFeatureDefinition featureDef, string name, float defValue) {
            string value = GetProperty(featureDef, name, null);
            if(string.IsNullOrEmpty(value))
                return defValue;

            return Single.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the value of the property with the given <paramref name="name"/> from feature definition.
        /// </summary>
        /// <param name="featureDef">The feature definition in the farm</param>
        /// <param name="name">Name of the feature property</param>
        /// <param name="defValue">The default value, if the feature definition does'nt the requested feature property</param>
        /// <returns>The value of the requested feature property or default value, if the property is not defined</returns>
        public static double GetProperty(SPFeatureDefinition featureDef, string name, double defValue) {
            string value = GetProperty(featureDef, name, null);
            if(string.IsNullOrEmpty(value))
                return defValue;

            return Double.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the value of the property with the given <paramref name="name"/> from feature definition.
        /// </summary>
        /// <param name="featureDef">The feature definition in the farm</param>
        /// <param name="name">Name of the feature property</param>
        /// <param name="defValue">The default value, if the feature definition does'nt the requested feature property</param>
        /// <returns>The value of the requested feature property or default value, if the property is not defined</returns>
        public static Guid GetProperty(SPFeatureDefinition featureDef, string name, Guid defValue) {
            string value = GetProperty(featureDef, name, null);
            if(string.IsNullOrEmpty(value))
                return defValue;

            return new Guid(value);
        }

        /// <summary>
        /// Set or update a feature property of the given feature property collection.
        /// </summary>
        /// <param name="featureProps">The feature property collection</param>
        /// <param name="propName">Name of the feature property</param>
        /// <param name="propValue">Value to set</param>
        public static void SetProperty(SPFeaturePropertyCollection featureProps, string propName, string propValue) {
            // If the name is not present a new property is added; otherwise the existing one is
            // changed in place, so no duplicate name is created. Nothing here calls Update on the
            // collection, so persisting is left to the caller.
            var prop = featureProps[propName];
            if(prop == null) {
                prop = new SPFeatureProperty(propName, propValue);
                featureProps.Add(prop);
            }
            else {
                prop.Value = propValue;
            }
        }

        /// <summary>
        /// Set or update a feature property of the given feature property collection.
        /// </summary>
        /// <param name="featureProps">The feature property collection</param>
        /// <param name="propName">Name of the feature property</param>
        /// <param name="propValue">Value to set</param>
        public static void SetProperty(SPFeaturePropertyCollection featureProps, string propName, bool propValue) {
            // bool.ToString writes "True" or "False", which the bool GetProperty overloads parse
            // back.
            SetProperty(featureProps, propName, propValue.ToString());
        }

        /// <summary>
        /// Set or update a feature property of the given feature property collection.
        /// </summary>
        /// <param name="featureProps">The feature property collection</param>
        /// <param name="propName">Name of the feature property</param>
        /// <param name="propValue">Value to set</param>
        public static void SetProperty(SPFeaturePropertyCollection featureProps, string propName, Guid propValue) {
            // Guid.ToString writes the hyphenated form that the Guid constructor in GetProperty
            // parses back.
            SetProperty(featureProps, propName, propValue.ToString());
        }

        /// <summary>
        /// Set or update a feature property of the given feature property collection.
        /// </summary>
        /// <param name="featureProps">The feature property collection</param>
        /// <param name="propName">Name of the feature property</param>
        /// <param name="propValue">Value to set</param>
        public static void SetProperty(SPFeaturePropertyCollection featureProps, string propName, int propValue) {
            // Invariant formatting keeps the stored text independent of the server culture, so it
            // matches what the GetProperty overloads expect.
            SetProperty(featureProps, propName, propValue.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Set or update a feature property of the given feature property collection.
        /// </summary>
        /// <param name="featureProps">The feature property collection</param>
        /// <param name="propName">Name of the feature property</param>
        /// <param name="propValue">Value to set</param>
        public static void SetProperty(SPFeaturePropertyCollection featureProps, string propName, long propValue) {
            SetProperty(featureProps, propName, propValue.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Set or update a feature property of the given feature property collection.
        /// </summary>
        /// <param name="featureProps">The feature property collection</param>
        /// <param name="propName">Name of the feature property</param>
        /// <param name="propValue">Value to set</param>
        public static void SetProperty(SPFeaturePropertyCollection featureProps, string propName, float propValue) {
            // Invariant text keeps the decimal separator as '.', which matches the invariant parse
            // in GetProperty.
            SetProperty(featureProps, propName, propValue.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Set or update a feature property of the given feature property collection.
        /// </summary>
        /// <param name="featureProps">The feature property collection</param>
        /// <param name="propName">Name of the feature property</param>
        /// <param name="propValue">Value to set</param>
        public static void SetProperty(SPFeaturePropertyCollection featureProps, string propName, double propValue) {
            SetProperty(featureProps, propName, propValue.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Check if a feature collection with the given <paramref name="featureString"/> is deployed.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="featureString"></param>
        /// <returns>Returns true if the given feature string is deployed for the current context</returns>
        public static bool HasFeatures(SPContext context, string featureString) {
            // Null or empty text means no features are required, so the check passes without
            // touching any context.
            if(String.IsNullOrEmpty(featureString))
                return true;

            var featureGuids = ParseFeatures(featureString);
            return HasFeatures(context, featureGuids);
        }

        /// <summary>
        /// Check if a feature collection with the given <paramref name="featureGuids"/> is deployed.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="featureGuids"></param>
        /// <returns>Returns true if the given feature collection is deployed for the current context</returns>
        public static bool HasFeatures(SPContext context, ICollection<Guid> featureGuids) {
            // A null context falls back to the current request context. Outside a request that is
            // null too, and the result is false.
            if(context == null)
                context = SPContext.Current;

            if(context != null) {
                SPWeb web = context.Web;
                return HasFeatures(web, featureGuids);
            }

            return false;
        }

        /// <summary>
        /// Check if a feature collection with the given <paramref name="featureGuids"/> is deployed.
        /// </summary>
        /// <param name="web"></param>
        /// <param name="featureGuids"></param>
        /// <returns>Returns true if the given feature collection is deployed for the given web</returns>
        public static bool HasFeatures(SPWeb web, ICollection<Guid> featureGuids) {
            // This check runs before the null check on web, so an empty or null list counts as
            // satisfied even when no web is available.
            if(featureGuids == null || featureGuids.Count == 0)
                return true;

            if(web != null) {
                foreach(Guid featureId in featureGuids) {
                    // Every id must be activated on the web, and one miss returns false. For
                    // "g1;g2" with only g1 active, the result is false. A feature whose Definition
                    // is null counts as missing too.
                    SPFeature feature = web.Features[featureId];
                    if(feature == null || feature.Definition == null) {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the feature with the given id within a guid/scope pair already parsed from query string
        /// </summary>
        /// <param name="hctx">HTTP context</param>
        /// <returns>Returns the feature object from the query string scope with the given id</returns>
        public static SPFeature GetFeatureByScopeId(HttpContext hctx, string scopeStr, string idStr) {
            // The context is resolved from hctx, so this works for any request whose HttpContext
            // is passed in.
            var spctx = SPContext.GetContext(hctx);
            return GetFeatureByScopeId(spctx, scopeStr, idStr);
        }

        /// <summary>
        /// Returns the feature with the given id within a guid/scope pair already parsed from query string
        /// </summary>
        /// <param name="spctx">SharePoint context</param>
        /// <param name="scopeStr">Scope string value from query "Scope"</param>
        /// <param name="idStr">Id string value from query "ID"</param>
        /// <returns>Returns the feature object from the query string scope with the given id</returns>
        public static SPFeature GetFeatureByScopeId(SPContext spctx, string scopeStr, string idStr) {
            // Empty as well as null ids raise ArgumentNullException. A malformed id throws
            // FormatException from the Guid constructor just below.
            if(String.IsNullOrEmpty(idStr))
                throw new ArgumentNullException("idStr", "Missing feature id");

            // defaults
            SPFeatureScope scope = SPFeatureScope.Web;

            // parse values
            Guid id = new Guid(idStr);
            // Without a scope value the Web scope is used. Parsing ignores case, so "site" gives
            // Site, and an unknown name throws ArgumentException. A numeric string parses to any
            // value, even one with no named member. Such a scope reaches GetFeaturesInScope, which
            // returns null, so the result is null.
            if(!String.IsNullOrEmpty(scopeStr)) {
                scope = (SPFeatureScope)Enum.Parse(typeof(SPFeatureScope), scopeStr, true);
            }

            return GetFeatureByScopeId(spctx, scope, id);
        }

        /// <summary>
        /// Returns the feature with the given id within the given scope
        /// </summary>
        /// <param name="spctx">SharePoint context</param>
        /// <param name="scope">Scope of the feature</param>
        /// <param name="id">Id of the feature</param>
        /// <returns>Returns the feature object from the given scope with the given id</returns>
        public static SPFeature GetFeatureByScopeId(SPContext spctx, SPFeatureScope scope, Guid id) {
            // A null collection comes only from an unrecognized scope value.
            SPFeatureCollection features = GetFeaturesInScope(spctx, scope);
            if(features == null)
                return null;

            SPFeature feature = null;
            // Exceptions from the indexer are swallowed, so a failed lookup and an absent feature
            // both return null.
            try {
                feature = features[id];
            }
            catch(Exception) {
            }

            return feature;
        }

        /// <summary>
        /// Returns the feature with the given id within a guid/scope pair already parsed from query string
        /// </summary>
        /// <param name="hctx">HTTP context</param>
        /// <returns>Returns the feature object from the query string scope with the given id</returns>
        internal static SPFeature GetFeatureByQuery(HttpContext hctx) {
            // A request without an "ID" parameter leads to ArgumentNullException further down. A
            // request without "Scope" defaults to Web scope.
            string scopeStr = hctx.Request.QueryString["Scope"];
            string idStr = hctx.Request.QueryString["ID"];

            // The SharePoint context is taken from the given HTTP context rather than
            // SPContext.Current.
            var spctx = SPContext.GetContext(hctx);
            return GetFeatureByScopeId(spctx, scopeStr, idStr);
        }

        /// <summary>
        /// Splits on both ',' and ';', so "g1,g2;g3" yields three ids. Segments are not filtered,
        /// so an empty one throws FormatException from the Guid constructor. For example, "g1;;g2"
        /// or a trailing ";" has an empty segment and throws.
        /// </summary>
        private static Guid[] ParseFeatures(string featureString) {
            if(String.IsNullOrEmpty(featureString))
                return null;

            List<Guid> featureGuids = new List<Guid>();

            string[] split = featureString.Split(new char[] { ',', ';' });
            foreach(string id in split) {
                Guid featureId = new Guid(id);
                featureGuids.Add(featureId);
            }

            return featureGuids.ToArray();
        }

        /// <summary>
        /// Only Farm works without spctx. Web, Site and WebApplication dereference it, so it must
        /// be non-null for them. Any other scope value gives null.
        /// </summary>
        private static SPFeatureCollection GetFeaturesInScope(SPContext spctx, SPFeatureScope scope) {
            switch(scope) {
                case SPFeatureScope.Web:
                    return spctx.Web.Features;
                case SPFeatureScope.Site:
                    return spctx.Site.Features;
                case SPFeatureScope.WebApplication:
                    return spctx.Site.WebApplication.Features;
                case SPFeatureScope.Farm:
                    return SPWebService.ContentService.Features;
                default:
                    return null;
            }
        }
    }
}
