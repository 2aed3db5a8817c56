/*
 * Locates an SPFeature in the current SharePoint context, either from the Scope and ID
 * query-string values or from a key of the form scope:guid. Both routes parse a scope and a Guid,
 * pick that scope's feature collection through GetFeaturesInScope and read the feature by id. They
 * return null when the collection or the feature cannot be had. Malformed scope or id text raises
 * an exception instead of returning null.
 */
using System;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace BrineRia.SharePointExtensions.PropertyAdmin
{
  /// <summary>
  /// Extensiones de <see cref="FeatureUtility"/>
  /// </summary>
  /// <seealso cref="FeatureUtility"/>
  internal static class FeatureUtilityEx
  {
    /// <summary>
    /// A non-empty ID in the query string wins over the key; the key is only needed, and only
    /// checked, when ID is absent.
    /// </summary>
    internal static SPFeature GetFeatureByKeyOrQuery(HttpContext hctx, string key)
    {
      string sScope = hctx.Request.QueryString["Scope"];
      string sID = hctx.Request.QueryString["ID"];

      if (!string.IsNullOrEmpty(sID))
      {
        return GetFeatureByScopeId(SPContext.GetContext(hctx), sScope, sID);
      }

      if (string.IsNullOrEmpty(key))
      {
        throw new ApplicationException("Missing feature id");
      }

      return GetFeatureByKey(SPContext.GetContext(hctx), key);
    }

    internal static SPFeature GetFeatureByKey(HttpContext hctx, string key)
    {
      return GetFeatureByKey(SPContext.GetContext(hctx), key);
    }

    internal static SPFeature GetFeatureByKey(SPContext spctx, string key)
    {
      SPFeatureScope scope;
      Guid id;

      if (!SplitKey(key, out scope, out id))
      {
        return null;
      }

      SPFeatureCollection fc = GetFeaturesInScope(spctx, scope);

      if (fc == null)
      {
        return null;
      }

      SPFeature feature = null;

      try
      {
        feature = fc[id];
      }
      catch (Exception)
      {
      }

      return feature;
    }

    internal static SPFeature GetFeatureByQuery(HttpContext hctx)
    {
      string sScope = hctx.Request.QueryString["Scope"];
      string sID = hctx.Request.QueryString["ID"];

      return GetFeatureByScopeId(SPContext.GetContext(hctx), sScope, sID);
    }

    internal static SPFeature GetFeatureByScopeId(SPContext spctx, string scopeStr, string idStr)
    {
      if (string.IsNullOrEmpty(idStr))
      {
        throw new ArgumentNullException("idStr", "Missing feature id");
      }

      // A missing Scope value means Web scope. Enum.Parse matches scope names ignoring case and
      // throws on unknown names, and new Guid throws on a malformed id.
      SPFeatureScope scope = SPFeatureScope.Web;
      Guid id = Guid.Empty;

      if (!string.IsNullOrEmpty(scopeStr))
      {
        scope = (SPFeatureScope)Enum.Parse(typeof(SPFeatureScope), scopeStr, true);
      }

      id = new Guid(idStr);

      SPFeatureCollection fc = GetFeaturesInScope(spctx, scope);

      if (fc == null)
      {
        return null;
      }

      SPFeature feature = null;

      // Any exception from the indexer is swallowed, so a feature that is not in the collection
      // yields null.
      try
      {
        feature = fc[id];
      }
      catch (Exception)
      {
      }

      return feature;
    }

    private static bool SplitKey(string key, out SPFeatureScope scope, out Guid id)
    {
      int i = key.IndexOf(':');

      // A key with no colon, or with a colon at the start, is not treated as a key: this returns
      // false and GetFeatureByKey yields null. A key such as Site: with nothing after the colon
      // reaches new Guid and is rethrown as ApplicationException.
      if ((i <= 0) || (i >= key.Length))
      {
        scope = SPFeatureScope.Web;
        id = Guid.Empty;
        return false;
      }

      try
      {
        string sScope = key.Substring(0, i);
        string sId = key.Substring(i + 1);

        scope = (SPFeatureScope)Enum.Parse(typeof(SPFeatureScope), sScope, true);
        id = new Guid(sId);
      }
      catch (Exception ex)
      {
        throw new ApplicationException(String.Format("Could not parse feature key {0}. {1}", key, ex.Message), ex);
      }

      return true;
    }

    private static SPFeatureCollection GetFeaturesInScope(SPContext spctx, SPFeatureScope scope)
    {
      switch (scope)
      {
        case SPFeatureScope.Web:
          return spctx.Web.Features;

        case SPFeatureScope.Site:
          return spctx.Site.Features;

        case SPFeatureScope.WebApplication:
          return spctx.Site.WebApplication.Features;

        case SPFeatureScope.Farm:
          return SPWebService.ContentService.Features;
      }

      // Scopes outside the four handled values give no collection, and callers then return null.
      return null;
    }
  }
}
