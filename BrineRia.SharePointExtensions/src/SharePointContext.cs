using System;
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using System.Web;

namespace BrineRia.SharePointExtensions {
	/// <summary>
	/// <para>Provides Context Management for SharePoint</para>
	/// <para>In a request context, SharePointContext is stored in <see cref="HttpContext"/></para>
	/// <para>In a thread context on the server, <see cref="SharePointContext"/> is stored in a thread local variable</para>
	/// </summary>
	public sealed class SharePointContext: IDisposable {
		/// <summary>
		/// <para>Gets a context for the current SharePoint objects</para>
		/// <para>When called from a request, a context will be created and stored in <see cref="HttpContext.Items"/></para>
		/// <para>When called from a thread, a thread local context will be returned, or <c>null</c> if one doesn't exist</para>
		/// </summary>
		/// <returns>the <see cref="SharePointContext"/> object associated with the current context</returns>
		public static SharePointContext GetContext() {
			// Outside a request this returns the thread-static context, possibly null, and never
			// creates one.
			HttpContext hctx = HttpContext.Current;
			if (hctx == null)
				return currentContext;
			return GetContext(hctx);
		}


		/// <summary>
		/// compatibilityMode lets internal callers fall back to a context made by SharePointUtility
		/// when neither a request nor the current thread holds one.
		/// </summary>
		private static SharePointContext GetContext(bool compatibilityMode) {
			HttpContext hctx = HttpContext.Current;
			if (hctx == null) {
				if (currentContext != null)
					return currentContext;
				if (compatibilityMode) {
					return SharePointUtility.CreateThreadStaticContext();
				}
				return null;
			}
			return GetContext(hctx);
		}

		/// <summary>
		/// Gets a context for the current SharePoint objects
		/// </summary>
		/// <param name="hctx">the HTTP context; must not be <c>null</c></param>
		/// <returns>the <see cref="SharePointContext"/> object associated with the current context</returns>
		public static SharePointContext GetContext(HttpContext hctx) {
			if (hctx == null) throw new ArgumentNullException();
			// The first call per request wraps SPContext and stores it in Items, so later calls in
			// the same request share one instance.
			SharePointContext context = (SharePointContext) hctx.Items[ContextKey];
			if(context == null) {
				context = CreateContext(SPContext.GetContext(hctx));
				hctx.Items[ContextKey] = context;				
			}
			return context;
		}

		/// <summary>
		/// Explicitly Sets the context for a given web request
		/// </summary>
		/// <param name="hctx"></param>
		/// <param name="ctx"></param>
		public static void SetContext(HttpContext hctx, SharePointContext ctx) {
			if (hctx == null) throw new ArgumentNullException("hctx", "HTTP Context");
			// Passing null clears the stored context; the next GetContext in this request builds a
			// fresh one from SPContext.
			hctx.Items[ContextKey] = ctx;
		}

		/// <summary>
		/// <para>Sets the context for the current request or thread</para>
		/// <para>No effect when not in a request or thread.</para>
		/// </summary>
		/// <param name="ctx">(optional) The context, or <c>null</c>, to wipe out the current context</param>
		public static void SetContext(SharePointContext ctx) {
			HttpContext hctx = HttpContext.Current;
			// The thread-static field is per thread, so a context set here is not seen by other
			// threads.
			if (hctx == null)
				currentContext = ctx;
			else
				SetContext(hctx, ctx);
		}

		/// <summary>Gets the current Site from <see cref="GetContext()"/></summary>
		/// <returns>the current <see cref="SPSite"/>, or throws an exception if unable to retrieve</returns>
		public static SPSite GetCurrentSite() {
			return GetCurrentSite(true, false);
		}

		internal static SPSite GetCurrentSite(bool compatibilityMode) {
			return GetCurrentSite(true, compatibilityMode);
		}

		/// <summary>
		/// <para>Tries to Gets the current Site from <see cref="GetContext()"/></para>
		/// <para>The same as <see cref="SPContext.Current"/>, except can also return <see cref="SPSite"/> from <see cref="HttpContext.Items"/></para>
		/// </summary>
		/// <returns>the current <see cref="SPSite"/>, or <c>null</c></returns>
		public static SPSite TryGetCurrentSite() {
			return GetCurrentSite(false, false);
		}

		/// <summary>
		/// throwException separates the Get and TryGet forms; with it, a missing context, site or
		/// web throws a plain Exception.
		/// </summary>
		private static SPSite GetCurrentSite(bool throwException, bool compatibilityMode) {
			SharePointContext spctx = GetContext(compatibilityMode);
			if (spctx == null) {
				if (throwException)
					throw new Exception("Missing SharePoint Context");
				return null;
			}
			SPSite site = spctx.Site;
			if (site == null && throwException)
				throw new Exception("Missing Site in SharePoint Context");
			return site;
		}


		/// <summary>Gets the current Web from <see cref="GetContext()"/></summary>
		/// <returns>the current <see cref="SPWeb"/>, or throws an exception if unable to retrieve</returns>
		public static SPWeb GetCurrentWeb() {
			return GetCurrentWeb(true, false);
		}

		internal static SPWeb GetCurrentWeb(bool compatibilityMode) {
			return GetCurrentWeb(true, compatibilityMode);
		}

		/// <summary>
		/// <para>Tries to Gets the current Web from <see cref="GetContext()"/></para>
		/// <para>The same as <see cref="SPContext.Current"/>, except can also return <see cref="SPWeb"/> from <see cref="HttpContext.Items"/></para>
		/// </summary>
		/// <returns>the current <see cref="SPWeb"/>, or <c>null</c></returns>
		public static SPWeb TryGetCurrentWeb() {
			return GetCurrentWeb(false, false);
		}

		private static SPWeb GetCurrentWeb(bool throwException, bool compatibilityMode) {
			SharePointContext spctx = GetContext(compatibilityMode);
			if (spctx == null) {
				if (throwException)
					throw new Exception("Missing SharePoint Context");
				return null;
			}
			SPWeb web = spctx.Web;
			if (web == null && throwException)
				throw new Exception("Missing Web in SharePoint Context");
			return web;
		}


		/// <summary>
		/// <para>Constructs a new SharePointContext from a <see cref="SPContext"/></para>
		/// <para>Used to convert the built-in <see cref="SPContext"/> into this class.</para>
		/// </summary>
		/// <param name="spctx">the <see cref="SPContext"/> object</param>
		/// <returns>a new instance of <see cref="SharePointContext"/></returns>
		public static SharePointContext CreateContext(SPContext spctx) {
			if (spctx == null) throw new ArgumentNullException();
			// Built from SPContext's own objects; m_shouldDispose stays false, so Dispose never
			// disposes them.
			return new SharePointContext(spctx.Web, spctx.List, spctx.ListItem);
		}

		/// <summary>
		/// Constructs a context from a given Site
		/// </summary>
		/// <param name="site">the <see cref="SPSite"/> to convert</param>
		/// <returns>a new context</returns>
		public static SharePointContext CreateContext(SPSite site) {
			if (site == null) throw new ArgumentNullException("site");
			return new SharePointContext(site);
		}

		/// <summary>
		/// Constructs a context from a given Web
		/// </summary>
		/// <param name="web">the <see cref="SPWeb"/> to convert</param>
		/// <returns>a new context</returns>
		public static SharePointContext CreateContext(SPWeb web) {
			if (web == null) throw new ArgumentNullException("web");
			return new SharePointContext(web, null);
		}

		/// <summary>
		/// Constructs a context from a given List
		/// </summary>
		/// <param name="list">the <see cref="SPList"/> to convert</param>
		/// <returns>a new context</returns>
		public static SharePointContext CreateContext(SPList list) {
			if (list == null) throw new ArgumentNullException("list");
			return new SharePointContext(list.ParentWeb, list);
		}

		/// <summary>
		/// Constructs a context from a given Item
		/// </summary>
		/// <param name="item">the <see cref="SPListItem"/> to convert</param>
		/// <returns>a new context</returns>
		public static SharePointContext CreateContext(SPListItem item) {
			if (item == null) throw new ArgumentNullException("item");
			return new SharePointContext(item);
		}

		/// <summary>
		/// Constructs a context from event handler properties
		/// </summary>
		/// <param name="properties">the <see cref="SPItemEventProperties"/> containing the <see cref="SPWeb"/> to convert</param>
		/// <returns>a new context</returns>
		public static SharePointContext CreateContext(SPItemEventProperties properties) {
			return CreateContext(properties, false);
		}

		/// <summary>
		/// Constructs a context from event handler properties
		/// </summary>
		/// <param name="properties">the <see cref="SPItemEventProperties"/> containing the <see cref="SPWeb"/> to convert</param>
		/// <param name="reuse">
		///		When <c>true</c>, will use the existing <see cref="SPWeb"/> and <see cref="SPSite"/> objects when possible<br/>
		///		When <c>false</c>, will open new <see cref="SPWeb"/> and <see cref="SPSite"/> objects
		/// </param>
		/// <returns>a new context</returns>
		public static SharePointContext CreateContext(SPItemEventProperties properties, bool reuse) {
			if (properties == null) throw new ArgumentNullException("properties");
			return new SharePointContext(properties, reuse);
		}

		/// <summary>
		/// Constructs a context from event handler properties
		/// </summary>
		/// <param name="properties">the <see cref="SPWebEventProperties"/> containing the <see cref="SPWeb"/> to convert</param>
		/// <returns>a new context</returns>
		public static SharePointContext CreateContext(SPWebEventProperties properties) {
			if (properties == null) throw new ArgumentNullException("properties");
			return new SharePointContext(properties);
		}

		/// <summary>
		/// Constructs a context from a Feature handler properties
		/// </summary>
		/// <param name="properties">the <see cref="SPFeatureReceiverProperties"/> containing the <see cref="SPWeb"/> or the <see cref="SPSite"/> to convert</param>
		/// <returns>a new context</returns>
		public static SharePointContext CreateContext(SPFeatureReceiverProperties properties) {
			if (properties == null) throw new ArgumentNullException("properties");
			SharePointContext ctx;
			// Only web- and site-scoped features have an SPWeb or SPSite parent; any other parent
			// throws.
			object parent = properties.Feature.Parent;
			if (parent is SPWeb)
				ctx = new SharePointContext((SPWeb)parent);
			else if (parent is SPSite)
				ctx = new SharePointContext((SPSite)parent);
			else
				throw new ArgumentOutOfRangeException("properties", properties.Feature.Definition.Scope, "Scope must be web or site");
			return ctx;
		}

		/// <summary>Constructs an empty context</summary>
		/// <returns>an empty context</returns>
		public static SharePointContext CreateEmptyContext() {
			return new SharePointContext();
		}

		public static SharePointContext CreateItemContext(SharePointContext spctx, int itemId) {
			if (spctx == null) throw new ArgumentNullException("spctx");
			SharePointContext ctx = new SharePointContext(spctx.Site, spctx.Web, spctx.List, itemId);
			// Shares the source's site and web, so disposal stays with the source; the item is
			// fetched from itemId on first access.
			ctx.m_shouldDispose = false;
			return ctx;
		}

		/// <summary>
		/// <para>Opens a new context from an existing context</para>
		/// <para>Will reuse the existing <see cref="SPWeb"/> and <see cref="SPSite"/> objects when possible</para>
		/// </summary>
		/// <param name="spctx">the source context</param>
		/// <returns>a new context with the same settings</returns>
		public static SharePointContext Open(SharePointContext spctx) {
			return Open(spctx, (SPUserToken)null);
		}

		/// <summary>
		/// <para>Opens a new context from an existing context</para>
		/// <para>Will reuse the existing <see cref="SPWeb"/> and <see cref="SPSite"/> objects when possible</para>
		/// </summary>
		/// <param name="spctx">the source context</param>
		/// <param name="userToken">the new user token to act as when accessing the object, or <c>null</c> to inherit from source</param>
		/// <returns>a new context with the same settings</returns>
		public static SharePointContext Open(SharePointContext spctx, SPUserToken userToken) {
			if (spctx == null) throw new ArgumentNullException("spctx");
			// Opens new site and web objects from the stored URL and ids; the returned context
			// owns them and must be disposed.
			return Open(spctx.WebUrl, spctx.ListId, spctx.ItemId, userToken);
		}

		/// <summary>
		/// Opens a new context for a specific URL
		/// <para>Will open any existing Site, Web, List which are associated with the Url</para>
		/// </summary>
		/// <param name="url">the Url to open context for</param>
		/// <returns>a new context based on Url</returns>
		public static SharePointContext Open(string url) {
			return Open(url, Guid.Empty, 0, null);
		}

		/// <summary>
		/// Opens a new context for a specific URL
		/// <para>Will open any existing Site, Web, List which are associated with the Url</para>
		/// </summary>
		/// <param name="url">the Url to open context for</param>
		/// <param name="listId">The Id (or id guid) of a list to open context for</param>
		/// <returns>a new context based on Url</returns>
		public static SharePointContext Open(string url, Guid listId) {
			return Open(url, listId, 0, null);
		}

		/// <summary>
		/// Opens a new context for a specific URL
		/// <para>Will open any existing Site, Web, List which are associated with the Url</para>
		/// </summary>
		/// <param name="url">the Url to open context for</param>
		/// <param name="listId">The Id (or id guid) of a list to open context for</param>
		/// <param name="itemId">The Id of a item in the list above to open context for</param>
		/// <returns>a new context based on Url</returns>
		public static SharePointContext Open(string url, Guid listId, int itemId) {
			return Open(url, listId, itemId, null);
		}

		/// <summary>
		/// Opens a new context for a specific site
		/// </summary>
		/// <param name="siteId">the <see cref="SPSite"/> id</param>
		/// <returns>the new context</returns>
		public static SharePointContext Open(Guid siteId) {
			return Open(siteId, Guid.Empty);
		}

		/// <summary>
		/// Opens a new context for a specific site and web
		/// </summary>
		/// <param name="siteId">the <see cref="SPSite"/> id</param>
		/// <param name="webId">the <see cref="SPWeb"/> id</param>
		/// <returns>the new context</returns>
		public static SharePointContext Open(Guid siteId, Guid webId) {
			return Open(siteId, webId, Guid.Empty, 0, null);
		}

		/// <summary>
		/// Opens a new context for a specific site, web, list and item
		/// </summary>
		/// <param name="siteId">the <see cref="SPSite"/> id</param>
		/// <param name="webId">the <see cref="SPWeb"/> id</param>
		/// <param name="listId">the <see cref="SPList"/> id</param>
		/// <param name="itemId">the <see cref="SPListItem"/> id</param>
		/// <returns>the new context</returns>
		public static SharePointContext Open(Guid siteId, Guid webId, Guid listId, int itemId) {
			return Open(siteId, webId, listId, itemId, null);
		}

		/// <summary>
		/// Opens a new context for a web which is relative to another context
		/// </summary>
		/// <param name="spctx">the base context</param>
		/// <param name="webPath">the relative Url</param>
		/// <returns>a context for the relative web</returns>
		/// <remarks>
		/// Web Paths:<br/>
		/// <ul>
		///		<li>empty or <c>.</c> is the current web</li>
		///		<li><c>!</c> is the current web opened again from the site</li>
		///		<li><c>..</c> is the parent web of current web</li>
		///		<li><c>/</c> is the root web, honoring web when it is the root</li>
		///		<li>a guid is the web with that id</li>
		///		<li>any other value is the web opened by that Url from the site</li>
		/// </ul>
		/// </remarks>
		public static SharePointContext OpenRelative(SharePointContext spctx, string webPath) {
			return OpenRelative(spctx.Site, spctx.Web, webPath);
		}

		internal static SharePointContext OpenRelative(SPSite site, SPWeb baseWeb, string webPath) {
			// shouldDispose is true only for webs opened here ("!", a guid or a URL). The base
			// web, its parent and the root web stay owned by their source.
			bool shouldDispose = false;
			SPWeb web = null;
			if (string.IsNullOrEmpty(webPath)) {
				web = baseWeb;
			} else if (webPath.Equals(".")) {
				web = baseWeb;
			} else if (webPath.Equals("!")) {
				shouldDispose = true;
				web = site.OpenWeb(baseWeb.ID);
			} else if (webPath.Equals("..")) {
				web = baseWeb.ParentWeb;
			} else if (webPath.Equals("/")) {
				if (baseWeb.IsRootWeb)
					web = baseWeb;
				else
					web = site.RootWeb;
			} else {
				shouldDispose = true;
				// A path in simple guid form opens the web by id; any other value opens it by URL
				// from the site.
				if (Common.Utils.StringUtility.IsGuidSimple(webPath))
					web = site.OpenWeb(new Guid(webPath));
				else
					web = site.OpenWeb(webPath);
			}
			// The returned context may dispose only the web opened here, never the site.
			return new SharePointContext(site, web, shouldDispose);
		}

		/// <summary>
		/// <para>Opens a context as the system account based on an existing context</para>
		/// <para>It is up to the caller to do all SPSecurity checking before calling this method</para>
		/// </summary>
		/// <param name="spctx">the base context</param>
		/// <returns>the new context</returns>
		public static SharePointContext OpenAsSystem(SPContext spctx) {
			return OpenAsSystem(spctx.Web.Url, spctx.ListId, spctx.ItemId);
		}

		/// <summary>
		/// <para>Opens a context as the system account based on an existing context</para>
		/// <para>It is up to the caller to do all SPSecurity checking before calling this method</para>
		/// </summary>
		/// <param name="spctx">the base context</param>
		/// <returns>the new context</returns>
		public static SharePointContext OpenAsSystem(SharePointContext spctx) {
			return OpenAsSystem(spctx.Web.Url, spctx.ListId, spctx.ItemId);
		}

		/// <summary>
		/// <para>Opens a site as the system account based on an existing site</para>
		/// <para>It is up to the caller to do all SPSecurity checking before calling this method</para>
		/// </summary>
		/// <param name="site">the base site</param>
		/// <returns>the new context</returns>
		public static SharePointContext OpenAsSystem(SPSite site) {
			return OpenAsSystem(site.ID, Guid.Empty, Guid.Empty, 0);
		}

		/// <summary>
		/// <para>Opens a web as the system account based on an existing web</para>
		/// <para>It is up to the caller to do all SPSecurity checking before calling this method</para>
		/// </summary>
		/// <param name="site">the base site</param>
		/// <param name="web">the base web</param>
		/// <returns>the new context</returns>
		public static SharePointContext OpenAsSystem(SPSite site, SPWeb web) {
			return OpenAsSystem(site.ID, web.ID, Guid.Empty, 0);
		}

		/// <summary>
		/// <para>Opens a site using the system account</para>
		/// <para>It is up to the caller to do all SPSecurity checking before calling this method</para>
		/// </summary>
		/// <param name="url">the site url</param>
		/// <returns>the new context</returns>
		public static SharePointContext OpenAsSystem(string url) {
			return OpenAsSystem(url, Guid.Empty, 0);
		}

		/// <summary>
		/// <para>Opens a list using the system account</para>
		/// <para>It is up to the caller to do all SPSecurity checking before calling this method</para>
		/// </summary>
		/// <param name="url">the site url</param>
		/// <param name="listId">the list id</param>
		/// <returns>the new context</returns>
		public static SharePointContext OpenAsSystem(string url, Guid listId) {
			return OpenAsSystem(url, listId, 0);
		}

		/// <summary>
		/// <para>Opens an item using the system account</para>
		/// <para>It is up to the caller to do all SPSecurity checking before calling this method</para>
		/// </summary>
		/// <param name="url">the site url</param>
		/// <param name="listId">the list id</param>
		/// <param name="itemId">the item id</param>
		/// <returns>the new context</returns>
		public static SharePointContext OpenAsSystem(string url, Guid listId, int itemId) {
			SharePointContext spctx = null;
			// The SPSite is created inside the delegate, so it keeps the system account's identity
			// after the delegate returns.
			SPSecurity.RunWithElevatedPrivileges(delegate() {
				spctx = Open(url, listId, itemId, null);
			});
			return spctx;
		}

		/// <summary>
		/// <para>Opens an item using the system account</para>
		/// <para>It is up to the caller to do all SPSecurity checking before calling this method</para>
		/// </summary>
		/// <param name="siteId">the site id</param>
		/// <param name="webId">the web id</param>
		/// <param name="listId">the list id</param>
		/// <param name="itemId">the item id</param>
		/// <returns>the new context</returns>
		internal static SharePointContext OpenAsSystem(Guid siteId, Guid webId, Guid listId, int itemId) {
			SharePointContext spctx = null;
			SPSecurity.RunWithElevatedPrivileges(delegate() {
				spctx = Open(siteId, webId, listId, itemId, null);
			});
			return spctx;
		}

		/// <summary>
		/// Opens a context to a list based on the Url
		/// </summary>
		/// <param name="url">the Url to the SharePoint object</param>
		/// <returns>the new context</returns>
		public static SharePointContext OpenList(string url) {
			SharePointContext spctx = Open(url, Guid.Empty, 0, null);
			// When no list matches the URL, the context stays at web level; lookup errors are
			// swallowed.
			spctx.SetListFromUrl(url);
			return spctx;
		}

		/// <summary>
		/// Opens a context to a item based on the Url
		/// </summary>
		/// <param name="url">the Url to the SharePoint object</param>
		/// <returns>the new context</returns>
		public static SharePointContext OpenFile(string url) {
			SharePointContext spctx = Open(url, Guid.Empty, 0, null);
			spctx.SetItemFromUrl(url);
			return spctx;
		}

		[SPDisposeCheck.SPDisposeCheckIgnore(SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_120, "Disposed by IDispose interface")]
		[SPDisposeCheck.SPDisposeCheckIgnore(SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_110, "Disposed by IDispose interface")]
		private static SharePointContext Open(string url, Guid listId, int itemId, SPUserToken userToken) {
			SharePointContext ctx = null;
			if (url == null) throw new ArgumentNullException("url");
			// An item id needs a list id; an item id of 0 or less means no item.
			if (listId == Guid.Empty && itemId > 0) throw new ArgumentOutOfRangeException("itemId", "ListId required when ItemId is set.");

			SPSite site = null;
			SPWeb web = null;
			SPList list = null;
			SPListItem item = null;

			// With a token the site is opened as that user, otherwise as the current identity.
			if (userToken == null)
				site = new SPSite(url);
			else
				site = new SPSite(url, userToken);
			// The parameterless OpenWeb opens the web at the URL the site was opened with.
			web = site.OpenWeb();
			if (listId != Guid.Empty) {
				list = web.Lists[listId];
				if (itemId > 0) {
					item = list.GetItemById(itemId);
				}
			}

			// This context owns the site and web and disposes both; the requested URL is kept as
			// OriginalUrl.
			ctx = new SharePointContext(site, web, list, item, url);
			return ctx;
		}

		[SPDisposeCheck.SPDisposeCheckIgnore(SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_110, "Disposed by IDispose interface")]
		[SPDisposeCheck.SPDisposeCheckIgnore(SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_120, "Disposed by IDispose interface")]
		private static SharePointContext Open(Guid siteId, Guid webId, Guid listId, int itemId, SPUserToken userToken) {
			SharePointContext ctx = null;
			if (listId == Guid.Empty && itemId > 0) throw new ArgumentOutOfRangeException("itemId", "ListId required when ItemId is set.");

			SPSite site = null;
			SPWeb web = null;
			SPList list = null;
			SPListItem item = null;

			if (userToken == null)
				site = new SPSite(siteId);
			else
				site = new SPSite(siteId, userToken);
			if (webId != Guid.Empty) {
				web = site.OpenWeb(webId);
			} else {
				web = site.RootWeb;
			}
			if (listId != Guid.Empty) {
				list = web.Lists[listId];
				if (itemId > 0) {
					item = list.GetItemById(itemId);
				}
			}
			ctx = new SharePointContext(site, web, list, item);
			return ctx;
		}
		/// <summary>
		/// An empty list id and an item id of -1 mean no list and no item; List and Item load
		/// lazily from these ids.
		/// </summary>
		private Guid m_listId = Guid.Empty;
		private int m_itemId = -1;

		/// <summary>
		/// Initializes a new Instance of <see cref="SharePointContext"/> for internal use
		/// </summary>
		private SharePointContext() {
		}

		/// <summary>
		/// <para>Initializes a new Instance of <see cref="SharePointContext"/> for a specific <see cref="SPSite"/></para>
		/// <para>DO NOT call <see cref="SPWeb.Dispose()"/> or <see cref="SPSite.Dispose()"/> on the reported <see cref="Web"/> or <see cref="Site"/> objects</para>
		/// </summary>
		/// <param name="site">the source site</param>
		private SharePointContext(SPSite site) {
			// Uses the site's root web; neither object is disposed by this context.
			if (site == null)
				throw new ArgumentNullException("site");
			m_site = site;
			m_webUrl = site.Url;
			m_web = site.RootWeb;
		}

		/// <summary>
		/// <para>Initializes a new Instance of <see cref="SharePointContext"/> for a specific <see cref="SPWeb"/></para>
		/// <para>DO NOT call <see cref="SPWeb.Dispose"/> or <see cref="SPSite.Dispose"/> on the reported <see cref="Web"/> or <see cref="Site"/> objects</para>
		/// </summary>
		/// <param name="web">the source web</param>
		private SharePointContext(SPWeb web) {
			// The web and its site stay owned by the caller.
			if (web == null)
				throw new ArgumentNullException("web");
			m_web = web;
			m_webUrl = m_web.Url;
			m_site = m_web.Site;
		}

		/// <summary>
		/// <para>Initializes a new Instance of <see cref="SharePointContext"/> for a specific <see cref="SPSite"/> and <see cref="SPWeb"/></para>
		/// </summary>
		/// <param name="site">the <see cref="SPSite"/></param>
		/// <param name="web">the <see cref="SPWeb"/></param>
		/// <param name="disposeWeb">if <c>true</c>, the web will be disposed with <see cref="Dispose()"/> (but the site will not)</param>
		private SharePointContext(SPSite site, SPWeb web, bool disposeWeb) {
			if (web == null)
				throw new ArgumentNullException("web");
			m_web = web;
			m_webUrl = m_web.Url;
			m_site = m_web.Site; // site may have had security restricted by web object, so regrab it
			if (disposeWeb) {
				m_shouldDispose = true;
				m_shouldDisposeWebOnly = true;
			}
		}

		/// <summary>
		/// <para>Initializes a new Instance of <see cref="SharePointContext"/> for a specific <see cref="SPList"/></para>
		/// <para>The <see cref="SPWeb"/> object is directly used, it is presumed to be from the proper <see cref="SPList.ParentWeb"/>.</para>
		/// <para>DO NOT call <see cref="SPWeb.Dispose"/> or <see cref="SPSite.Dispose"/> on the reported <see cref="Web"/> or <see cref="Site"/> objects</para>
		/// </summary>
		/// <param name="web">the source web</param>
		/// <param name="list">the source list</param>
		private SharePointContext(SPWeb web, SPList list) : this(web, list, null) {
		}

		/// <summary>
		/// <para>Initializes a new Instance of <see cref="SharePointContext"/> for a specific <see cref="SPListItem"/></para>
		/// </summary>
		private SharePointContext(SPWeb web, SPList list, SPListItem item) {
			if (web == null)
				throw new ArgumentNullException("web");
			m_web = web;
			m_webUrl = m_web.Url;
			m_site = m_web.Site;
			m_list = list;
			if (list != null)
				m_listId = m_list.ID;
			m_item = item;
			if (item != null)
				m_itemId = m_item.ID;
		}

		/// <summary>
		/// <para>Initializes a new Instance of <see cref="SharePointContext"/> for a specific <see cref="SPListItem"/></para>
		/// <para>Uses the list, web and site objects of the provided item.</para>
		/// </summary>
		/// <param name="item">the source item</param>
		private SharePointContext(SPListItem item) {
			// Every parent object is taken from the item; nothing is disposed by this context.
			if (item == null)
				throw new ArgumentNullException("item");
			m_item = item;
			m_itemId = m_item.ID;
			m_list = item.ParentList;
			m_listId = m_list.ID;
			m_web = m_list.ParentWeb;
			m_webUrl = m_web.Url;
			m_site = m_web.Site;
		}

		/// <summary>
		/// <para>Initializes a new Instance of <see cref="SharePointContext"/> for opened site, web, list and item objects</para>
		/// <para>The <see cref="SPWeb"/> and <see cref="SPSite"/> objects will be automatically disposed when <see cref="Dispose()"/> is called</para>
		/// </summary>
		private SharePointContext(SPSite site, SPWeb web, SPList list, SPListItem item) : this(site, web, list, item, null) {

		}

		/// <summary>
		/// <para>Initializes a new Instance of <see cref="SharePointContext"/> for opened site, web, list and item objects</para>
		/// <para>The <see cref="SPWeb"/> and <see cref="SPSite"/> objects will be automatically disposed when <see cref="Dispose()"/> is called</para>
		/// </summary>
		/// <param name="url">the original Url, or <c>null</c> to use the web Url</param>
		private SharePointContext(SPSite site, SPWeb web, SPList list, SPListItem item, string url) {
			if (web == null)
				throw new ArgumentNullException("web");
			// Dispose will dispose both the web and the site passed in.
			m_shouldDispose = true;
			m_item = item;
			if (item != null)
				m_itemId = item.ID;
			m_list = list;
			if (m_list != null)
				m_listId = m_list.ID;
			m_web = web;
			m_webUrl = m_web.Url;
			m_site = site;
			m_originalUrl = url ?? m_webUrl;


		}

		/// <summary>
		/// <para>Initializes a new Instance of <see cref="SharePointContext"/> for a site, web, list and item id</para>
		/// <para>The <see cref="SPWeb"/> and <see cref="SPSite"/> objects will be automatically disposed when <see cref="Dispose()"/> is called</para>
		/// </summary>
		private SharePointContext(SPSite site, SPWeb web, SPList list, int itemId) {
			if (web == null)
				throw new ArgumentNullException("web");
			m_shouldDispose = true;
			// Only the id is stored; Item fetches the item on first access.
			m_itemId = itemId;
			m_list = list;
			if (m_list != null)
				m_listId = m_list.ID;
			m_web = web;
			m_webUrl = m_web.Url;
			m_site = site;
			m_originalUrl = m_webUrl;


		}

		/// <summary>
		/// <para>Initializes a new Instance of <see cref="SharePointContext"/> for a specific <see cref="SPItemEventProperties"/></para>
		/// </summary>
		/// <param name="properties">the Event Handler Properties</param>
		/// <param name="reuse">
		///		When <c>true</c>, will use the existing <see cref="SPWeb"/> and <see cref="SPSite"/> objects when possible<br/>
		///		When <c>false</c>, will open new <see cref="SPWeb"/> and <see cref="SPSite"/> objects
		/// </param>
		private SharePointContext(SPItemEventProperties properties, bool reuse) {
			if (properties == null)
				throw new ArgumentNullException("properties");

			// With reuse, the event's web is shared and not disposed here. Otherwise an own web is
			// opened, and Dispose disposes it and its site.
			if (reuse) {
				m_web = properties.Web;
				m_list = properties.List;
				m_webUrl = m_web.Url;
				m_site = m_web.Site; // site may have had security elevated by web object, so regrab it
				m_listId = properties.ListId;
				// ListItem may be null, so is not fail-safe, but is faster
				m_item = properties.ListItem;
				m_itemId = properties.ListItemId; // correct even if item is null
			} else {
				m_shouldDispose = true;
				// Open web object using current user, otherwise web SA will run web events
				m_web = properties.OpenWeb();
				m_webUrl = m_web.Url;
				m_site = m_web.Site; // site may have had security elevated by web object, so regrab it
				m_listId = properties.ListId;
				// Only the ids are kept; List and Item fetch their objects on first access.
				m_itemId = properties.ListItemId;
			}
		}

		/// <summary>
		/// <para>Initializes a new Instance of <see cref="SharePointContext"/> for a specific <see cref="SPListEventProperties"/></para>
		/// <para>Uses the <see cref="SPWeb"/> object of the provided properties.</para>
		/// <para>The objects will be automatically disposed when <see cref="Dispose()"/> is called</para>
		/// </summary>
		/// <param name="properties">the Event Handler Properties object</param>
		private SharePointContext(SPListEventProperties properties) {
			if (properties == null)
				throw new ArgumentNullException("properties");

			m_shouldDispose = true;
			m_web = properties.Web;
			m_site = m_web.Site; // site may have had security elevated by web object, so regrab it
			m_list = properties.List;
			m_listId = properties.ListId;
		}

		/// <summary>
		/// <para>Initializes a new Instance of <see cref="SharePointContext"/> for a specific <see cref="SPWebEventProperties"/></para>
		/// <para>Uses the <see cref="SPWeb"/> object of the provided properties.</para>
		/// <para>The objects will be automatically disposed when <see cref="Dispose()"/> is called</para>
		/// </summary>
		/// <param name="properties">the Event Handler Properties object</param>
		private SharePointContext(SPWebEventProperties properties) {
			if (properties == null)
				throw new ArgumentNullException("properties");

			m_shouldDispose = true;
			m_webUrl = properties.FullUrl;
			m_web = properties.Web;
			m_site = m_web.Site; // site may have had security elevated by web object, so regrab it
		}

		/// <summary>The current <see cref="SPSite"/></summary>
		public SPSite Site {
			get { return m_site; }
		}
		/// <summary>The current <see cref="SPWeb"/></summary>
		public SPWeb Web {
			get { return m_web; }
		}
		/// <summary>The current <see cref="SPWeb"/> Url</summary>
		public string WebUrl {
			get { return m_webUrl; }
		}
		internal string OriginalUrl {
			get { return m_originalUrl; }
		}
		/// <summary>The current <see cref="SPList"/> Id</summary>
		public Guid ListId {
			get { return m_listId; }
		}
		/// <summary>The current <see cref="SPList"/></summary>
		public SPList List {
			get {
				// Once a list id is known, the first access fetches the list from m_web and caches
				// it.
				if (m_list == null && m_listId != Guid.Empty) {
					m_list = FetchList();
				}
				return m_list;
			}
		}
		/// <summary>The current <see cref="SPListItem"/> Id</summary>
		public int ItemId {
			get { return m_itemId; }
		}
		/// <summary>The current <see cref="SPListItem"/></summary>
		public SPListItem Item {
			get {
				// Only a positive id is fetched; -1 and 0 yield null.
				if (m_item == null && m_itemId > 0) {
					m_item = FetchItem();
				}
				return m_item;
			}
		}
		/// <summary>
		/// <para>Gets or sets the display name of a list item from the current context.</para>
		/// <para>The display name is either a filename, an item title, or another field value that is defined to represent the entire item. </para>
		/// </summary>
		public string ListItemDisplayName {
			get {
				// The first read is cached; an empty string records that no item existed, so later
				// reads return it even if an item becomes available.
				if (m_DisplayName == null) {
					SPListItem item = Item;
					if (item != null)
						m_DisplayName = item.DisplayName;
					else
						m_DisplayName = String.Empty;
				}
				return m_DisplayName;
			}
			set {
				m_DisplayName = value;
			}
		}
		/// <summary>
		/// <para>Gets the server-relative URL of the current <see cref="Item"/> if it exists.</para>
		/// <para>Can be set to override the behavior</para>
		/// </summary>
		/// <value>The server-relative URL of the <see cref="SPListItem"/> instance.</value>
		public string ListItemServerRelativeUrl {
			get {
				// A missing item is not cached, so the URL is computed once an item exists.
				if (m_ListItemServerRelativeUrl == null) {
					if (Item == null)
						return null;
					m_ListItemServerRelativeUrl = SharePointUtility.GetServerRelativeUrl(Item);
				}
				return m_ListItemServerRelativeUrl;
			}
			set {
				m_ListItemServerRelativeUrl = value;
			}
		}

		public void EnsureUnsafeUpdates() {
			// Applied only within an HTTP request; outside one the flags are left as they are. The
			// flags are never reset here.
			if (HttpContext.Current == null)
				return;
			if (m_web != null && !m_web.AllowUnsafeUpdates)
				m_web.AllowUnsafeUpdates = true;
			if (m_site != null && !m_site.AllowUnsafeUpdates)
				m_site.AllowUnsafeUpdates = true;
		}

		public void EnsureUnsafeUpdatesForWeb() {
			if (HttpContext.Current == null)
				return;
			if (m_web != null && !m_web.AllowUnsafeUpdates)
				m_web.AllowUnsafeUpdates = true;
		}

		public SPListItem RefreshItem() {
			// Only an item already loaded is refreshed; a context holding just an id returns null.
			if (m_item == null) return null;
			if (m_list == null) throw new InvalidOperationException("Missing list for refresh");
			// The item is reloaded and replaces m_item; instances handed out earlier keep their
			// old values.
			m_item = m_list.GetItemById(m_itemId);
			return m_item;
		}

		private void SetListFromUrl(string url) {
			SPWeb web = Web;
			// Lookup failures of any kind are swallowed, leaving the list unset.
			try {
				SPList list = web.GetList(url);
				if (list != null) {
					m_list = list;
					m_listId = m_list.ID;
				}
			} catch (System.IO.FileNotFoundException) {
			} catch(Exception) {
			}
		}

		private void SetItemFromUrl(string url) {
			SPWeb web = Web;
			try {
				// try as file first
				object fileOrFolder = web.GetFileOrFolderObject(url);
				SPListItem item = null;
				// Files and folders both map to their list item; any other result leaves the item,
				// list and ids unchanged.
				if (fileOrFolder is SPFile)
					item = ((SPFile)fileOrFolder).Item;
				else if (fileOrFolder is SPFolder)
					item = ((SPFolder)fileOrFolder).Item;
				if (item != null) {
					m_item = item;
					m_itemId = item.ID;
					m_list = item.ParentList;
					m_listId = m_list.ID;
				}
			} catch (System.IO.FileNotFoundException) {
			} catch (Exception) {
			}
		}

		private SPList FetchList() {
			if (m_listId == Guid.Empty)
				return null;
			return m_web.Lists[m_listId];
		}

		private SPListItem FetchItem() {
			if (m_listId == Guid.Empty || m_itemId <= 0)
				return null;
			// Goes through List so the list is fetched first when only its id is known.
			return List.GetItemById(ItemId);
		}

		/// <summary>Returns debug string with Web Url and List and Item Id's</summary>
		/// <returns>the debug string</returns>
		public override string ToString() {
			// "?" remains when there is no web or no current user.
			string loginName = "?";
			if (m_web != null) {
				SPUser user = m_web.CurrentUser;
				if (user != null) {
					loginName = user.LoginName;
				}
			}
			// The narrowest scope set decides the form, e.g. "ListItem:<webUrl>,<listId>,5
			// (login)".
			if (m_itemId > 0) {
				return String.Format("ListItem:{0},{1},{2} ({3})", m_webUrl, m_listId, m_itemId, loginName);
			} else if (m_listId != Guid.Empty) {
				return String.Format("List:{0},{1} ({2})", m_webUrl, m_listId, loginName);
			} else {
				return String.Format("Web:{0} ({1})", m_webUrl, loginName);
			}
		}

		/// <summary>Disposes any objects that the SharePointContext object opend</summary>
		public void Dispose() {
			// Contexts that borrowed their objects do nothing; owning ones dispose the web and,
			// unless web-only, the site.
			if (!m_shouldDispose)
				return;
			if (m_web != null)
				m_web.Dispose();
			if (m_site != null && !m_shouldDisposeWebOnly)
				m_site.Dispose();
		}

		private static ILog s_log = LogFactory.GetLogger(typeof(SharePointContext));
		/// <summary>Used as implementation to store SP context within a request</summary>
		private const string ContextKey = "bbSPContext";
		/// <summary>Used to store a context during execution outside of a request</summary>
		[ThreadStatic]
		private static SharePointContext currentContext = null;
		/// <summary>
		/// Tells the <see cref="Dispose()"/> method if it should dispose site and web objects or not.
		/// </summary>
		private bool m_shouldDispose = false;
		private bool m_shouldDisposeWebOnly = false;
		private SPSite m_site;
		private SPWeb m_web;
		private string m_webUrl;
		private string m_originalUrl;
		private SPList m_list;
		private string m_DisplayName;
		private string m_ListItemServerRelativeUrl;
		private SPListItem m_item;
	}
}
