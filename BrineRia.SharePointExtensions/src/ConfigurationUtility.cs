/*
 * Turns a configuration name into a SharePointListConfiguration, and then into the SharePoint
 * site, web, list or folder that configuration points to. A plain name is either a .NET
 * configuration section or, when it starts with farm:, webapp:, site: or web:, an XML property
 * stored in SharePoint that SharepointConfigurationResolver reads and parses. Parsed results are
 * kept in CacheUtility under a key that also names the owning site, web, web application or farm.
 * A name of the form map#key first loads a SharePointMappingConfiguration the same way and then
 * picks the list configuration for that key. InvalidateConfig removes the cache keys that
 * GetConfig fills, and the remaining helpers read site, web, list, folder, field, view and
 * list-reference values from a loaded configuration.
 */
using System;
using System.Collections.Generic;

using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Xml;
using System.Configuration;

using BrineRia.Common.Resources;

namespace BrineRia.SharePointExtensions
{
    public sealed class ConfigurationUtility
    {
        /// <summary>
        /// Used only for debug messages when a list or mapping configuration is built from
        /// SharePoint XML.
        /// </summary>
        private static BrineRia.Common.Logging.ILog s_log =  BrineRia.Common.Logging.LogFactory.GetLogger(typeof(ConfigurationUtility).FullName);

        /// <summary>
        /// The '#' that splits a mapping name from the key inside it. It is held as an array so it
        /// can be passed straight to string.Split.
        /// </summary>
        private static char[] configSeparator = { '#' };

        /// <summary>
        /// Private, so the class is used only through its static members.
        /// </summary>
        private ConfigurationUtility() { }



        /// <summary>
        /// Retrieve the libconfig for list, alias for getconfig.
        /// </summary>
        /// <param name="listCfg">name of config section</param>
        /// <returns>List Configuration</returns>
        public static SharePointListConfiguration GetConfig(string listCfg)
        {
            // With a null base name, listCfg must carry the full name, and a null listCfg yields
            // null.
            return GetConfig(null, listCfg);
        }

        /// <summary>
        /// Retrieve the libconfig for list
        /// </summary>
        /// <param name="listCfg">name of config section</param>
        /// <returns>List Configuration</returns>
        public static SharePointListConfiguration GetConfig(String baseCfg, String listCfg)
        {
            SharePointListConfiguration spCfgList = null;
            // When no list name is given, the base name is used as it stands, so
            // GetConfig("web:cfg", null) resolves "web:cfg" itself.
            if (listCfg == null)
                listCfg = baseCfg;

            // When both names are null the result stays null, and neither SharePoint nor the .NET
            // configuration is read.
            if (listCfg != null)
            {

                // Without a '#' the name denotes a list configuration directly; with one it is a
                // mapping name followed by a key.
                if (listCfg.IndexOf(configSeparator[0]) < 0)
                {

                    // Prefixed names come from SharePoint properties and go through CacheUtility.
                    // Unprefixed names are read from the .NET configuration, which keeps its own
                    // section handling.
                    if (SharepointConfigurationResolver.IsInternal(listCfg))
                    {
                        // The current web decides both the cache key and the web whose site: and
                        // web: properties are read.
                        SPWeb cfgWeb = SharePointContext.GetCurrentWeb(true);

                        spCfgList = CacheUtility.GetCachedObject(SharepointConfigurationResolver.GetConfigId(cfgWeb, listCfg)) as SharePointListConfiguration;

                        // Any null here, whether from a cache miss or from a cached object of
                        // another type, triggers a fresh read from SharePoint.
                        if (spCfgList == null)
                        {
                            if (s_log.IsDebugEnabled)
                            {
                                s_log.Debug(string.Format("Creating List Configuration {0}.", listCfg));
                            }

                            // ResolveXml returns null when the property is absent or its text is
                            // not valid XML, and spCfgList then stays null.
                            XmlNode spCfgListXml = SharepointConfigurationResolver.ResolveXml(cfgWeb, listCfg);
                            if (spCfgListXml != null)
                            {
                                spCfgList = SharePointListConfiguration.CreateFromXml(spCfgListXml);
                            }

                            // The result is handed to the cache even when it is null.
                            CacheUtility.AddCachedObject(SharepointConfigurationResolver.GetConfigId(cfgWeb, listCfg), spCfgList);
                        }
                    }
                    else
                    {
                        // This is a direct cast, so a section whose handler returns another type
                        // throws InvalidCastException here. The mapping branch uses as instead and
                        // gets null.
                        spCfgList = (SharePointListConfiguration)ConfigurationSettings.GetConfig(listCfg);
                    }
                }
                else
                {
                    // Split with a limit of 2 keeps any further '#' in the key, so "map#a#b" gives
                    // mapping "map" and key "a#b".
                    string[] parts = listCfg.Split(configSeparator, 2);
                    String mapCfgId = parts[0];
                    // A leading '#' uses baseCfg as the mapping name. For example,
                    // GetConfig("web:maps", "#docs") looks up key "docs" in mapping "web:maps".
                    if (baseCfg != null && mapCfgId.Length == 0)
                        mapCfgId = baseCfg;
                    SharePointMappingConfiguration spCfgMap = null;

                    if (SharepointConfigurationResolver.IsInternal(mapCfgId))
                    {
                        SPWeb cfgWeb = SharePointContext.GetCurrentWeb(true);

                        // List and mapping configurations share one key space. A key that already
                        // holds a list configuration therefore yields null through as, and the
                        // mapping is read again.
                        spCfgMap = CacheUtility.GetCachedObject(SharepointConfigurationResolver.GetConfigId(cfgWeb, mapCfgId)) as SharePointMappingConfiguration;

                        if (spCfgMap == null)
                        {
                            if (s_log.IsDebugEnabled)
                            {
                                s_log.Debug(string.Format("Creating Mapping Configuration {0}.", mapCfgId));
                            }

                            XmlNode spCfgMapXml = SharepointConfigurationResolver.ResolveXml(cfgWeb, mapCfgId);
                            if (spCfgMapXml != null)
                                spCfgMap = SharePointMappingConfiguration.CreateFromXml(spCfgMapXml);

                            // The whole mapping is cached under the mapping name, so later keys of
                            // the same mapping reuse it.
                            CacheUtility.AddCachedObject(SharepointConfigurationResolver.GetConfigId(cfgWeb, mapCfgId), spCfgMap);
                        }
                    }
                    else
                    {
                        // For a section of another type, as returns null, which leaves the result
                        // null.
                        spCfgMap = ConfigurationSettings.GetConfig(mapCfgId) as SharePointMappingConfiguration;
                    }

                    // Without a mapping, the key is ignored and null is returned.
                    if (spCfgMap != null)
                    {
                        // parts[1] is the text after the first '#' and may be empty.
                        spCfgList = spCfgMap.GetMapping(parts[1]);
                    }
                }
            }

            return spCfgList;
        }

        /// <summary>
        /// Resolves names exactly like GetConfig(baseCfg, listCfg), except that cache keys and
        /// site:/web:/webapp: properties come from the given cfgWeb rather than the current web.
        /// For a null cfgWeb, GetConfigId returns null for site:, web: and webapp: names.
        /// </summary>
        public static SharePointListConfiguration GetConfig(SPWeb cfgWeb, string baseCfg, string listCfg)
        {
            SharePointListConfiguration spCfgList = null;
            if (listCfg == null)
                listCfg = baseCfg;

            if (listCfg != null)
            {
                if (listCfg.IndexOf(configSeparator[0]) < 0)
                {
                    if (SharepointConfigurationResolver.IsInternal(listCfg))
                    {
                        spCfgList = CacheUtility.GetCachedObject(SharepointConfigurationResolver.GetConfigId(cfgWeb, listCfg)) as SharePointListConfiguration;

                        if (spCfgList == null)
                        {
                            if (s_log.IsDebugEnabled)
                            {
                                s_log.Debug(string.Format("Creating List Configuration {0}.", listCfg));
                            }

                            XmlNode spCfgListXml = SharepointConfigurationResolver.ResolveXml(cfgWeb, listCfg);
                            if (spCfgListXml != null)
                            {
                                spCfgList = SharePointListConfiguration.CreateFromXml(spCfgListXml);
                            }

                            CacheUtility.AddCachedObject(SharepointConfigurationResolver.GetConfigId(cfgWeb, listCfg), spCfgList);
                        }
                    }
                    else
                    {
                        spCfgList = (SharePointListConfiguration)ConfigurationSettings.GetConfig(listCfg);
                    }
                }
                else
                {
                    string[] parts = listCfg.Split(configSeparator, 2);
                    String mapCfgId = parts[0];
                    if (baseCfg != null && mapCfgId.Length == 0)
                        mapCfgId = baseCfg;
                    SharePointMappingConfiguration spCfgMap = null;

                    if (SharepointConfigurationResolver.IsInternal(mapCfgId))
                    {
                        spCfgMap = CacheUtility.GetCachedObject(SharepointConfigurationResolver.GetConfigId(cfgWeb, mapCfgId)) as SharePointMappingConfiguration;

                        if (spCfgMap == null)
                        {
                            if (s_log.IsDebugEnabled)
                            {
                                s_log.Debug(string.Format("Creating Mapping Configuration {0}.", mapCfgId));
                            }

                            XmlNode spCfgMapXml = SharepointConfigurationResolver.ResolveXml(cfgWeb, mapCfgId);
                            if (spCfgMapXml != null)
                            {
                                spCfgMap = SharePointMappingConfiguration.CreateFromXml(spCfgMapXml);
                            }

                            CacheUtility.AddCachedObject(SharepointConfigurationResolver.GetConfigId(cfgWeb, mapCfgId), spCfgMap);
                        }
                    }
                    else
                    {
                        spCfgMap = ConfigurationSettings.GetConfig(mapCfgId) as SharePointMappingConfiguration;
                    }

                    if (spCfgMap != null)
                    {
                        spCfgList = spCfgMap.GetMapping(parts[1]);
                    }
                }
            }

            return spCfgList;
        }

        /// <summary>
        /// Invalidate the cached libconfig for list, alias for invalidateconfig.
        /// </summary>
        /// <param name="listCfg">name of config section</param>
        public static void InvalidateConfig(string listCfg)
        {
            // Removes the entry that GetConfig(null, listCfg) would have filled.
            InvalidateConfig(null, listCfg);
        }

        /// <summary>
        /// Invalidate the cached libconfig for list
        /// </summary>
        /// <param name="listCfg">name of config section</param>
        public static void InvalidateConfig(String baseCfg, String listCfg)
        {
            // Names are normalised exactly as in GetConfig, so the same cache key is computed.
            if (listCfg == null)
                listCfg = baseCfg;

            if (listCfg == null)
                return;

            if (listCfg.IndexOf(configSeparator[0]) < 0)
            {
                if (SharepointConfigurationResolver.IsInternal(listCfg))
                {
                    SPWeb cfgWeb = SharePointContext.GetCurrentWeb(true);

                    // Only this list configuration's key is removed.
                    CacheUtility.InvalidateCachedObject(SharepointConfigurationResolver.GetConfigId(cfgWeb, listCfg));
                }
                else
                {
                    // no not cache do nothing here...
                    return;
                }
            }
            else
            {
                string[] parts = listCfg.Split(configSeparator, 2);
                String mapCfgId = parts[0];
                if (baseCfg != null && mapCfgId.Length == 0)
                    mapCfgId = baseCfg;

                if (SharepointConfigurationResolver.IsInternal(mapCfgId))
                {
                    SPWeb cfgWeb = SharePointContext.GetCurrentWeb(true);

                    // For map#key names the whole mapping is dropped, so every key of that mapping
                    // is read again on next use.
                    CacheUtility.InvalidateCachedObject(SharepointConfigurationResolver.GetConfigId(cfgWeb, mapCfgId));
                }
                else
                {
                    // no not cache do nothing here...
                    return;
                }
            }

        }

        /// <summary>
        /// Precedence: when SiteUrl is set, a new SPSite is constructed and the caller owns it;
        /// otherwise SharePointUtility.CurrentSite is returned.
        /// </summary>
        [SPDisposeCheck.SPDisposeCheckIgnore(SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_110, "Disposed by caller")]
        [SPDisposeCheck.SPDisposeCheckIgnore(SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_120, "Disposed by caller")]
        public static SPSite GetSite(SharePointListConfiguration cfg)
        {
            SPSite site = null;
            if (cfg != null && cfg.SiteUrl != null)
            {

                string harvestOnSite = cfg.SiteUrl;
                // extend relative Sitenames with the current servername
                if (cfg.SiteUrl.StartsWith("/"))
                {
                    string serverName = SharePointUtility.CurrentServerUrl;
                    // A server-relative SiteUrl cannot be opened without a known current server,
                    // so this fails with a message saying so.
                    if (serverName == null) throw new ApplicationException("Could not use serverrelativeurl for opening site (current site unknown)");

                    harvestOnSite = SPUrlUtility.CombineUrl(serverName, harvestOnSite);
                }

                site = new SPSite(harvestOnSite);
            }
            else
            {
                site = SharePointUtility.CurrentSite;
            }
            return site;
        }

        /// <summary>
        /// Precedence: the configured SiteUrl first, then the given web's site, then the current
        /// site.
        /// </summary>
        [SPDisposeCheck.SPDisposeCheckIgnore(SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_110, "Disposed by caller")]
        [SPDisposeCheck.SPDisposeCheckIgnore(SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_120, "Disposed by caller")]
        public static SPSite GetSite(SharePointListConfiguration cfg, SPWeb web)
        {
            SPSite site = null;
            if (cfg != null && cfg.SiteUrl != null)
            {
                site = GetSite(cfg);
            }
            else if (web != null)
            {
                site = web.Site;
            }
            else
            {
                site = SharePointUtility.CurrentSite;
            }

            return site;
        }

        public static SPWeb GetWeb(SharePointListConfiguration cfg)
        {
            return GetWeb(cfg, null);
        }

        /// <summary>
        /// Finds the web holding the configured list. With a SiteUrl, WebName is resolved inside
        /// that site; without one, it is resolved from baseWeb, or from the current web when
        /// baseWeb is null. A null cfg resolves against that base web with a null web name.
        /// </summary>
        [SPDisposeCheck.SPDisposeCheckIgnore(SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_120, "Disposed by caller")]
        [SPDisposeCheck.SPDisposeCheckIgnore(SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_110, "Disposed by caller")]
        public static SPWeb GetWeb(SharePointListConfiguration cfg, SPWeb baseWeb)
        {
            SPWeb listWeb;

            if (cfg != null && cfg.SiteUrl != null)
            {
                // GetSite prefers the configured SiteUrl here, so baseWeb does not decide the
                // site.
                SPSite site = GetSite(cfg, baseWeb);
                listWeb = SharePointUtility.GetWeb(site, cfg.WebName);
            }
            else
            {
                if (baseWeb == null)
                {
                    listWeb = SharePointUtility.CurrentWeb;
                }
                else
                {
                    listWeb = baseWeb;
                }

                listWeb = SharePointUtility.GetWeb(listWeb, (cfg != null) ? cfg.WebName : null);
            }

            return listWeb;
        }

        public static SPList GetList(SharePointListConfiguration cfg)
        {
            return GetList(cfg, null, false);
        }

        public static SPList GetList(SharePointListConfiguration cfg, bool includeRoot)
        {
            return GetList(cfg, null, includeRoot);
        }        
        
        public static SPList GetList(SharePointListConfiguration cfg, SPWeb baseWeb)
        {
            return GetList(cfg, baseWeb, false);
        }

        /// <summary>
        /// Reads cfg.ListName, so cfg must not be null here even though GetWeb accepts a null cfg.
        /// </summary>
        public static SPList GetList(SharePointListConfiguration cfg, SPWeb baseWeb, bool includeRoot)
        {
            SPWeb listWeb = GetWeb(cfg, baseWeb);
            SPList list = null;

            SPListCollection lists = listWeb.Lists;
            // The root-folder setting is applied to the collection before the indexer fetches the
            // list.
            lists.IncludeRootFolder = includeRoot;

            if (cfg.ListName != null)
                try
                {
                    // A ListName beginning with '{' is parsed as a Guid and looked up by id; any
                    // other name is looked up by title.
                    if (cfg.ListName.StartsWith("{"))
                    {
                        list = lists[new Guid(cfg.ListName)];
                    }
                    else
                    {
                        list = lists[cfg.ListName];
                    }
                }
                catch (Exception e)
                {
                    // Any failure, including a malformed Guid or a missing list, is rethrown with
                    // the web URL and list name, and the original exception is kept as the inner
                    // exception.
                    throw new ApplicationException(string.Format("List {1} not found in web {0}.", listWeb.Url, cfg.ListName), e);
                }

            // A null ListName returns null instead of throwing.
            return list;
        }

        /// <summary>
        /// Works like GetList, but uses the given web as it is, without applying SiteUrl or
        /// WebName, and always excludes the root folder.
        /// </summary>
        public static SPList GetListFromWeb(SharePointListConfiguration cfg, SPWeb web)
        {
            SPList list = null;
            SPListCollection lists = web.Lists;
            lists.IncludeRootFolder = false;

            if (cfg.ListName != null)
                try
                {
                    if (cfg.ListName.StartsWith("{"))
                    {
                        list = lists[new Guid(cfg.ListName)];
                    }
                    else
                    {
                        list = lists[cfg.ListName];
                    }
                }
                catch (Exception e)
                {
                    throw new ApplicationException(string.Format("list {1} not found in web {0}.", web.Url, cfg.ListName), e);
                }

            return list;
        }

        public static SPFolder GetFolder(SharePointListConfiguration cfg)
        {
            return GetFolder(cfg, null);
        }


        public static SPFolder GetFolder(SharePointListConfiguration cfg, SPWeb baseWeb)
        {
            SPWeb listWeb = GetWeb(cfg, baseWeb);
            SPFolder folder = null;

            if (cfg.ListName != null)
            {
                // ListName is passed to SPWeb.GetFolder as a folder URL relative to the web, not
                // as a list title or id.
                folder = listWeb.GetFolder(cfg.ListName);
            }

            return folder;
        }


        public static SharePointFieldConfiguration GetField(SharePointListConfiguration cfg, string key)
        {
            SharePointFieldConfiguration fieldConfig = null;
            // The key is looked up twice. An entry that is not a SharePointFieldConfiguration
            // yields null through as.
            if (cfg != null && cfg.FieldNames[key] != null)
            {
                fieldConfig = cfg.FieldNames[key] as SharePointFieldConfiguration;
            }

            return fieldConfig;
        }

        public static string GetFieldname(SharePointListConfiguration cfg, string key)
        {
            // The key doubles as the default, so an unmapped key is used directly as the field
            // name.
            return GetFieldname(cfg, key, key);
        }

        /// <summary>
        /// Returns defaultField when cfg or key is null, when no entry exists, or when the entry is
        /// not a SharePointFieldConfiguration. For example, key "Title" mapped to field "DocTitle"
        /// returns "DocTitle".
        /// </summary>
        public static string GetFieldname(SharePointListConfiguration cfg, string key, string defaultField)
        {
            string field = defaultField;
            if (cfg != null && key != null)
            {
                SharePointFieldConfiguration fieldConfig = cfg.FieldNames[key] as SharePointFieldConfiguration;

                if (fieldConfig != null)
                {
                    field = fieldConfig.FieldName;
                }
            }

            return field;
        }

        public static string GetViewname(SharePointListConfiguration cfg, string key)
        {
            return GetViewname(cfg, key, key);
        }

        /// <summary>
        /// ViewNames entries are cast straight to string; a missing entry or a null cfg returns
        /// defaultView.
        /// </summary>
        public static string GetViewname(SharePointListConfiguration cfg, string key, string defaultView)
        {
            string view = defaultView;
            if (cfg != null && cfg.ViewNames[key] != null)
            {
                view = (string)cfg.ViewNames[key];
            }

            return view;
        }

        public static string GetListReference(SharePointListConfiguration cfg, string key)
        {
            return GetListReference(cfg, key, key);
        }

        /// <summary>
        /// Follows the same pattern as GetViewname, but over ListReferences, returning the string
        /// stored for the key or defaultList.
        /// </summary>
        public static string GetListReference(SharePointListConfiguration cfg, string key, string defaultList)
        {
            string view = defaultList;
            if (cfg != null && cfg.ListReferences[key] != null)
            {
                view = (string)cfg.ListReferences[key];
            }

            return view;
        }

    }
}
