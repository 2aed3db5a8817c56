/*
 * Loads provisioning setup definitions from XML files or streams and turns them into
 * SetupDefinition or SetupDefinitionInfo objects. The XML parsing itself is left to a subclass
 * through the abstract Read, ReadInfo and ReadCondition methods. The static entry points create an
 * XmlRuleLoader, turn a directory path into its setup.xml, and then call Load or GetInfo. Those
 * open an XmlTextReader, fill in default name, date and url values, attach ResX resources and wrap
 * failures in SetupConfigurationException. Each loader instance keeps its own id-keyed registries
 * for actions, conditions, parameters and dynamic values, so a Find call only sees items
 * registered earlier on that same instance. A RuleFinder, built lazily or from extension
 * assemblies, creates rule objects by rule type and name.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Resources;

using BrineRia.Common.Utils;
using BrineRia.Common.Logging;
using BrineRia.Common.Resources;
using BrineRia.SharePointExtensions.Provisioning.Actions;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Parameters;
using BrineRia.SharePointExtensions.Provisioning.Values;
using BrineRia.SharePointExtensions.Provisioning.Utilities;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Engine
{
	/// <summary>
	/// Base class for rule loader implementations
	/// </summary>
	abstract class RuleLoader
	{
		/// <summary>
		/// Always produces an XmlRuleLoader; null options are replaced with
		/// SetupEnvironment.CreateDefault() before construction.
		/// </summary>
		internal static RuleLoader CreateInstance(SetupEnvironment options)
		{
			RuleLoader loader = new XmlRuleLoader(options ?? SetupEnvironment.CreateDefault());
			return loader;
		}

		/// <summary>
		/// A directory path is taken to be the folder holding setup.xml, so "C:\setups\site" is
		/// loaded as "C:\setups\site\setup.xml"; any other path goes to Load(string) unchanged.
		/// </summary>
		internal static SetupDefinition ReadDefinition(string path, SetupEnvironment options)
		{
			var loader = CreateInstance(options);
			Assert.NotNull(loader, "No Loader found");

			var spath = path;
			if (IOUtility.IsDirectory(spath))
			{
				spath = Path.Combine(spath, "setup.xml");
			}

			return loader.Load(spath);
		}

		internal static SetupDefinition ReadDefinition(Stream stream, SetupEnvironment options)
		{
			var loader = CreateInstance(options);
			Assert.NotNull(loader, "No Loader found");

			return loader.Load(stream);
		}

		/// <summary>
		/// Reads the summary, then enriches it from companion files that share the definition's
		/// base name in the same folder. For setup.xml these are setup.png for PictureUrl,
		/// setup.html for MoreUrl and setup.txt for Description.
		/// </summary>
		internal static SetupDefinitionInfo ReadInfo(string path, SetupEnvironment options)
		{
			var loader = CreateInstance(options);
			Assert.NotNull(loader, "No Loader found");

			string dir;
			string spath;
			if (IOUtility.IsDirectory(path))
			{
				dir = path;
				spath = Path.Combine(dir, "setup.xml");
			}
			else
			{
				spath = path;
				dir = Path.GetDirectoryName(path);
			}

			// GetInfo never returns null for a path; it either returns an info or throws. The null
			// check below therefore only guards the enrichment steps.
			var info = loader.GetInfo(spath);
			if (info != null)
			{
				// When the folder maps to a layouts URL, the companion links are combined with it;
				// when it is null, only the bare file name is stored.
				var url = SharePointUtility.GetLayoutsUrlForPath(dir);

				var picPath = Path.ChangeExtension(spath, ".png");
				if (File.Exists(picPath))
				{
					if (url != null)
					{
						info.PictureUrl = BrineRia.Common.Utils.UrlUtility.CombineUrl(url, Path.GetFileName(picPath));
					}
					else
					{
						info.PictureUrl = Path.GetFileName(picPath);
					}
				}

				var moreUrl = Path.ChangeExtension(spath, ".html");
				if (File.Exists(moreUrl))
				{
					if (url != null)
					{
						info.MoreUrl = BrineRia.Common.Utils.UrlUtility.CombineUrl(url, Path.GetFileName(moreUrl));
					}
					else
					{
						info.MoreUrl = Path.GetFileName(moreUrl);
					}
				}

				// GetInfo may already have set Description from the XML or replaced it with the
				// "SetupDescription" resource, which can be null. The .txt file is used only when
				// neither of those produced a value.
				if (info.Description == null)
				{
					var txtPath = Path.ChangeExtension(spath, ".txt");
					if (File.Exists(txtPath))
					{
						info.Description = File.ReadAllText(txtPath);
					}
				}
			}

			return info;
		}

		internal static SetupDefinitionInfo ReadInfo(Stream stream, SetupEnvironment options)
		{
			var loader = CreateInstance(options);
			Assert.NotNull(loader, "No Loader found");

			return loader.GetInfo(stream);
		}

		/// <summary>
		/// Uses a fresh loader for a standalone condition fragment. The reader is disposed as soon
		/// as ReadCondition returns, so the condition must be read completely inside that call.
		/// </summary>
		internal static ICondition ReadConditionFromXml(string conditionXml, SetupEnvironment options)
		{
			var loader = CreateInstance(options);
			Assert.NotNull(loader, "No Loader found");

			using (var reader = CommonUtility.CreateXmlReader(conditionXml))
			{
				return loader.ReadCondition(reader);
			}
		}

		/// <summary>
		/// Created on first access through NamespaceManager by ConfigureNsManager and kept for the
		/// lifetime of the loader.
		/// </summary>
		private XmlNamespaceManager m_nsmanager;
		public XmlNamespaceManager NamespaceManager
		{
			get
			{
				if (m_nsmanager == null)
				{
					ConfigureNsManager();	
				}

				return m_nsmanager;
			}
		}

		/// <summary>
		/// Default namespace
		/// </summary>
		private const string NamespacePrefix = @"urn:brineria-provisioning";

		/// <summary>
		/// Default namespace
		/// </summary>
		protected const string DefaultNamespace = NamespacePrefix;
		/// <summary>
		/// Action namespace
		/// </summary>
		protected const string ActionsNamespace = NamespacePrefix + @":actions";

		/// <summary>
		/// Conditions namespace
		/// </summary>
		protected const string ConditionsNamespace = NamespacePrefix + @":conditions";

		/// <summary>
		/// Dynamic parameters namespace
		/// </summary>
		protected const string ParametersNamespace = NamespacePrefix + @":parameters";

		/// <summary>
		/// Dynamic values namespace
		/// </summary>
		protected const string DynamicValuesNamespace = NamespacePrefix + @":values";

		/// <summary>
		/// Extensions namespace
		/// </summary>
		protected const string ExtensionsNamespace = NamespacePrefix + @":extensions";

		/// <summary>
		/// Xpath prefix for the root namespace
		/// </summary>
		protected const string XpathPrefix = "def";

		/// <summary>
		/// Xpath prefix for the action namespace
		/// </summary>
		protected const string ActionsXpathPrefix = "a";

		/// <summary>
		/// Xpath prefix for the conditions namespace
		/// </summary>
		protected const string ConditionXpathPrefix = "c";

		/// <summary>
		/// Xpath prefix for the parameters namespace
		/// </summary>
		protected const string ParameterXpathPrefix = "p";

		/// <summary>
		/// Xpath prefix for the dynamic values namespace
		/// </summary>
		protected const string DynamicValuesXpathPrefix = "v";

		/// <summary>
		/// Xpath prefix for the extensions namespace
		/// </summary>
		protected const string ExtensionsXpathPrefix = "e";

		/// <summary>
		/// Root element name of the setup definition file
		/// </summary>
		protected const string SetupDefinitionElementName = "Setup";

		/// <summary>
		/// Names of the extensions section, its entries and the attribute that names an entry's
		/// assembly.
		/// </summary>
		protected const string ExtensionsRootElementName = "Extensions";
		protected const string ExtensionElementName = "Extension";
		protected const string ExtensionAssemblyAttrName = "assembly";

		/// <summary>
		/// Root element name of the global action collection
		/// </summary>
		protected const string GlobalActionsRootElementName = "GlobalActions";

		/// <summary>
		/// Root element name of the global parameter collection, e.g. user settings
		/// </summary>
		protected const string GlobalParametersRootElementName = "Parameters";

		/// <summary>
		/// Root element name of the list of dynamic value definitions
		/// </summary>
		protected const string GlobalDynamicValuesElementName = "GlobalValues";	

		/// <summary>
        /// Root element name of the global conditions collection
		/// </summary>
		protected const string GlobalConditionsRootElementName = "GlobalConditions";

		/// <summary>
		/// Root element name of the Rule
		/// </summary>
		protected const string ActionsRootElementName = "Actions";

		/// <summary>
		/// Root element name of setup prerequisites
		/// </summary>
		protected const string PrerequisitesRootElementName = "Prerequisites";

		/// <summary>
        /// Attribute name I/II to define a Rule ID or a reference to a global rule definition in a setup
		/// </summary>
		protected const string IdAttrName = "refid";

		/// <summary>
		/// Attribute name II/II to define a Rule ID or a reference to a global rule definition in a setup
		/// </summary>
		protected const string RefAttrName = "ref";

		/// <summary>
		/// Attribute name to explicitely define the target SharePoint version
		/// </summary>
		protected const string VersionsAttrName = "spversions";

		/// <summary>
		/// Element name of a dictionary entry
		/// </summary>
		protected const string DictionaryElementName = "add";

		/// <summary>
		/// Attribute name of a dictionary entry key
		/// </summary>
		protected const string DictionaryKeyAttrName = "name";

		/// <summary>
		/// Attribute name of a dictionary entry value
		/// </summary>
		protected const string DictionaryValueAttrName = "value";

		#region members
		/// <summary>
		/// Stays null until the constructor registers extensions, the Finder setter assigns a
		/// value, or the Finder getter falls back to the default rules on first use.
		/// </summary>
		RuleFinder m_ruleFinder;

		protected RuleFinder Finder
		{
			get
			{
				if (m_ruleFinder == null)
				{
					InitRuleFinder();
				}

				return m_ruleFinder;
			}

			set { m_ruleFinder = value; }
		}

		/// <summary>
		/// Shared class-level logger, used whenever no logger is supplied.
		/// </summary>
		private static readonly ILog s_log = LogFactory.GetLogger(typeof(RuleLoader));
		/// <summary>
		/// Per-instance logger; the constructors set it and never leave it null.
		/// </summary>
		private ILog log;

		public ILog Log
		{
			get { return log; }
		}

		/// <summary>
		/// Maps the empty prefix and "def" to the default namespace and gives each sub-namespace
		/// its own short prefix, so subclasses can write XPath such as "a:..." or "c:...". For
		/// example, prefix "a" maps to "urn:brineria-provisioning:actions". Calling this again
		/// replaces the manager with a new one.
		/// </summary>
		protected void ConfigureNsManager()
		{
			m_nsmanager = new XmlNamespaceManager(new NameTable());
			m_nsmanager.AddNamespace(string.Empty, DefaultNamespace);
			m_nsmanager.AddNamespace(XpathPrefix, DefaultNamespace);
			m_nsmanager.AddNamespace(ActionsXpathPrefix, ActionsNamespace);
			m_nsmanager.AddNamespace(ConditionXpathPrefix, ConditionsNamespace);
			m_nsmanager.AddNamespace(ParameterXpathPrefix, ParametersNamespace);
			m_nsmanager.AddNamespace(DynamicValuesXpathPrefix, DynamicValuesNamespace);
			m_nsmanager.AddNamespace(ExtensionsXpathPrefix, ExtensionsNamespace);
		}

		/// <summary>
		/// Registries are per instance. Because CreateInstance builds a new loader on every static
		/// call, ids registered while reading one definition are not visible when another
		/// definition is read that way.
		/// </summary>
		private IDictionary<string, ISetupAction> actionDict = 
			new Dictionary<string, ISetupAction>();

		private IDictionary<string, ICondition> conditionDict =
			new Dictionary<string, ICondition>();

		private IDictionary<string, ISetupParameter> parameterDict =
			new Dictionary<string, ISetupParameter>();

		private IDictionary<string, IValue> dynamicValueDict =
			new Dictionary<string, IValue>();

		#endregion

		/// <summary>
		/// A null log falls back to the shared class logger.
		/// </summary>
		protected RuleLoader(ILog log)
		{
			this.log = log ?? s_log;
		}

		/// <summary>
		/// Extension assemblies are registered here only when Extensions has at least one entry.
		/// Otherwise the RuleFinder is created later with default rules on first Finder access, and
		/// with null options the logger falls back to the class logger.
		/// </summary>
		protected RuleLoader(SetupEnvironment options)
		{
			if (options != null)
			{
				log = options.Log ?? s_log;
				if (options.Extensions != null && options.Extensions.Count > 0)
				{
					InitRuleFinder(options.Extensions);
				}
			}  
			else
			{
				log = s_log;
			}
		}

		/// <summary>
		/// For path loads, baseUri is the definition's directory; for stream loads it is null.
		/// </summary>
		protected abstract SetupDefinition Read(XmlReader reader, string baseUri);

		protected abstract SetupDefinitionInfo ReadInfo(XmlReader reader, string baseUri);

		/// <summary>
		/// Parses with XmlResolver set to null, so no external resources are resolved. Unlike
		/// Load(string), it does not set Name, Date, Url or Resources, so the definition has only
		/// what Read fills in.
		/// </summary>
		public SetupDefinition Load(Stream stream)
		{
			SetupDefinition def = null;
			XmlReader reader = null;
			try
			{
				reader = new XmlTextReader(stream) { XmlResolver = null };
				def = this.Read(reader, null);
			}
			catch (SetupException)
			{
				// rethrow
				throw;
			}
			catch (XmlException xe)
			{
				var msg = string.Format("Syntax Error in setup definition [line: {2}, pos: {3}]: {1}", new object[] { null, xe.Message, xe.LineNumber, xe.LinePosition });
				this.log.Error(msg, xe);
				throw new SetupConfigurationException(msg);
			}
			catch (Exception e)
			{
				// wrap error into a SetupException
				this.log.Error("Unexpected error in setup definition", e);
				throw new SetupConfigurationException(string.Format("Failed to load setup definition."), e);
			}
			finally
			{
				// The reader is set only after it is built, so this check also covers a failure
				// inside the XmlTextReader constructor.
				if (reader != null)
				{
					reader.Close();
				}
			}
			return def;
		}

		/// <summary>
		/// Resolves the path, reads the summary with the resolved directory as base, and then
		/// applies defaults. The name falls back to the file name, the date is the file's UTC last
		/// write time and the url is the unresolved path. A SetupException passes through
		/// unchanged, an XmlException becomes a SetupConfigurationException with line and position,
		/// and any other error is logged and wrapped.
		/// </summary>
		public SetupDefinitionInfo GetInfo(string path)
		{
			SetupDefinitionInfo info = null;

			XmlReader reader = null;
			try
			{
				var resolvedPath = PathUtility.ResolvePath(path);

				DateTime modified;
				// read setup definition
				reader = this.Open(resolvedPath, out modified);
				
				info = this.ReadInfo(reader, Path.GetDirectoryName(resolvedPath));
				if (string.IsNullOrEmpty(info.Name))
				{
					// Takes the file name from the path as passed, so "setup.xml" gives the name
					// "setup".
					info.Name = Path.GetFileNameWithoutExtension(path);
				}

				info.Date = modified;
				info.Url = path;

				// look for ResX resources
				var resMgr = ReadResources(path);
				// Resources replace Title and Description whenever a matching .resx exists. Title
				// falls back to Name, but Description becomes null when the key is missing, even
				// if the XML supplied one.
				if (resMgr != null)
				{
					info.Title = GetResourceStringOrDefault(resMgr, "SetupTitle", info.Name);
					info.Description = GetResourceStringOrDefault(resMgr, "SetupDescription", null);
				}
			}
			catch (SetupException)
			{
				// rethrow
				throw;
			}
			catch (XmlException xe)
			{
				string msg = string.Format("Syntax Error in setup definition {0} [line: {2}, pos {3}]: {1}",
					path, xe.Message, xe.LineNumber, xe.LinePosition);
				this.log.Error(msg);
				throw new SetupConfigurationException(msg);
			}
			catch (Exception e)
			{
				// wrap error into a SetupException
				this.log.Error(string.Format("Unexpected error in setup definition {0}", path), e);
				throw new SetupConfigurationException(string.Format("Failed to load setup definition."), e);
			}
			finally
			{
				if (reader != null)
				{
					reader.Close();
				}
			}
			return info;
		}

		/// <summary>
		/// The stream counterpart of GetInfo(path); it sets no name, date, url or resource values.
		/// </summary>
		public SetupDefinitionInfo GetInfo(Stream stream)
		{
			SetupDefinitionInfo info = null;
			XmlReader reader = null;
			try
			{
				// read setup definition
				reader = new XmlTextReader(stream) { XmlResolver = null };

				info = this.ReadInfo(reader, null);
			}
			catch (SetupException)
			{
				// rethrow
				throw;
			}
			catch (XmlException xe)
			{
				var msg = string.Format("Syntax Error in setup definition [line: {2}, pos: {3}]: {1}", new object[] { null, xe.Message, xe.LineNumber, xe.LinePosition });
				this.log.Error(msg, xe);
				throw new SetupConfigurationException(msg);
			}
			catch (Exception e)
			{
				// wrap error into a SetupException
				this.log.Error("Unexpected error in setup definition", e);
				throw new SetupConfigurationException(string.Format("Failed to load setup definition."), e);
			}
			finally
			{
				if (reader != null)
				{
					reader.Close();
				}
			}
			return info;
		}

		/// <summary>
		/// Follows the same steps as GetInfo(path), but reads the full definition and stores the
		/// ResX resource manager on the definition instead of copying strings from it.
		/// </summary>
		public SetupDefinition Load(string path)
		{
			SetupDefinition def = null;

			XmlReader reader = null;
			try
			{
				var resolvedPath = PathUtility.ResolvePath(path);

				DateTime modified;
				// read setup definition
				reader = this.Open(resolvedPath, out modified);

				def = this.Read(reader, Path.GetDirectoryName(resolvedPath));
				// Dereferences def directly, so Read must return a non-null definition; a null
				// would end up in the general catch and be wrapped.
				if (string.IsNullOrEmpty(def.Name))
				{
					def.Name = Path.GetFileNameWithoutExtension(path);
				}

				def.Date = modified;
				def.Url = path;

				ReadResources(def, path);
			}
			catch (SetupException)
			{
				// rethrow
				throw;
			}
			catch (XmlException xe)
			{
				string msg = string.Format("Syntax Error in setup definition {0} [line: {2}, pos {3}]: {1}",
					path, xe.Message, xe.LineNumber, xe.LinePosition);
				this.log.Error(msg);
				throw new SetupConfigurationException(msg);
			}
			catch (Exception e)
			{
				// wrap error into a SetupException
				this.log.Error(string.Format("Unexpected error in setup definition {0}", path), e);
				throw new SetupConfigurationException(string.Format("Failed to load setup definition."), e);
			}
			finally
			{
				if (reader != null)
				{
					reader.Close();
				}
			}
			return def;
		}

		/// <summary>
		/// Records the file's UTC last write time before opening it. The returned reader has
		/// external resolution disabled, and the caller is responsible for closing it.
		/// </summary>
		private XmlReader Open(string definitionPath, out DateTime modified)
		{
			modified = File.GetLastWriteTimeUtc(definitionPath);

			XmlReader reader = new XmlTextReader(definitionPath) { XmlResolver = null };
			return reader;
		}

		/// <summary>
		/// Installs the default RuleFinder only when none is set yet; an existing finder is kept.
		/// </summary>
		protected void InitRuleFinder()
		{
			InitRuleFinder((IList<Assembly>)null);
		}

		/// <summary>
		/// Only the dictionary values are used. Assembly values are taken as they are, string
		/// values are loaded by name, and values of any other type are ignored. A name that fails
		/// to load is logged as a warning and skipped, so the rest still register.
		/// </summary>
		private void InitRuleFinder(IDictionary assemblyNames)
		{
			IList<Assembly> rules = new List<Assembly>(assemblyNames.Count);
			foreach (var asm in assemblyNames.Values)
			{
				if (asm is Assembly)
				{
					rules.Add((Assembly)asm);
				}
				else if (asm is string)
				{
					var aname = (string)asm;
					try
					{
						var assembly = Assembly.Load(aname);
						rules.Add(assembly);
						Log.Info(string.Format("Extension assembly {0} loaded", assembly.FullName));
					}
					catch (Exception ex)
					{
						Log.Warn(string.Format("Failed to load assembly {0}", aname), ex);
					}
				}
			}

			InitRuleFinder(rules);
		}

		/// <summary>
		/// A null list installs the default finder, while an empty list reaches the non-null branch
		/// below. Each name is loaded independently, and failures are logged as warnings and
		/// skipped.
		/// </summary>
		protected void InitRuleFinder(IList<string> assemblyNames)
		{
			if (assemblyNames != null)
			{
				IList<Assembly> rules = new List<Assembly>(assemblyNames.Count);
				foreach (var aname in assemblyNames)
				{
					try
					{
						var assembly = Assembly.Load(aname);
						rules.Add(assembly);
						Log.Info(string.Format("Extension assembly {0} loaded", assembly.FullName));
					}
					catch (Exception ex)
					{
						Log.Warn(string.Format("Failed to load assembly {0}", aname), ex);
					}
				}

				InitRuleFinder(rules);
			}
			else
			{
				InitRuleFinder((IList<Assembly>)null);
			}
		}

		/// <summary>
		/// With a non-null list, a missing finder or one whose IsDefault is true is replaced by a
		/// new RuleFinder prepared with InitExplizit before the assemblies are added. Assemblies
		/// are therefore never added to a default finder, and even an empty list replaces it.
		/// </summary>
		protected void InitRuleFinder(IList<Assembly> assemblies)
		{
			if (assemblies == null)
			{
				if (m_ruleFinder == null)
				{
					Log.Debug("Using default rules");
					m_ruleFinder = RuleFinder.GetInstance();
				}
			}
			else
			{
				Log.Debug(string.Format("Using creating rules from {0} asemblies", assemblies.Count));
				if (m_ruleFinder == null || m_ruleFinder.IsDefault)
				{
					m_ruleFinder = new RuleFinder();
					m_ruleFinder.InitExplizit();
				}

				m_ruleFinder.Init(assemblies);
			}
		}

		/// <summary>
		/// Resources may be set to null here when no matching .resx file is found.
		/// </summary>
		void ReadResources(SetupDefinition def, string rulesPath)
		{
			def.Resources = ReadResources(rulesPath);
		}

		/// <summary>
		/// Looks in the definition's folder for any .resx whose name begins with the definition's
		/// base name. For setup.xml, both setup.resx and setup.de-DE.resx count. It returns null
		/// when none match, otherwise a manager for that base name and folder.
		/// </summary>
		ResxResourceManager ReadResources(string rulesPath)
		{
			var path = PathUtility.ResolvePath(rulesPath);
			var dir = Path.GetDirectoryName(path);

			// find ResX for name
			var name = Path.GetFileNameWithoutExtension(path);
			Log.Info(string.Format("Loading resoures {0} from path {1} ...", name, dir));

			// load *.resx files
			var resourceFiles = Directory.GetFiles(dir, name + "*.resx");
			if (resourceFiles.Length == 0)
			{
				return null;
			}

			var resMgr = new ResxResourceManager(name, dir);
			return resMgr;
		}

		/// <summary>
		/// Both a missing key, which yields null, and any exception thrown by the lookup give
		/// defaultStr.
		/// </summary>
		static string GetResourceStringOrDefault(ResourceManager resMgr, string key, string defaultStr) 
		{
			try
			{
				var str = resMgr.GetString(key);
				return str ?? defaultStr;
			}
			catch (Exception)
			{
				return defaultStr;
			}
		}

		/// <summary>
		/// Goes through the Finder property, so default rules are set up first if no finder exists;
		/// no property values are passed.
		/// </summary>
		protected object InstantiateClass(RuleType ruleType, string ruleName)
		{
			return Finder.CreateRule(ruleType, ruleName, null);
		}

		/// <summary>
		/// props is handed to the finder together with the rule type and name; how it is applied to
		/// the created rule is up to the finder.
		/// </summary>
		protected object InstantiateClass(RuleType ruleType, string ruleName, IDictionary<string, object> props)
		{
			return Finder.CreateRule(ruleType, ruleName, props);
		}

		/// <summary>
		/// A null or empty id is skipped silently, so such an action can never be found by
		/// reference. A repeated id throws SetupConfigurationException instead of replacing the
		/// first entry.
		/// </summary>
		protected void RegisterAction(string id, ISetupAction action)
		{
			if (string.IsNullOrEmpty(id))
			{
				return;
			}

			if (!this.actionDict.ContainsKey(id))
			{
				this.actionDict.Add(id, action);
			}
			else
			{
				throw new SetupConfigurationException(string.Format("Action {0} already registered", id));
			}
		}

		/// <summary>
		/// An empty id and an unknown id both throw SetupConfigurationException; an unknown id is
		/// also logged when error logging is on. The result is never null unless null itself was
		/// registered.
		/// </summary>
		protected ISetupAction FindAction(string id)
		{
			if (string.IsNullOrEmpty(id))
			{
                throw new SetupConfigurationException("Empty action ID reference");
			}

			ISetupAction action;
			if (!this.actionDict.TryGetValue(id, out action))
			{
				if (Log.IsErrorEnabled)
				{
					Log.Error(string.Format("Could not find reference action {0}", id));
				}

                throw new SetupConfigurationException(string.Format("Could not find reference action {0}", id));
			}

			return action;
		}

		/// <summary>
		/// Same rules as RegisterAction, but a duplicate id throws a plain Exception. Inside Load
		/// or GetInfo that exception reaches the general catch and is wrapped as
		/// SetupConfigurationException.
		/// </summary>
		protected void RegisterCondition(string id, ICondition policy)
		{
			if (string.IsNullOrEmpty(id))
			{
				return;
			}

			if (!this.conditionDict.ContainsKey(id))
			{
				this.conditionDict.Add(id, policy);
			}
			else
			{
				throw new Exception(string.Format("Condition {0} already registered", id));
			}
		}

		/// <summary>
		/// Same lookup contract as FindAction, applied to the condition registry.
		/// </summary>
		protected ICondition FindCondition(string id)
		{
			if (string.IsNullOrEmpty(id))
			{
				throw new SetupConfigurationException("Empty condition ID reference");
			}

			ICondition condition;
			if (!this.conditionDict.TryGetValue(id, out condition))
			{
				if (Log.IsErrorEnabled)
				{
					Log.Error(string.Format("Could not find reference condition {0}", id));
				}

				throw new SetupConfigurationException(string.Format("Could not find reference condition {0}", id));
			}

			return condition;
		}

		/// <summary>
		/// A null or empty id is skipped; a duplicate id throws a plain Exception.
		/// </summary>
		protected void RegisterParameter(string id, ISetupParameter parameter)
		{
			if (string.IsNullOrEmpty(id))
			{
				return;
			}

			if (!this.parameterDict.ContainsKey(id))
			{
				this.parameterDict.Add(id, parameter);
			}
			else
			{
				throw new Exception(string.Format("Correction {0} already registered", id));
			}
		}

		/// <summary>
		/// Same lookup contract as FindAction, applied to the parameter registry.
		/// </summary>
		protected ISetupParameter FindParameter(string id)
		{
			if (string.IsNullOrEmpty(id))
			{
				throw new SetupConfigurationException("Empty parameter ID reference");
			}

			ISetupParameter parameter;
			if (!this.parameterDict.TryGetValue(id, out parameter))
			{
				if (Log.IsErrorEnabled)
				{
					Log.Error(string.Format("Could not find reference parameter {0}", id));
				}

				throw new SetupConfigurationException(string.Format("Could not find reference parameter {0}", id));
			}

			return parameter;
		}

		/// <summary>
		/// A null or empty id is skipped; a duplicate id throws a plain Exception.
		/// </summary>
		protected void RegisterDynamicValue(string id, IValue value)
		{
			if (string.IsNullOrEmpty(id))
			{
				return;
			}

			if (!this.dynamicValueDict.ContainsKey(id))
			{
				this.dynamicValueDict.Add(id, value);
			}
			else
			{
				throw new Exception(string.Format("Dynamic Vaue {0} already registered", id));
			}
		}

		/// <summary>
		/// Same lookup contract as FindAction, applied to the dynamic value registry.
		/// </summary>
		protected IValue FindDynamicValue(string id)
		{
			if (string.IsNullOrEmpty(id))
			{
				throw new SetupConfigurationException("Empty report ID reference");
			}

			IValue value;
			if (!this.dynamicValueDict.TryGetValue(id, out value))
			{
				if (Log.IsErrorEnabled)
				{
					Log.Error(string.Format("Could not find reference dynamic value {0}", id));
				}

				throw new SetupConfigurationException(string.Format("Could not find reference dynamic value {0}", id));
			}

			return value;
		}

		/// <summary>
		/// Subclasses read one condition from the reader; ReadConditionFromXml supplies a reader
		/// built over a condition XML string.
		/// </summary>
		protected abstract ICondition ReadCondition(XmlReader reader);
	}
}
