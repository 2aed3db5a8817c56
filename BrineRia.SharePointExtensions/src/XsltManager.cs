/*
 * Loads XSLT stylesheets named by a path and keeps the resulting XslTransform or
 * XslCompiledTransform objects in the ASP.NET runtime cache, all through one shared Instance. A
 * path is first turned into a URI by SharepointUriResolver or by a caller-supplied XmlResolver;
 * the cache is checked under that URI's absolute form, and on a miss the stylesheet is read,
 * loaded and stored. The nested SharePointXmlResolver resolves references made while compiling
 * against the stylesheet's own URI and returns null instead of throwing when an entity cannot be
 * fetched.
 */
using System;
using System.Web;
using System.Web.Caching;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Net;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions {

	/// <summary>
	/// XsltManager
	/// </summary>
	public sealed class XsltManager {
		
		/// <summary>
		/// Cache key pattern for non-file stylesheets, filled with the absolute URI.
		/// </summary>
		internal const string CacheFormat = "brineria.spex.xslt.{0}";
		private static XsltManager s_manager;
		
		/// <summary>
		/// Created on first access; every caller then shares this one object.
		/// </summary>
		public static XsltManager Instance {
			get {
				if (s_manager == null)
					s_manager = new XsltManager();
				return s_manager;
			}
		}

		/// <summary>
		/// File URIs are stored under the plain absolute URI with a dependency on the local file,
		/// so editing the file evicts the entry; other URIs go under the CacheFormat key with no
		/// dependency. Both use a sliding timeout of CacheUtility.Timeout and high priority, and
		/// Cache.Add leaves any existing entry under the same key in place.
		/// </summary>
		private void AddTransformationToCache(Uri uri, XslTransform transformation) {
			string cacheKey = string.Format(CacheFormat, uri.AbsoluteUri);
			CacheDependency cd = null;
			if (uri.IsFile) {
				cd = new CacheDependency(uri.LocalPath);
				HttpRuntime.Cache.Add(uri.AbsoluteUri, transformation, cd, 
					System.Web.Caching.Cache.NoAbsoluteExpiration, CacheUtility.Timeout,
					CacheItemPriority.High, null);
			} else {
				HttpRuntime.Cache.Add(cacheKey, transformation, null, 
					System.Web.Caching.Cache.NoAbsoluteExpiration, CacheUtility.Timeout,
					CacheItemPriority.High, null);
			}
		}

		/// <summary>
		/// Same storage rules as AddTransformationToCache, applied to compiled transforms.
		/// </summary>
		private void AddCompiledTransformationToCache(Uri uri, XslCompiledTransform transformation) {
			string cacheKey = string.Format(CacheFormat, uri.AbsoluteUri);
			CacheDependency cd = null;
			if (uri.IsFile) {
				cd = new CacheDependency(uri.LocalPath);
				HttpRuntime.Cache.Add(uri.AbsoluteUri, transformation, cd, 
					System.Web.Caching.Cache.NoAbsoluteExpiration, CacheUtility.Timeout,
					CacheItemPriority.High, null);
			} else {
				HttpRuntime.Cache.Add(cacheKey, transformation, null, 
					System.Web.Caching.Cache.NoAbsoluteExpiration, CacheUtility.Timeout,
					CacheItemPriority.High, null);
			}
		}

		public XslTransform GetTransformation(string path) {
			return GetTransformation(path, true);
		}
		
		/// <summary>
		/// Only the plain absolute URI is looked up, which is the key file-based entries are stored
		/// under. With useCache false nothing is read from or written to the cache, so a new
		/// transform is built on every call.
		/// </summary>
		public XslTransform GetTransformation(string path, bool useCache) {
			XslTransform transformation = null;
			Uri uri = SharepointUriResolver.ResolveUri(path);
			if(uri != null) {
				if (useCache) {
					transformation = (XslTransform)HttpRuntime.Cache.Get(uri.AbsoluteUri);
				}
			}
			if (transformation == null) {
				transformation = new XslTransform();
				// wss: paths are read as a file of the SharePoint web they resolve to; any other
				// path is loaded by the transform from the resolved absolute URI.
				if (path.StartsWith("wss:")) {
					LoadSharepointStylesheet(transformation, path, uri);
				} else {
					transformation.Load(uri.AbsoluteUri);
				}
				if (useCache) {
					AddTransformationToCache(uri, transformation);
				}
			}
			return transformation;
		}
		
		public XslCompiledTransform GetCompiledTransformation(string path) {
			return GetCompiledTransformation(path, true);
		}
		
		public XslCompiledTransform GetCompiledTransformation(string path, bool useCache) {
			return GetCompiledTransformation(path, useCache, null);
		}
		
		public XslCompiledTransform GetCompiledTransformation(string path, bool useCache, XmlResolver resolver) {
			XslCompiledTransform transformation = null;
			Uri uri = null;
			// With no caller resolver, or for a path SharepointUriResolver treats as internal, the
			// SharePoint resolver decides the URI; otherwise the caller's resolver does.
			if (resolver == null || SharepointUriResolver.IsInternal(path))
				uri = SharepointUriResolver.ResolveUri(path);
			else
				uri = resolver.ResolveUri(null, path);
			if(uri != null) {
				if (useCache) {
					transformation = (XslCompiledTransform)HttpRuntime.Cache.Get(uri.AbsoluteUri);
				}
			}
			if (transformation == null) {
				transformation = new XslCompiledTransform();
				// Runs before the default resolver is created, so without a caller resolver the
				// stylesheet itself is read through SharepointUriResolver.CreateReader rather than
				// through the resolver.
				IXPathNavigable doc = LoadXslt(path, resolver);
				
				// The default resolver resolves references made during Load against the
				// stylesheet's URI, using the current security context's default credentials.
				if (resolver == null) {
					resolver = new SharePointXmlResolver(uri);
					resolver.Credentials = CredentialCache.DefaultCredentials;
				}
				XsltSettings settings = null;
				// Internal paths get explicit settings with the document() function and embedded
				// script both turned off; other paths pass null.
				if (SharepointUriResolver.IsInternal(path))
					settings = new XsltSettings(false, false);
				transformation.Load(doc, settings, resolver);
				if (useCache) {
					AddCompiledTransformationToCache(uri, transformation);
				}
			}
			return transformation;
		}
		
		[Obsolete]
		public void LoadSharepointStylesheet(XslTransform xslt, string path) {
			Uri uri = SharepointUriResolver.ResolveUri(path, false);
			LoadSharepointStylesheet(xslt, path, uri);
		}
		
		/// <summary>
		/// Resolves the owning web first; a null web stops with an ApplicationException naming the
		/// path.
		/// </summary>
		private void LoadSharepointStylesheet(XslTransform xslt, string path, Uri uri) {
			SPWeb rWeb = SharepointUriResolver.ResolveWeb(path);
			if (rWeb == null) {
				throw new ApplicationException(string.Format("Web for path {0} not found.", path));
			}
			SPFile file = null;
			// Any error from GetFile is swallowed, so the not-found exception below, naming the
			// URL and web title, is raised instead.
			try {
				file = rWeb.GetFile(uri.AbsoluteUri);
			} catch (Exception) {
			}
			if (file == null) {
				throw new ApplicationException(string.Format("File '{0}' in Web {1} not found.", uri.AbsoluteUri, rWeb.Title));
			}

			System.IO.MemoryStream stream = null;
			XmlTextReader textReader = null;
			try {
				// The whole file is read into memory and the reader's resolver is cleared, so the
				// reader fetches no external entities or DTDs.
				stream = new System.IO.MemoryStream(file.OpenBinary());
				textReader = new XmlTextReader(stream);
				textReader.XmlResolver = null;
				xslt.Load(textReader);
			} finally {
				if (textReader != null) textReader.Close();
				if (stream != null) stream.Close();
			}
		}
		
		/// <summary>
		/// res: paths name an embedded resource, so "res:list" becomes
		/// "BrineRia.SharePointExtensions.xslt.list.xslt"; others are read through
		/// SharepointUriResolver.CreateReader. Any failure is rethrown as an ApplicationException
		/// carrying the path and the inner exception.
		/// </summary>
		private IXPathNavigable LoadXslt(string path) {
			IXPathNavigable doc = null;
			XmlReader xmlReader = null;
			try {
				if (path.StartsWith("res:")) {
					string r = string.Format("BrineRia.SharePointExtensions.xslt.{0}.xslt", path.Substring(4));
					Assembly a = GetType().Assembly;
					xmlReader = new XmlTextReader(a.GetManifestResourceStream(r));
				} else {
					xmlReader = SharepointUriResolver.CreateReader(path);
				}
				// XPathDocument reads the whole document up front, which is why the reader can be
				// closed in the finally block.
				doc = new XPathDocument(xmlReader);
			} catch (Exception ex) {
				throw new ApplicationException(string.Format("Could not load stylesheet '{0}' ({1}).", path, ex.Message), ex);
			} finally {
				if (xmlReader != null)
					xmlReader.Close();
			}
			return doc;
		}

		private IXPathNavigable LoadXslt(string path, XmlResolver resolver) {
			IXPathNavigable doc = null;
			XmlReader xmlReader = null;
			System.IO.Stream stream = null;
			try {
				// A caller resolver is used only for non-internal paths: it resolves the URI and
				// supplies the stream, whose reader gets no resolver; everything else goes through
				// SharepointUriResolver.CreateReader. Errors are wrapped as in the single-argument
				// overload, and the reader and stream are both closed afterwards.
				if (resolver != null && !SharepointUriResolver.IsInternal(path)) {
					Uri uri = resolver.ResolveUri(null, path);
					stream = (System.IO.Stream) resolver.GetEntity(uri, null, typeof(System.IO.Stream));
					XmlTextReader textReader = new XmlTextReader(stream);
					textReader.XmlResolver = null;
					xmlReader = textReader;
				} else {
					xmlReader = SharepointUriResolver.CreateReader(path);
				}
				doc = new XPathDocument(xmlReader);
			} catch (Exception ex) {
				throw new ApplicationException(string.Format("Could not load stylesheet '{0}' ({1}).", path, ex.Message), ex);
			} finally {
				if (xmlReader != null)
					xmlReader.Close();
				if (stream != null)
					stream.Close();
			}
			return doc;
		}

		/// <summary>
		/// XmlUrlResolver that can pin a base URI and logs each step at debug level.
		/// </summary>
		internal class SharePointXmlResolver : XmlUrlResolver {
			
			private static ILog s_log = LogFactory.GetLogger(typeof(XsltManager.SharePointXmlResolver).FullName);
			
			private Uri _baseUri;
			
			public SharePointXmlResolver() : base() {
			}
			
			public SharePointXmlResolver(Uri baseUri) : this() {
				_baseUri = baseUri;
			}

			public Uri BaseUri {
				get { return _baseUri; }
				set { _baseUri = value; }
			}

			public override Uri ResolveUri(Uri baseUri, string relativeUri) {
				// A set BaseUri overrides the base passed in, so relative references resolve
				// against the stylesheet: with BaseUri ending in /style/main.xsl, "inc.xsl"
				// resolves to /style/inc.xsl in the same folder.
				Uri sourceUri = BaseUri != null ? BaseUri : baseUri;
				// The IsDebugEnabled checks keep message formatting from running when debug
				// logging is off.
				if (s_log.IsDebugEnabled) {
					s_log.Debug(string.Format("Resolves {1} from base uri '{0}' ", sourceUri, relativeUri));
				}
				return base.ResolveUri(sourceUri, relativeUri);
			}
			
			public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn) {
				if (s_log.IsDebugEnabled) {
					s_log.Debug(string.Format("Entity to return (uri '{0}', role '{1}', type '{2}'", absoluteUri, role, ofObjectToReturn));
				}
				object o = null;
				// Any failure to fetch the entity is logged at debug level and turned into a null
				// result rather than an exception, so callers must be ready for null.
				try {
					o = base.GetEntity(absoluteUri, role, ofObjectToReturn);
				} catch (Exception ex) {
					if (s_log.IsDebugEnabled) {
						s_log.Debug(string.Format("Entity no available (uri '{1}'). {0} ", ex.Message, absoluteUri), ex);
					}
					return null;
				}
				if(s_log.IsDebugEnabled) {
					s_log.Debug(string.Format("Entity {0} returned (uri '{1}')", o, absoluteUri));
				}
				return o;
			}
			
		}
			
	}
}
