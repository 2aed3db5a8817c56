using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrineRia.SharePointExtensions.Provisioning;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using BrineRia.Common.Utils;
using System.Text.RegularExpressions;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace BrineRia.SharePointExtensions.Provisioning.Engine
{
	/// <summary>
	/// Provides access setup context information.
	/// </summary>
	public sealed class SetupContext
	{
		private readonly SetupDefinition m_definition;
		private readonly SetupContext m_parent;
		private readonly SPWebApplication m_webapp;
		private SPSite m_site;
		private SPWeb m_topWeb;
		//ctx props
		private object m_subobject;
		private string m_subobjectId;
		//generic var-storage
		private IDictionary<string, object> m_items;
		private readonly SetupResult result;

		private ILog m_log;

		private static ILog s_log = LogFactory.GetLogger(typeof(SetupContext));

		internal SetupContext(SetupDefinition def, SharePointContext spctx, ILog log)
		{
			if (spctx == null)
				throw new ArgumentNullException("spctx", "The given context must not be null. Unable to setup web.");

			if (def == null)
				throw new ArgumentNullException("def", "Missing setup definition");

			m_definition = def;
			m_site = spctx.Site;
			m_topWeb = spctx.Web;

			// Each context built from a definition starts its own result; child contexts reuse it.
			result = new SetupResult(def);

			// Falls back to the class logger when no log is given.
			m_log = log ?? s_log;
		}

		internal SetupContext(SetupDefinition def, SPContext spctx, ILog log)
		{
			if (spctx == null)
				throw new ArgumentNullException("spctx", "The given context must not be null. Unable to setup web.");

			if (def == null)
				throw new ArgumentNullException("def", "Missing setup definition");

			m_definition = def;
			m_site = spctx.Site;
			m_topWeb = spctx.Web;

			result = new SetupResult(def);

			m_log = log ?? s_log;
		}

		internal SetupContext(SetupDefinition def, SPSite site, ILog log)
		{
			if (site == null)
				throw new ArgumentNullException("topweb", "The given site must not be null. Unable to export web.");

			if (def == null)
				throw new ArgumentNullException("def", "Missing setup definition");

			m_definition = def;
			m_site = site;
			// A site-based context always starts at the root web.
			m_topWeb = site.RootWeb;

			result = new SetupResult(def);

			m_log = log ?? s_log;
		}

		internal SetupContext(SetupDefinition def, SPWeb web, ILog log)
		{
			if (web == null)
				throw new ArgumentNullException("topweb", "The given TopWeb must not be null. Unable to export web.");

			if (def == null)
				throw new ArgumentNullException("def", "Missing setup definition");

			m_definition = def;
			m_topWeb = web;
			m_site = web.Site;

			result = new SetupResult(def);

			m_log = log ?? s_log;
		}

		/// <summary>
		/// Passes no web, so the parent's web is kept, and repeats the parent's subobject on the
		/// new level.
		/// </summary>
		internal SetupContext(SetupContext ctx)
			: this(ctx, null, ctx.Subobject)
		{
		}

		internal SetupContext(SetupContext ctx, SharePointContext spctx)
			: this(ctx, spctx.Web, null)
		{
		}

		internal SetupContext(SetupContext ctx, SPWeb web)
			: this(ctx, web, null)
		{
		}

		/// <summary>
		/// A child context shares Definition, Result, Options and log with its parent, so details
		/// added at any depth accumulate in one SetupResult. Items, Culture and UpdateByParent are
		/// not copied; item reads fall through to the parent instead.
		/// </summary>
		internal SetupContext(SetupContext ctx, SPWeb web, object subObject)
		{
			// A null web means the child stays on the parent's web.
			if (web == null)
				web = ctx.Web;

			m_parent = ctx;
			m_topWeb = web;
			m_site = web.Site;

			m_definition = ctx.Definition;
			result = ctx.Result;
			Options = ctx.Options;
			m_log = ctx.m_log;
			m_subobject = subObject;
			// The identifier is computed only here; ReplaceSubobject leaves it as it was.
			m_subobjectId = GetObjectIdentifier(subObject);
			
		}

		/// <summary>
		/// Gets the setup definition.
		/// </summary>
		/// <value>The setup definition.</value>
		internal SetupDefinition Definition { get { return m_definition; } }

		// probably needed only when transformimg - will renew site, web for even the root site
#pragma warning disable 0612, 0618, 56500
		[SPDisposeCheck.SPDisposeCheckIgnore(SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_120, "Only call wehen applying template")]
#pragma warning restore 0612, 0618, 56500
		[SPDisposeCheck.SPDisposeCheckIgnore(SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_110, "Only call wehen applying template")]
		internal void Reopen()
		{
			Log.Info(string.Format("Reopening  {0} ...", m_topWeb.Url));

			// Replaces both objects with new SPSite and SPWeb instances opened from the old site
			// URL and web ID, so later calls see current server state instead of whatever the
			// earlier objects had cached.
			m_site = new SPSite(m_site.Url);
			m_topWeb = m_site.OpenWeb(m_topWeb.ID);
		}



		/// <summary>
		/// Gets the parent context, if any.
		/// </summary>
		/// <value>The parent.</value>
		internal SetupContext Parent { get { return m_parent; } }

		/// <summary>
		/// Gets the setup options.
		/// </summary>
		/// <value>The options.</value>
		public SetupOptions Options { get; internal set; }

		/// <summary>
		/// Gets the parent web application.
		/// </summary>
		/// <value>The web application.</value>
		public SPWebApplication WebApplication { get { return m_site != null ? m_site.WebApplication : m_webapp; } }
		/// <summary>
		/// Gets the parent site collection.
		/// </summary>
		/// <value>The site.</value>
		public SPSite Site { get { return m_site; } }

		/// <summary>
		/// Gets the parent web.
		/// </summary>
		/// <value>The web.</value>
		public SPWeb Web { get { return m_topWeb; } }

		//ctx-items

		/// <summary>
		/// Gets the subobject.
		/// </summary>
		/// <value>The subobject.</value>
		internal object Subobject { get { return m_subobject; } }

		/// <summary>
		/// Gets the subobject identifier.
		/// </summary>
		/// <value>The subobject identifier.</value>
		internal string SubobjectIdentifier { get { return m_subobjectId; } }

		/// <summary>
		/// Gets the <see cref="System.Object"/> with the specified key.
		/// </summary>
		/// <value></value>
		internal object this[string key, bool thislevelonly]
		{
			// With thislevelonly set, only this level's items are consulted. A key stored here
			// with a null value returns null without asking the parent.
			get
			{
				//get from own
				if (m_items != null && m_items.ContainsKey(key))
					return m_items[key];

				if (!thislevelonly && m_parent != null)
					return m_parent[key, false];

				return null;
			}
		}


		/// <summary>
		/// Gets the <see cref="System.Object"/> with the specified key.
		/// </summary>
		/// <value></value>
		internal object this[string key]
		{
			get
			{
				if (m_items != null && m_items.ContainsKey(key))
					return m_items[key];

				if (m_parent != null)
					return m_parent[key];

				return null;
			}
			// Writes only to this level, shadowing a parent's value for this context and its
			// children without changing the parent.
			set
			{
				if (m_items == null)
					m_items = new Dictionary<string, object>();

				m_items[key] = value;
			}
		}

		/// <summary>
		/// Gets the result.
		/// </summary>
		/// <value>The result.</value>
		public SetupResult Result { get { return result; } }

		/// <summary>
		/// Gets the log.
		/// </summary>
		/// <value>The log.</value>
		public ILog Log
		{
			get
			{
				return m_log ??
					   (m_log = LogFactory.GetLogger("sitescan"));
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether [update by parent].
		/// </summary>
		/// <value><c>true</c> if [update by parent]; otherwise, <c>false</c>.</value>
		internal bool? UpdateByParent { get; set; }

		// used to force culture when executing (otherwise current user's configured culture is used)
		internal System.Globalization.CultureInfo Culture { get; set; }

		#region resolve
		/// <summary>
		/// Resolves the URL.
		/// </summary>
		/// <param name="urlProperty">The URL property.</param>
		/// <returns></returns>
		public string ResolveUrl(SetupProperty urlProperty)
		{
			if (urlProperty == null)
				return null;

			string val = Eval(urlProperty);

			if (val == null)
				return null;

			return ResolveUrl(val);
		}

		/// <summary>
		/// Resolves the URL.
		/// </summary>
		/// <param name="url">The URL.</param>
		/// <returns></returns>
		public string ResolveUrl(string url)
		{
			return ResolveUrl(url, true);
		}

		/// <summary>
		/// Resolves the URL.
		/// </summary>
		/// <param name="url">The URL.</param>
		/// <param name="serverRelative">if set to <c>true</c> [server relative].</param>
		/// <returns></returns>
		public string ResolveUrl(string url, bool serverRelative)
		{
			// Empty input gives null rather than the web URL.
			if (string.IsNullOrEmpty(url))
				return null;

			return SharePointUtility.ResolvePrefixedUrl(Web, url);
		}

		/// <summary>
		/// Resolves the physical path of a file (relative to the definition file).
		/// </summary>
		/// <param name="pathProperty">The path property.</param>
		/// <returns></returns>
		public string ResolvePath(SetupProperty pathProperty)
		{
			if (pathProperty == null)
				return null;

			string val = Eval(pathProperty);
			if (val == null)
				return null;

			return ResolvePath(val);
		}

		/// <summary>
		/// Resolves the physical path of a file (relative to the definition file).
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns></returns>
		public string ResolvePath(string path)
		{
			return ResolvePath(path, false);
		}

		/// <summary>
		/// Resolves the path.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <param name="useDefinitionAsDefault">if set to <c>true</c> [use definition as default].</param>
		/// <returns></returns>
		public string ResolvePath(string path, bool useDefinitionAsDefault)
		{

			// With a definition URL, relative paths resolve against the definition file's
			// directory, e.g. "C:\defs\site.xml" gives "C:\defs". A null path yields that
			// directory only when useDefinitionAsDefault is set.
			if (Definition != null && Definition.Url != null)
			{
				// relative to definition url
				if (path == null)
				{
					if (useDefinitionAsDefault)
						return Path.GetDirectoryName(Definition.Url);
					else
						return null;
				}
				else
					return PathUtility.ResolvePath(path, Path.GetDirectoryName(Definition.Url));
			}

			// relative to current path (following framework rules)
			if (path == null)
				return null;
			else
				return PathUtility.ResolvePath(path);
		}
		#endregion


		#region Eval

		/// <summary>
		/// Gets the encapsulated subobject.
		/// </summary>
		/// <returns></returns>
		public object GetFirstSubobject()
		{
			object val = null;
			
			//check this context
			if (this.Subobject != null)
				val = this.Subobject;

			// check parent
			if (val == null && this.Parent != null)
				val = this.Parent.GetFirstSubobject();

			return val;
		}


		/// <summary>
		/// Gets the subobject of a specified type.
		/// </summary>
		/// <param name="t">The type.</param>
		/// <returns></returns>
		public object GetSubobjectOfType(Type t)
		{
			// The nearest level wins: this context is checked before any ancestor.
			object val = null;
			//check this context
			if (this.Subobject != null && t.IsInstanceOfType(this.Subobject))
				val = this.Subobject;

			// check parent
			if (val == null && this.Parent != null)
				val = this.Parent.GetSubobjectOfType(t);

			return val;
		}


		/// <summary>
		/// Gets the subobject of one of the specified types.
		/// </summary>
		/// <param name="types">The types.</param>
		/// <returns></returns>
		public object GetSubobjectOneOfType(params Type[] types)
		{
			object val = null;

			//check this context
			if (this.Subobject != null) {
				// The type order does not matter, since any match yields the same subobject, and a
				// match here always beats an ancestor.
				foreach (var t in types) {
					if (t.IsInstanceOfType(this.Subobject)) {
						val = this.Subobject;
						break;
					}
				}
			}
			
			// check parent
			if (val == null && this.Parent != null)
				val = this.Parent.GetSubobjectOneOfType(types);

			return val;
		}

		/// <summary>
		/// Gets the subobject for scope.
		/// </summary>
		/// <param name="scope">The scope.</param>
		/// <returns></returns>
		internal object GetSubobjectForScope(string scope)
		{
			// Scope strings differ from GetScopeContext: here "..." means the grandparent and "/"
			// is not special. Any other string is mapped to a type and searched upward; an unknown
			// scope gives null.
			if (string.IsNullOrEmpty(scope) || scope == ".")
			{
				//depth=0, same context
				return this.Subobject;
			}
			else if (scope == "..")
			{
				//depth=1, parent context
				return this.Parent != null ? this.Parent.Subobject : null;
			}
			else if (scope == "...")
			{
				//depth=2, parent-parent context
				return this.Parent != null && this.Parent.Parent != null ? this.Parent.Parent.Subobject : null;
			}
			else
			{
				// check for shorcuts
				Type t = CommonUtility.GetTypeForScope(scope);
				if (t != null)
					return GetSubobjectOfType(t);

				return null;
			}
		}

		/// <summary>
		/// Gets the subobject.
		/// </summary>
		/// <typeparam name="V"></typeparam>
		/// <returns></returns>
		public V GetSubobject<V>()
		{
			// With no match, null is cast to V; for a value type V that throws, so use the
			// overload with a default.
			return (V)GetSubobjectOfType(typeof(V));
		}

		/// <summary>
		/// Gets the subobject.
		/// </summary>
		/// <typeparam name="V"></typeparam>
		/// <param name="defaultValue">The default value.</param>
		/// <returns></returns>
		public V GetSubobject<V>(V defaultValue)
		{
			// The default is returned only when no context on the chain holds a subobject of type
			// V.
			object val = GetSubobjectOfType(typeof(V));
			if (val == null)
				return defaultValue;
			return (V)val;
		}

		/// <summary>
		/// Walks Parent links up to the context with no parent.
		/// </summary>
		internal SetupContext GetTopContext()
		{
			if (this.Parent != null)
				return this.Parent.GetTopContext();

			return this;
		}

		/// <summary>
		/// Gets the parent context. (context is ancestor containing a subobject of the given type)
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <returns></returns>
		internal SetupContext GetParentContext<T>()
		{
			return GetContextForSubobject(typeof(T));
		}

		/// <summary>
		/// Gets the parent context. (context is ancestor containing a subobject of the given type)
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		internal SetupContext GetParentContext(Type type)
		{
			return GetContextForSubobject(type);
		}

		/// <summary>
		/// Gets the parent context. (context is ancestor containing a subobject of the given type)
		/// </summary>
		/// <param name="scope"></param>
		/// <returns></returns>
		internal SetupContext GetScopeContext(string scope)
		{
			// ".." returns Parent, which is null on the top context; "/" always returns the root.
			if (string.IsNullOrEmpty(scope) || scope == ".")
			{
				//depth=0, same context
				return this;
			}
			else if (scope == "..")
			{
				//depth=1, same parent
				return this.Parent;
			}
			else if (scope == "/")
			{
				//top
				return GetTopContext();
			}
			else
			{
				// check for shorcuts
				Type t = CommonUtility.GetTypeForScope(scope);
				if (t != null)
					return GetContextForSubobject(t);

				return null;
			}
		}

		internal IDisposable EnsureUnsafeUpdatesForWeb()
		{
			return UnsafeUpdates.Allow(Web);
		}

		internal IDisposable EnsureUnsafeUpdatesForSite()
		{
			return UnsafeUpdates.Allow(Site);
		}


		/// <summary>
		/// Gets the current culture.
		/// </summary>
		/// <returns></returns>
		public System.Globalization.CultureInfo GetCurrentCulture()
		{
			// A forced Culture takes precedence over the web's language, e.g. Web.Language 1033
			// gives en-US.
			if (this.Culture != null)
				return this.Culture;

			return System.Globalization.CultureInfo.GetCultureInfo((int)this.Web.Language);
		}

		/// <summary>
		/// Gets the current culture.
		/// </summary>
		/// <param name="hint">The hint.</param>
		/// <returns></returns>
		public System.Globalization.CultureInfo GetCurrentCulture(string hint)
		{
			if (string.IsNullOrEmpty(hint))
				return GetCurrentCulture();

			// Hints are case-insensitive. An unrecognised hint is treated as a culture name such
			// as "de-DE", and an unknown name throws CultureNotFoundException.
			switch (hint.ToUpper())
			{
				case "SERVER": return System.Globalization.CultureInfo.GetCultureInfo(SPRegionalSettings.GlobalServerLanguage.LCID);
				case "WEB":
				case "LANGUAGE": return System.Globalization.CultureInfo.GetCultureInfo((int)this.Web.Language);
				// Locale is the web's regional setting and can differ from its UI language.
				case "LOCALE": return this.Web.Locale;
				case "INVARIANT": return System.Globalization.CultureInfo.InvariantCulture;
				default: return System.Globalization.CultureInfo.GetCultureInfo(hint);
			}
		}

		/// <summary>
		/// Evaluates a subobject property.
		/// </summary>
		/// <param name="val">The val.</param>
		/// <returns></returns>
		public string Eval(string val)
		{
			// Plain strings pass through unchanged.
			return val;
		}

		/// <summary>
		/// Evaluates a subobject property.
		/// </summary>
		/// <param name="val">The val.</param>
		/// <returns></returns>
		public string Eval(SetupProperty val)
		{
			return Eval<string>(val);
		}

		/// <summary>
		/// Evaluates a subobject property.
		/// </summary>
		/// <param name="val">The val.</param>
		/// <returns></returns>
		public object EvalRaw(SetupProperty val)
		{
			return EvalRaw(val, null);
		}

		/// <summary>
		/// Evaluates a subobject property.
		/// </summary>
		/// <param name="val">The val.</param>
		/// <param name="original">The original.</param>
		/// <returns></returns>
		public object EvalRaw(SetupProperty val, object original)
		{
			if (val == null)
				return null;

			return val.GetValue(this, null);
		}

		/// <summary>
		/// Evaluates a subobject property.
		/// </summary>
		/// <param name="property">The property.</param>
		/// <param name="original">The original.</param>
		/// <param name="changed">if set to <c>true</c> [changed].</param>
		/// <returns></returns>
		internal string Eval(SetupProperty property, string original, out bool changed)
		{
			if (property == null)
			{
				changed = false;
				return original;
			}

			// The original value is handed to the property, and changed uses ordinal comparison,
			// so null to null counts as unchanged.
			string evaled = property.GetValue<string>(this, original);
			changed = !string.Equals(original, evaled);

			return evaled;
		}

		/// <summary>
		/// Evaluates a subobject property.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="val">The val.</param>
		/// <returns></returns>
		public T Eval<T>(SetupProperty val)
		{
			return Eval<T>(val, default(T));
		}

		/// <summary>
		/// Evaluates a subobject property.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="val">The val.</param>
		/// <param name="defaultValue">The default value.</param>
		/// <returns></returns>
		public T Eval<T>(SetupProperty val, T defaultValue)
		{
			// The default applies only when the property itself is null, not when it evaluates to
			// null.
			if (val == null)
				return defaultValue;

			return val.GetValue<T>(this);
		}

		/// <summary>
		/// Checks a specific condition
		/// </summary>
		/// <param name="condition">The condition.</param>
		/// <returns></returns>
		public bool Check(ICondition condition)
		{
			return ConditionUtility.Check(condition, this);
		}

		/// <summary>
		/// Checks a specific condition
		/// </summary>
		/// <param name="condition">The condition.</param>
		/// <param name="defaultValue"></param>
		/// <returns></returns>
		public bool Check(ICondition condition, bool defaultValue)
		{
			return ConditionUtility.Check(condition, this, defaultValue);
		}

		/// <summary>
		/// Gets the context for subobject.
		/// </summary>
		/// <param name="t">The type.</param>
		/// <returns></returns>
		private SetupContext GetContextForSubobject(Type t)
		{
			// Returns the nearest context, this one first, whose subobject is of type t, or null
			// if none is.
			SetupContext val = null;
			//check this context
			if (this.Subobject != null && t.IsInstanceOfType(this.Subobject))
				val = this;

			// check parent
			if (val == null && this.Parent != null)
				val = this.Parent.GetContextForSubobject(t);

			return val;
		}


		/// <summary>
		/// The first matching type wins. Microsoft.SharePoint.WebPartPages.WebPart derives from the
		/// ASP.NET WebPart, so its check must stay ahead of the ASP.NET one. Types not listed give
		/// null.
		/// </summary>
		internal static string GetObjectIdentifier(object spobj)
		{
			if (spobj == null)
				return null;

			string id = null;
			if (spobj is SPSite)
				id = String.Format("spsite:{0}", ((SPSite)spobj).ID);
			else if (spobj is SPWeb)
				id = String.Format("spweb:{0}", ((SPWeb)spobj).ID);
			else if (spobj is SPList)
				id = String.Format("splist:{0}", ((SPList)spobj).ID);
			else if (spobj is SPView)
				id = String.Format("spview:{0}", ((SPView)spobj).ID);
			else if (spobj is SPListItem)
				id = String.Format("splistitem:{0},{1}", ((SPListItem)spobj).ParentList.ID, ((SPListItem)spobj).ID);
			else if (spobj is SPFile)
				id = String.Format("spfile:{0}", ((SPFile)spobj).ServerRelativeUrl);
			else if (spobj is Microsoft.SharePoint.WebPartPages.WebPart)
				id = String.Format("spwebpart:{0}", ((Microsoft.SharePoint.WebPartPages.WebPart)spobj).ID);
			else if (spobj is System.Web.UI.WebControls.WebParts.WebPart)
				id = String.Format("webpart:{0}", ((System.Web.UI.WebControls.WebParts.WebPart)spobj).ID);
			else if (spobj is SPField)
				id = String.Format("spfield:{0}", ((SPField)spobj).Id);
			else if (spobj is SPContentType)
				id = String.Format("spcontenttype:{0}", ((SPContentType)spobj).Id);
			else if (spobj is SPPrincipal)
				id = String.Format("spprincipal:{0}", ((SPPrincipal)spobj).ID);
			else if (spobj is SPAlert)
				id = String.Format("spalert:{0}", ((SPAlert)spobj).ID);
			else if (spobj is Microsoft.SharePoint.Navigation.SPNavigationNode)
				id = String.Format("spnavnode:{0}", ((Microsoft.SharePoint.Navigation.SPNavigationNode)spobj).Id);

			return id;
		}
		#endregion

		#region value store

		/// <summary>
		/// Caches the retrieved value at this level only, including null, so retrieveFunction runs
		/// at most once per key per context. Parent items are not consulted, unlike the indexer.
		/// </summary>
		internal object GetValue(string key, Func<object> retrieveFunction)
		{
			if (m_items == null)
				m_items = new Dictionary<string, object>();

			object rslt;
			if (!m_items.TryGetValue(key, out rslt))
			{
				rslt = retrieveFunction();
				m_items[key] = rslt;
			}

			return rslt;
		}

		internal T GetValue<T>(string key, Func<T> retrieveFunction)
		{
			if (m_items == null)
				m_items = new Dictionary<string, object>();

			T rslt;
			object val;
			if (!m_items.TryGetValue(key, out val))
			{
				rslt = retrieveFunction();
				m_items[key] = rslt;
			}
			else
				rslt = (T)val;

			return rslt;
		}

		#endregion

		/// <summary>
		/// Replaces the subobject.
		/// </summary>
		/// <param name="subobject">The subobject.</param>
		internal void ReplaceSubobject(object subobject)
		{
			// Does nothing when this context had no subobject. The runtime types must be
			// identical; a subclass or base-class instance is rejected.
			if (m_subobject == null)
				return;

			if (subobject.GetType() != m_subobject.GetType())
				throw new SetupException("Replace subject only possble for same type");

			m_subobject = subobject;
		}

		/// <summary>
		/// Evaluates the or replace.
		/// </summary>
		/// <param name="pattern">The pattern.</param>
		/// <param name="original">The original.</param>
		/// <returns></returns>
		internal string EvalOrReplace(string pattern, string original)
		{
			// The pattern has the form "search==>replace", split at the first separator and
			// applied as a regular expression, e.g. "^/old==>/new" on "/old/page" gives
			// "/new/page". Without a separator the result is null, not the original.
			int seppos = pattern.IndexOf("==>");
			if (seppos >= 0)
			{
				string search = pattern.Substring(0, seppos);
				string replace = pattern.Substring(seppos + 3);
				return Regex.Replace(original, search, replace);
			}

			return null;
		}
		/// <summary>
		/// Tries the get value.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="val">The val.</param>
		/// <returns></returns>
		internal bool TryGetValue(string key, out object val)
		{
			// Looks at this level only, unlike the indexer.
			if (m_items == null)
			{
				val = null;
				return false;
			}

			return m_items.TryGetValue(key, out val);
		}
	}
}
