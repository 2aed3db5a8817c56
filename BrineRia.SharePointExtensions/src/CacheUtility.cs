using System;
using System.Configuration;
using System.Web;
using System.Web.Caching;
using System.Collections;
using BrineRia.Common.Utils;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions
{
	/// <summary>
	/// Internal support class for caching info within a HttpContext.
	/// </summary>
	internal sealed class CacheUtility
	{
		// AppSettings key  to configure resource caching times add to the configuration file
		private const string CacheAppSettings = "BrineRia.SharePointExtensions.Cache.SlidingTimeout";
		/// <summary>
		/// InvalidateCache removes every key starting with "brineria.spex.cache.", which also
		/// covers keys built from SiteCacheFormat.
		/// </summary>
		private const string CacheFormat = "brineria.spex.cache.{0}";
		private const string CacheResourceFormat = "brineria.spex.res.{0}.{1}";
		private const string SiteCacheFormat = "brineria.spex.cache.site{0}.{1}";

		#region Static ctor
		// Static constructor configures cache timeout
		static CacheUtility() {
			try {
				// Static field initializers run before this body, so cacheTimeout is already 10
				// minutes. A missing or unparseable setting throws here and is swallowed, keeping
				// that value. "00:00:00" gives Zero, which keeps objects per request in
				// HttpContext.Items and turns resource caching off.
				cacheTimeout = TimeSpan.Parse(ConfigurationSettings.AppSettings[CacheAppSettings]);
				if (s_log.IsInfoEnabled)
					s_log.Info(string.Format("Setting SharePoint Cache to {0}.", cacheTimeout));
			} catch (Exception) {
				// ignore (if exception default timeout is 10 minutes
			}
		}
		#endregion

		private CacheUtility() {
			// empty
		}

		internal static TimeSpan Timeout { get { return cacheTimeout; } }

		#region RESOURCES
		/// <summary>
		/// Retrieves an object from the HttpContext.
		/// </summary>
		/// <param name="key">object name in cache</param>
		/// <returns>stagin cached object or null if none</returns>
		internal static object GetCachedObject(string key) {
			if (key==null)
				return null;

			HttpContext current = HttpContext.Current;
			if (current==null)
				return null;
			
			string cacheKey = string.Format(CacheFormat, key);
			
			// With a zero timeout, objects live only in HttpContext.Items for the current request.
			// Otherwise they are shared through the application cache.
			if (cacheTimeout == TimeSpan.Zero) {
				// get form HttpContext
				return current.Items[cacheKey];
			} else {
				// get from HttpCache			
				return current.Cache[cacheKey];			
			}
		}

		/// <summary>
		/// AddCachedObject
		/// </summary>
		/// <param name="key">object name in cache</param>
		/// <param name="cachedObject">object to store</param>
		internal static void AddCachedObject(string key, object cachedObject) {
			// null objects are not added
			if (cachedObject == null)
				return ;

			HttpContext current = HttpContext.Current;
			if (current==null)
				return ;
			
			string cacheKey = string.Format(CacheFormat, key);
			
			// Cache.Add keeps an existing entry under the same key instead of replacing it. The
			// sliding expiration is renewed on each read.
			if (cacheTimeout == TimeSpan.Zero) {
				// store in HttpContext
				current.Items[cacheKey] = cachedObject;
			} else {
				// store in HttpCache			
				current.Cache.Add(cacheKey, cachedObject, null, 
							System.Web.Caching.Cache.NoAbsoluteExpiration, 
							cacheTimeout, CacheItemPriority.High, null);
			}
		}
		#endregion

		#region RESOURCES
		/// <summary>
		/// Retrieves a server resource from cache.
		/// </summary>
		/// <param name="key">Cache key namespace</param>
		/// <param name="url">Resource URL</param>
		/// <returns>cached object or null.</returns>
		internal static object GetCachedResource(string key, string url) {			
			// Check if cache is not disabled
			if (cacheTimeout == TimeSpan.Zero)
				return null;
			// Assert that we are in a context
			HttpContext current = HttpContext.Current;
			if (current == null)
				return null;

			// Try to get from cache
			object obj = null;
			string cacheKey = string.Empty;
			// Internal URLs are keyed by their resolved absolute URI, so different spellings of
			// one resource share an entry, as in "brineria.spex.res.{key}.{absolute uri}".
			if (SharepointUriResolver.IsInternal(url)) {
				Uri internalUri = SharepointUriResolver.ResolveUri(url);
				cacheKey = string.Format(CacheResourceFormat, key, internalUri.AbsoluteUri);
			} else {
				cacheKey = string.Format(CacheResourceFormat, key, url);
			}
			obj = current.Cache[cacheKey];

			// return object only if not changed
			return obj;
		}

		/// <summary>
		/// Adds a server resource to cache.
		/// </summary>
		/// <param name="key">Cache key namespace</param>
		/// <param name="url">Resource URL</param>
		/// <param name="cachedObject">Object to store</param>
		internal static void AddCachedResource(string key, string url, object cachedObject) {
			if (cacheTimeout == TimeSpan.Zero)
				return ;

			HttpContext current = HttpContext.Current;
			if (current==null)
				return ;
			
			string cacheKey = string.Empty;
			CacheDependency cacheDependency = null;
			if (SharepointUriResolver.IsInternal(url)) {
				Uri internalUri = SharepointUriResolver.ResolveUri(url);				
				cacheKey = string.Format(CacheResourceFormat, key, internalUri.AbsoluteUri);
			} else {
				cacheKey = string.Format(CacheResourceFormat, key, url);
				// A file URI adds a dependency that drops the entry when the file changes. A
				// relative or invalid URL throws in the Uri constructor, and that entry then
				// expires only by the sliding timeout.
				try {
					Uri uri = new Uri(url);
					if (uri.IsFile) {
						cacheDependency = new CacheDependency(uri.LocalPath);
					}
				} catch (Exception) {
					// ignore any bad uri, unnecessary to send exception to log
				}
			}
			
			// Add only not null objects
			if (cachedObject != null)
				WebUtility.Cache.Add(cacheKey, cachedObject, cacheDependency, 
							System.Web.Caching.Cache.NoAbsoluteExpiration, 
							cacheTimeout, CacheItemPriority.Normal, null);
		}

		/// <summary>
		/// Invalidates a server resource to cache.
		/// </summary>
		/// <param name="key">Cache key namespace</param>
		/// <param name="url">Resource URL</param>
		internal static void InvalidateCachedResource(string key, string url) {
			string cacheKey = string.Empty;
			if (SharepointUriResolver.IsInternal(url)) {
				Uri internalUri = SharepointUriResolver.ResolveUri(url);				
				cacheKey = string.Format(CacheResourceFormat, key, internalUri.AbsoluteUri);
			} else {
				cacheKey = string.Format(CacheResourceFormat, key, url);
			}
			// Removal runs whatever the timeout is. Removing a key that is not cached has no
			// effect.
			WebUtility.Cache.Remove(cacheKey);
		}


		internal static void InvalidateCache()
		{
			string cacheKey = string.Format(CacheFormat, string.Empty);
			Cache cache = WebUtility.Cache;
			foreach (DictionaryEntry entry in cache)
			{
				string key = entry.Key as string;
				if (key != null && key.StartsWith(cacheKey))
				{
					cache.Remove(key);
				}
			}
		}

		internal static void InvalidateCachedObject(string key)
		{
			// With a zero timeout, objects sit in HttpContext.Items rather than the cache, so
			// nothing is removed here.
			if (cacheTimeout == TimeSpan.Zero)
				return ;

			string cacheKey = string.Format(CacheFormat, key);
			WebUtility.Cache.Remove(cacheKey);
		}
		#endregion
		
		#region FIELDS
		// force logger initialization
		private static ILog s_log = LogFactory.GetLogger(typeof(CacheUtility).FullName);

		// cache setting
		private static TimeSpan cacheTimeout = TimeSpan.FromMinutes(10);
		#endregion
	}
}
