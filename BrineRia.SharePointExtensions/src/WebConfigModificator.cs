/*
 * Reads an XML patch file with an actions root from a SharePoint feature folder, turns each child
 * element into an SPWebConfigModification, and adds, replaces or removes those entries on a set of
 * web applications. The static entry points create a WebConfigModificator and call Init with a
 * feature or feature definition, which collects the target web applications, the root folder, the
 * file name and the default owner. They then check that the patch file exists and run one of three
 * operations through ApplyPatch. Adding and updating evaluate element values against an
 * EvalContext built for each web application, and its dictionaries look up values in web
 * application, farm and feature properties. Removal matches existing entries by owner string only,
 * and the changed entries are then pushed out through the web service's
 * ApplyWebConfigModifications.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Xml;
using BrineRia.Common.Logging;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace BrineRia.SharePointExtensions
{
	/// <summary>
	/// Instance state is filled by one of the Init overloads and then read by ApplyPatch and its
	/// helpers, so Init must run before any Add, Delete or Update call.
	/// </summary>
	public sealed class WebConfigModificator
	{
		// Inner Class 
		public sealed class EvalContext
		{
			/// <summary>
			/// The farm is always set, either from the web application or, when there is none, from
			/// the local farm.
			/// </summary>
			private readonly SPFarm m_farm;
			private readonly SPWebApplication m_application;
            private SPFeature m_feature;
			private string m_setupPath;
			private string m_featurePath;
			private string m_serverUrl;
			private string m_applicationPath;

			internal EvalContext()
			{
			}
            /// <summary>
            /// When a feature is given without an explicit root folder, the folder comes from its
            /// definition. An explicit folder is used whenever one is given, and when both the
            /// feature and the folder are null, FeaturePath stays null.
            /// </summary>
            internal EvalContext(SPWebApplication app, SPFeature feature, string featureRootFolderPath)
                : this(app)
            {
                m_feature = feature;
                if (feature != null && featureRootFolderPath == null)
                {
                    this.m_featurePath = feature.Definition.RootDirectory;
                }
                else
                {
                    this.m_featurePath = featureRootFolderPath;
                }
            }
            internal EvalContext(SPWebApplication app, SPFeature feature)
                : this(app)
            {
                m_feature = feature;
                if (feature != null)
                {
                    this.m_featurePath = feature.Definition.RootDirectory;
                }
            }
			internal EvalContext(SPWebApplication app, string featureRootFolderPath) : this(app)
			{
				this.m_featurePath = featureRootFolderPath;
			}
			
			/// <summary>
			/// Base constructor that every other overload chains to. Without a web application the
			/// local farm is used and the URL and path stay null. Otherwise the default zone's
			/// response URL and IIS path are read, and any failure there is swallowed, so ServerUrl
			/// and ApplicationPath stay null while the farm and application are still set.
			/// </summary>
			internal EvalContext(SPWebApplication app)
			{
				this.m_setupPath = SPUtility.GetGenericSetupPath(null);
				if (app != null)
				{
					this.m_farm = app.Farm;
					this.m_application = app;
					try
					{
						this.m_serverUrl = app.AlternateUrls.GetResponseUrl(SPUrlZone.Default).Uri.AbsoluteUri;
						this.m_applicationPath = app.GetIisSettingsWithFallback(SPUrlZone.Default).Path.FullName;
					}
					catch (Exception)
					{
					}
				}
				else
				{
					this.m_farm = SPFarm.Local;
				}
			}

			/// <summary>
			/// Returns the farm's own Hashtable, not a read-only wrapper, or null when no farm was
			/// resolved.
			/// </summary>
			public IDictionary FarmProperties
			{
				get
				{
					if (m_farm == null)
					{
						return null;
					}
					return m_farm.Properties;
				}
			}
			public IDictionary AppProperties
			{
				get
				{
					if (m_application == null)
					{
						return null;
					}
					return m_application.Properties;
				}
			}
			/// <summary>
			/// Wraps the feature's property collection in a read-only IDictionary, and returns null
			/// when the context has no feature, so callers must handle null.
			/// </summary>
			public IDictionary FeatureProperties
			{
				get
				{
					if (m_feature == null)
					{
						return null;
					}
					return new FeaturePropertyDictionary(m_feature.Properties);
				}
			}
            /// <summary>
            /// Same as FeatureProperties but over the definition's properties, and also null
            /// without a feature.
            /// </summary>
            public IDictionary FeatureDefinitionProperties
            {
                get
                {
                    if (m_feature == null)
                    {
                        return null;
                    }
                    return new FeaturePropertyDictionary(m_feature.Definition.Properties);

                }
            }
			/// <summary>
			/// Unlike the other dictionaries this one is never null. It answers each key from the
			/// web application first, then the farm, then the feature definition, skipping any
			/// source that is null. Example: a key the farm maps to A and the definition maps to B
			/// yields A unless the web application also has it.
			/// </summary>
			public IDictionary SetupProperties
			{
				get
				{
					return new FallbackPropertyDictionary(this.m_farm, this.m_application, m_feature != null ? m_feature.Definition.Properties : null);
				}
			}
			public string SetupPath
			{
				get
				{
					return m_setupPath;
				}
				set
				{
					m_setupPath = value;
				}
			}
			public string FeaturePath
			{
				get
				{
					return m_featurePath;
				}
				set
				{
					m_featurePath = value;
				}
			}
			public string ServerUrl
			{
				get
				{
					return m_serverUrl;
				}
				set
				{
					m_serverUrl = value;
				}
			}
            public string ApplicationPath
            {
                get
                {
                    return m_applicationPath;
                }
                set
                {
                    m_applicationPath = value;
                }
            }
            
            public string ProgramFolder
			{
				get
				{
					return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
				}
			}
			public string CommonProgramFolder
			{
				get
				{
					return Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
				}
			}

			/// <summary>
			/// Runs the text through the shared formatter with this context as the data object and
			/// an empty string as the last argument. The syntax it recognises is set by that
			/// formatter, not here.
			/// </summary>
			public string Eval(string format)
			{
                return BrineRia.Common.Utils.DataFormat.Format(this, null, format, string.Empty);
			}
		}

		/// <summary>
		/// Read-only IDictionary view over an SPFeaturePropertyCollection. Lookup, Contains, Count
		/// and non-generic enumeration work, and the mutating members and key or value listings
		/// throw.
		/// </summary>
		private class FeaturePropertyDictionary : IDictionary
		{
			private readonly SPFeaturePropertyCollection propertyCollection;
			internal FeaturePropertyDictionary(SPFeaturePropertyCollection propertyCollection)
			{
				this.propertyCollection = propertyCollection;
			}
			#region IDictionary Members

			public void Add(object key, object value)
			{
				throw new NotSupportedException("The method or operation is not implemented.");
			}

			public void Clear()
			{
				throw new NotSupportedException("The method or operation is not implemented.");
			}

			/// <summary>
			/// Any failure during lookup, including a key that is not a string and so fails the
			/// cast, is swallowed and reported as not contained.
			/// </summary>
			public bool Contains(object key)
			{
				bool b = false;
				try
				{
					b = (propertyCollection[(string)key] != null);
				}
				catch (Exception)
				{
				}
				return b;
			}

			public IDictionaryEnumerator GetEnumerator()
			{
				throw new NotSupportedException("The method or operation is not implemented.");
			}

			public bool IsFixedSize
			{
				get { return true; }
			}

			public bool IsReadOnly
			{
				get { return true; }
			}

			public ICollection Keys
			{
				get { throw new NotImplementedException("The method or operation is not implemented."); }
			}

			public void Remove(object key)
			{
				throw new NotSupportedException("The method or operation is not implemented.");
			}

			public ICollection Values
			{
				get { throw new NotSupportedException("The method or operation is not implemented."); }
			}

			/// <summary>
			/// Keys must be strings: a non-string key throws InvalidCastException here, unlike in
			/// Contains. A null property from the collection yields null.
			/// </summary>
			public object this[object key]
			{
				get
				{
					object val = null;
					SPFeatureProperty prop = propertyCollection[(string)key];
					if (prop != null)
					{
						val = prop.Value;
					}
					return val;
				}
				set
				{
					throw new NotSupportedException("The method or operation is not implemented.");
				}
			}

			#endregion

			#region ICollection Members

			public void CopyTo(Array array, int index)
			{
				throw new NotSupportedException("The method or operation is not implemented.");
			}

			public int Count
			{
				get { return propertyCollection.Count; }
			}

			public bool IsSynchronized
			{
				get { return false; }
			}

			public object SyncRoot
			{
				get { throw new NotSupportedException("The method or operation is not implemented."); }
			}

			#endregion

			#region IEnumerable Members

			/// <summary>
			/// Explicit implementation that yields the property collection's own enumerator rather
			/// than an IDictionaryEnumerator.
			/// </summary>
			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return propertyCollection.GetEnumerator();
			}

			#endregion
		}
		/// <summary>
		/// Read-only IDictionary layering three sources. The constructor keeps the farm and web
		/// application Hashtables only when their owners are non-null, and the feature collection
		/// may also be null.
		/// </summary>
		private class FallbackPropertyDictionary : IDictionary
		{
			private readonly Hashtable webappProperties;
			private readonly Hashtable farmProperties;
			private readonly SPFeaturePropertyCollection propertyCollection;
			internal FallbackPropertyDictionary(SPFarm farm, SPWebApplication webApp, SPFeaturePropertyCollection propertyCollection)
			{
				if (farm != null)
					this.farmProperties = farm.Properties;
				if (webApp != null)
					this.webappProperties = webApp.Properties;
				this.propertyCollection = propertyCollection;
			}
			#region IDictionary Members

			public void Add(object key, object value)
			{
				throw new NotSupportedException("The method or operation is not implemented.");
			}

			public void Clear()
			{
				throw new NotSupportedException("The method or operation is not implemented.");
			}

			/// <summary>
			/// Checks the sources in the same order as the indexer and stops at the first non-null
			/// hit, so a Hashtable entry holding null counts as absent. Exceptions, such as a
			/// non-string key reaching the feature collection cast, give false.
			/// </summary>
			public bool Contains(object key)
			{
				bool b = false;
				try
				{
					if (this.webappProperties != null && this.webappProperties[key] != null)
					{
						b = true;
					}
					if (!b && this.farmProperties != null && this.farmProperties[key] != null)
					{
						b = true;
					}
					if (!b && this.propertyCollection != null)
					{
						b = this.propertyCollection[(string)key] != null;
					}
				}
				catch (Exception)
				{
				}
				return b;
			}

			public IDictionaryEnumerator GetEnumerator()
			{
				throw new NotSupportedException("The method or operation is not implemented.");
			}

			public bool IsFixedSize
			{
				get { return true; }
			}

			public bool IsReadOnly
			{
				get { return true; }
			}

			public ICollection Keys
			{
				get { throw new NotImplementedException("The method or operation is not implemented."); }
			}

			public void Remove(object key)
			{
				throw new NotSupportedException("The method or operation is not implemented.");
			}

			public ICollection Values
			{
				get { throw new NotSupportedException("The method or operation is not implemented."); }
			}

			/// <summary>
			/// The order is web application, farm, feature definition. Example: the web application
			/// has no entry, the farm maps the key to null and the feature property holds X. The
			/// result is X, because null values fall through to the next source.
			/// </summary>
			public object this[object key]
			{
				get
				{
					object val = null;
					if (this.webappProperties != null)
					{
						val = this.webappProperties[key];
					}
					if (val == null && this.farmProperties != null)
					{
						val = this.farmProperties[key];
					}
					if (val == null && this.propertyCollection != null)
					{
						SPFeatureProperty prop = this.propertyCollection[(string)key];
						if (prop != null)
						{
							val = prop.Value;
						}
					}
					return val;
				}
				set
				{
					throw new NotSupportedException("The method or operation is not implemented.");
				}
			}

			#endregion

			#region ICollection Members

			public void CopyTo(Array array, int index)
			{
				throw new NotSupportedException("The method or operation is not implemented.");
			}

			/// <summary>
			/// Count and enumeration cover only the feature property source, not the farm or web
			/// application tables.
			/// </summary>
			public int Count
			{
				get { return this.propertyCollection.Count; }
			}

			public bool IsSynchronized
			{
				get { return false; }
			}

			public object SyncRoot
			{
				get { throw new NotSupportedException("The method or operation is not implemented."); }
			}

			#endregion

			#region IEnumerable Members

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return this.propertyCollection.GetEnumerator();
			}

			#endregion
		}

		#region Static
		static BrineRia.Common.Logging.ILog s_log = BrineRia.Common.Logging.LogFactory.GetLogger(typeof(WebConfigModificator).FullName);
		/// <summary>
		/// Patch file name used when the feature definition does not set the webconfig.File
		/// property.
		/// </summary>
		private const string DefaultwebConfigFileName = "webconfig.xml";
		private const string WebConfigFilePropertyName = "webconfig.File";		// Property specifying webconfig-filename
		private const string WebConfigVariantPropertyName = "webconfig.Property";
		/// <summary>
		/// Attribute on the actions root that overrides the owner stamped on every modification and
		/// used to find entries for removal.
		/// </summary>
		private const string OwnerAttribute = "owner";
        private const string WebConfigJobName = "job-webconfig-modification";   // Internal job name for webconfig modifications
        private const byte WebConfigJobWaitTime = 60;   // Maximum time to wait for running webconfig modification job

		/// <summary>
		/// Entry point for feature receivers. When the receiver carries no SPFeature, the
		/// definition overload runs instead. In both cases the Central Administration flag comes
		/// from the definition's webconfig.ApplyToAdmin property, which defaults to false.
		/// </summary>
		public static void InstallModifications(SPFeatureReceiverProperties properties)
		{
			if (properties.Feature == null)
			{
				InstallModifications(properties.Definition, IsApplyToCentralAdminEnabled(properties.Definition));
				return;
			}
			InstallModifications(properties.Feature, IsApplyToCentralAdminEnabled(properties.Definition));
		}
		/// <summary>
		/// This public feature overload never targets Central Administration; the
		/// receiver-properties overload is the one that honours the definition flag.
		/// </summary>
		public static void InstallModifications(SPFeature feature)
		{
			BrineRia.Common.Utils.Assert.NotNull(feature, "Feature to install webconfigmodification is null");
			InstallModifications(feature, false);
		}
		/// <summary>
		/// Shared body for install: it configures a fresh instance and adds entries only when the
		/// patch file exists, so a feature without one is logged and skipped. The count is one per
		/// entry per web application, so three actions on two applications logs 6.
		/// </summary>
		internal static void InstallModifications(SPFeature feature, bool applyToAdmin)
		{
			SPFeatureDefinition defi = feature.Definition;
			if (s_log.IsDebugEnabled)
			{
				s_log.Debug(string.Format("Installing web.config modifications for feature {0}.",
					defi.DisplayName));
			}
			WebConfigModificator wcmod = new WebConfigModificator();
			wcmod.ApplyToCentralAdmin = applyToAdmin;
			wcmod.Init(feature);
			if (wcmod.HasModifications())
			{
				int i = wcmod.AddModifications();
				if (i > 0 && s_log.IsInfoEnabled)
				{
					s_log.Info(string.Format("Added {1} web.config modifications for feature {0}.", defi.DisplayName, i));
				}
			}
			else if (s_log.IsInfoEnabled)
			{
				s_log.Info(string.Format("No web.config modifications for feature {0}.", defi.DisplayName));
			}
		}
		public static void InstallModifications(SPFeatureDefinition featureDef)
		{
			InstallModifications(featureDef, false);
		}
		/// <summary>
		/// The definition path has no SPFeature, so the EvalContext feature dictionaries are null,
		/// and FeaturePath comes from the definition root folder through m_path.
		/// </summary>
		public static void InstallModifications(SPFeatureDefinition featureDef, bool applyToAdmin)
		{
			BrineRia.Common.Utils.Assert.NotNull(featureDef, "Feature definition to install webconfigmodification is null");
			if (s_log.IsDebugEnabled)
			{
				s_log.Debug(string.Format("Installing web.config modifications for feature {0}.",
					featureDef.DisplayName));
			}
			WebConfigModificator wcmod = new WebConfigModificator();
			wcmod.ApplyToCentralAdmin = applyToAdmin;
			wcmod.Init(featureDef);
			if (wcmod.HasModifications())
			{
				int i = wcmod.AddModifications();
				if (i > 0 && s_log.IsInfoEnabled)
				{
					s_log.Info(string.Format("Added {1} web.config modifications for feature {0}.", featureDef.DisplayName, i));
				}
			}
			else if (s_log.IsInfoEnabled)
			{
				s_log.Info(string.Format("No web.config modifications for feature {0}.", featureDef.DisplayName));
			}
		}
		/// <summary>
		/// Mirror of the install entry point for removal, with the same routing and the same
		/// Central Administration flag.
		/// </summary>
		public static void UninstallModifications(SPFeatureReceiverProperties properties)
		{
			if (properties.Feature == null)
			{
				UninstallModifications(properties.Definition, IsApplyToCentralAdminEnabled(properties.Definition));
				return;
			}
			UninstallModifications(properties.Feature, IsApplyToCentralAdminEnabled(properties.Definition));
		}
		public static void UninstallModifications(SPFeature feature)
		{
			BrineRia.Common.Utils.Assert.NotNull(feature, "Feature to uninstall webconfigmodification is null");
			UninstallModifications(feature, false);
		}
		/// <summary>
		/// Removal still goes through Init and the file check. Entries are removed by owner string,
		/// taken from the patch file's owner attribute or the definition's display name, so the
		/// patch file must still exist for anything to be deleted.
		/// </summary>
		internal static void UninstallModifications(SPFeature feature, bool applyToAdmin)
		{
            BrineRia.Common.Utils.Assert.NotNull(feature, "Feature to uninstall webconfigmodification is null");
			SPFeatureDefinition defi = feature.Definition;
			if (s_log.IsDebugEnabled)
			{
				s_log.Debug(string.Format("Uninstalling web.config modifications for feature {0}.",
					defi.DisplayName));
			}
			WebConfigModificator wcmod = new WebConfigModificator();
			wcmod.ApplyToCentralAdmin = applyToAdmin;
			wcmod.Init(feature);
			if (wcmod.HasModifications())
			{
				int i = wcmod.DeleteModifications();
				if (i > 0 && s_log.IsInfoEnabled)
				{
					s_log.Debug(string.Format("Deleted {1} web.config modifications for feature {0}.", defi.DisplayName, i));
				}
			}
			else if (s_log.IsInfoEnabled)
			{
				s_log.Info(string.Format("No web.config modifications for feature {0}.", defi.DisplayName));
			}
		}
		public static void UninstallModifications(SPFeatureDefinition featureDef)
		{
			UninstallModifications(featureDef, false);
		}
		internal static void UninstallModifications(SPFeatureDefinition featureDef, bool applyToAdmin)
		{
			BrineRia.Common.Utils.Assert.NotNull(featureDef, "Feature definition to uninstall webconfigmodification is null");
			if (s_log.IsDebugEnabled)
			{
				s_log.Debug(string.Format("Uninstalling web.config modifications for feature {0}.",
					featureDef.DisplayName));
			}
			WebConfigModificator wcmod = new WebConfigModificator();
			wcmod.ApplyToCentralAdmin = applyToAdmin;
			wcmod.Init(featureDef);
			if (wcmod.HasModifications())
			{
				int i = wcmod.DeleteModifications();
				if (i > 0 && s_log.IsInfoEnabled)
				{
					s_log.Info(string.Format("Deleted {1} web.config modifications for feature {0}.", featureDef.DisplayName, i));
				}
			}
			else if (s_log.IsInfoEnabled)
			{
				s_log.Info(string.Format("No web.config modifications for feature {0}.", featureDef.DisplayName));
			}
		}
		/// <summary>
		/// Update removes every entry carrying the patch owner from each web application and then
		/// adds the freshly evaluated entries, so entries dropped from the file disappear.
		/// </summary>
		public static void UpdateModifications(SPFeatureReceiverProperties properties)
		{
			if (properties.Feature == null)
			{
				UpdateModifications(properties.Definition, IsApplyToCentralAdminEnabled(properties.Definition));
				return;
			}
			UpdateModifications(properties.Feature, IsApplyToCentralAdminEnabled(properties.Definition));
		}
		public static void UpdateModifications(SPFeature feature)
		{
			BrineRia.Common.Utils.Assert.NotNull(feature, "Feature to upüdate webconfigmodification is null");
			UpdateModifications(feature, false);
		}
		/// <summary>
		/// The reported count adds removed and added entries together: two old entries replaced by
		/// two new ones on one application logs 4.
		/// </summary>
		internal static void UpdateModifications(SPFeature feature, bool applyToAdmin)
		{
			SPFeatureDefinition defi = feature.Definition;
			if (s_log.IsDebugEnabled)
			{
				s_log.Debug(string.Format("Installing web.config modifications for feature {0}.",
					defi.DisplayName));
			}
			WebConfigModificator wcmod = new WebConfigModificator();
			wcmod.ApplyToCentralAdmin = applyToAdmin;
			wcmod.Init(feature);
			if (wcmod.HasModifications())
			{
				int i = wcmod.UpdateModifications();
				if (i > 0 && s_log.IsInfoEnabled)
				{
					s_log.Info(string.Format("Added {1} web.config modifications for feature {0}.", defi.DisplayName, i));
				}
			}
			else if (s_log.IsInfoEnabled)
			{
				s_log.Info(string.Format("No web.config modifications for feature {0}.", defi.DisplayName));
			}
		}
		public static void UpdateModifications(SPFeatureDefinition featureDef)
		{
			UpdateModifications(featureDef, false);
		}
		public static void UpdateModifications(SPFeatureDefinition featureDef, bool applyToAdmin)
		{
			BrineRia.Common.Utils.Assert.NotNull(featureDef, "Feature definition to install webconfigmodification is null");
			if (s_log.IsDebugEnabled)
			{
				s_log.Debug(string.Format("Installing web.config modifications for feature {0}.",
					featureDef.DisplayName));
			}
			WebConfigModificator wcmod = new WebConfigModificator();
			wcmod.ApplyToCentralAdmin = applyToAdmin;
			wcmod.Init(featureDef);
			if (wcmod.HasModifications())
			{
				int i = wcmod.UpdateModifications();
				if (i > 0 && s_log.IsInfoEnabled)
				{
					s_log.Info(string.Format("Added {1} web.config modifications for feature {0}.", featureDef.DisplayName, i));
				}
			}
			else if (s_log.IsInfoEnabled)
			{
				s_log.Info(string.Format("No web.config modifications for feature {0}.", featureDef.DisplayName));
			}
		}
		/// <summary>
		/// Reads a boolean feature property, false when it is not set.
		/// </summary>
		internal static bool IsApplyToCentralAdminEnabled(SPFeatureDefinition featureDef)
		{
			return FeatureUtility.GetProperty(featureDef, "webconfig.ApplyToAdmin", false);
		}
		#endregion Static


		private SPFarm m_farm;
		/// <summary>
		/// Target web applications. When this is null or empty, ApplyPatch returns -1 without
		/// touching anything.
		/// </summary>
		private Collection<SPWebApplication> m_apps;
		/// <summary>
		/// Folder used to resolve relative patch file names and passed to EvalContext as the
		/// feature path.
		/// </summary>
		private string m_path;
		private string m_defaultName;
		/// <summary>
		/// Owner used when the patch file has no owner attribute.
		/// </summary>
		private string m_owner;
		private bool m_applyToCentralAdmin;
		private int m_defaultSequence;
        /// <summary>
        /// Set only by Init(SPFeature). It stays null for definition-based runs, which leaves the
        /// feature dictionaries of EvalContext null.
        /// </summary>
        private SPFeature m_feature;

		public WebConfigModificator()
		{
		}
		public void Init(SPFeatureDefinition featureDef)
		{
			Init(featureDef, true);
		}
		/// <summary>
		/// Throws for a null definition, or one without a Parent, before reading anything. The
		/// default owner is the definition's display name, so changing that name changes which
		/// entries a later removal finds unless the patch file sets owner.
		/// </summary>
		void Init(SPFeatureDefinition featureDef, bool collectWebapps)
		{
			if (featureDef == null)
			{
				if (s_log.IsErrorEnabled)
				{
					s_log.Error("WebConfigModificationUtility: SPFeatureReceiverProperties properties is null");
				}
				throw new ApplicationException("WebConfigModificationUtility: SPFeatureReceiverProperties properties is null");
			}
			if (featureDef.Parent == null)
			{
				if (s_log.IsErrorEnabled)
				{
					s_log.Error("WebConfigModificationUtility: FeatureDef.Parent is null");
				}
				throw new ApplicationException("WebConfigModificationUtility: FeatureDef.Parent is null");
			}
			this.m_farm = featureDef.Farm;
			if (collectWebapps)
			{
				m_apps = GetWebApplications(featureDef);
			}
			this.m_path = featureDef.RootDirectory;
			this.m_defaultName = FeatureUtility.GetProperty(featureDef, WebConfigFilePropertyName, DefaultwebConfigFileName);
			this.m_owner = featureDef.DisplayName;
			if (s_log.IsDebugEnabled)
			{
				s_log.Debug(string.Format("Initialized webconfigmodifications: {0} webapps, path:{1}, filename:{2}, defaultowner:{3}",
					this.m_apps != null ? this.m_apps.Count : -1, this.m_path, this.m_defaultName, this.m_owner));
			}
		}
        /// <summary>
        /// Features scoped to a web application skip the definition-wide lookup and target only the
        /// web application the feature belongs to, found through FeatureUtility. Other scopes use
        /// the applications collected from the definition. m_feature is set last so that
        /// EvalContext instances created later can read the feature's properties.
        /// </summary>
        public void Init(SPFeature feature)
        {
            BrineRia.Common.Utils.Assert.NotNull(feature, "Feature to initialize webconfigmodification is null");
            SPFeatureDefinition defi = feature.Definition;
            BrineRia.Common.Utils.Assert.NotNull(defi, "Feature definition to initialize webconfigmodification  is null");
            bool webappfeature = defi.Scope == SPFeatureScope.WebApplication;
            Init(defi, !webappfeature); // farmfeature, collect webapps
            
            if (m_apps == null || m_apps.Count == 0)            
            {
                if (webappfeature)
                {
                    SPWebApplication fApp = FeatureUtility.GetFeatureWebApplication(feature);
                    if (fApp != null)
                    {
                        if (s_log.IsDebugEnabled)
                        {
                            s_log.Debug(string.Format(@"No installed webapplication found, using feature webapplication {0} ({1})",
                                fApp.Name, fApp.DisplayName));
                        }
                        m_apps = new Collection<SPWebApplication>();
                        m_apps.Add(fApp);
                    }
                }
            }
            m_feature = feature;
        }
        /// <summary>
        /// Bypasses feature lookup and sets only the farm and targets, so RootPath and DefaultOwner
        /// must be assigned before file-based calls or owner fallback rely on them.
        /// </summary>
        public void Init(SPFarm farm, Collection<SPWebApplication> apps)
        {
            m_farm = farm;
            m_apps = apps;
        }
        public void Init(SPFarm farm, SPWebApplication app)
        {
            m_farm = farm;
            m_apps = new Collection<SPWebApplication>();
            m_apps.Add(app);
        }
		public string RootPath
		{
			get
			{
				return m_path;
			}
			set
			{
				m_path = value;
			}
		}

		public string DefaultOwner
		{
			get { return m_owner; }
			set { m_owner = value; }
		}
		public bool ApplyToCentralAdmin
		{
			get { return m_applyToCentralAdmin; }
			set { m_applyToCentralAdmin = value; }
		}
		/// <summary>
		/// Does the patchfile contains modifications?
		/// </summary>
		public bool HasModifications()
		{
			return HasModifications(null);
		}
		/// <summary>
		/// Does the patchfile contains modifications?
		/// </summary>
		/// <param name="path">Path to webconfig.xml</param>
		public bool HasModifications(string path)
		{
			string webConfigPatchFile = BuildWebConfigPatchFile(path);
			if (s_log.IsDebugEnabled)
			{
				s_log.Debug(string.Format(@"Checking for webconfig patch in path '{0}'.", webConfigPatchFile));
			}
			return System.IO.File.Exists(webConfigPatchFile);
		}
		/// <summary>
		/// Operation codes passed to ApplyPatch: 0 adds, 1 removes by owner and then adds, 2 only
		/// removes.
		/// </summary>
		public int AddModifications()
		{
			return ApplyPatch((string)null, 0);
		}
		public int AddModifications(string patchfile)
		{
			return ApplyPatch(patchfile, 0);
		}
		public int AddModifications(XmlDocument xmlDoc)
		{
			return ApplyPatch(xmlDoc, 0);
		}
		public int DeleteModifications()
		{
			return ApplyPatch((string)null, 2);
		}
		public int DeleteModifications(string patchfile)
		{
			return ApplyPatch(patchfile, 2);
		}
		public int DeleteModifications(XmlDocument xmlDoc)
		{
			return ApplyPatch(xmlDoc, 2);
		}
		public int UpdateModifications()
		{
			return ApplyPatch((string)null, 1);
		}
		public int UpdateModifications(string patchfile)
		{
			return ApplyPatch(patchfile, 1);
		}
		public int UpdateModifications(XmlDocument xmlDoc)
		{
			return ApplyPatch(xmlDoc, 1);
		}

 
		/// <summary>
		/// Returns -1 when the resolved file does not exist. Load or apply failures are logged and
		/// rethrown for add and update, but for delete they are swallowed and the method returns -1
		/// instead of throwing.
		/// </summary>
		int ApplyPatch(string path, int operation)
		{
			String webConfigPatchFile = path;
			try
			{
				webConfigPatchFile = BuildWebConfigPatchFile(path);
				if (!System.IO.File.Exists(webConfigPatchFile))
				{
					return -1;
				}
				XmlDocument xdoc = LoadWebConfigPatchFile(webConfigPatchFile);
				return ApplyPatch(xdoc, operation);
			}
			catch (Exception e)
			{
				if (s_log.IsErrorEnabled)
				{
					s_log.Error(string.Format(@"Applying web.config modifications from file '{0}' failed.", path), e);
				}
				if (operation != 2)
				{
					throw;
				}
			}
			return -1;
		}
		/// <summary>
		/// Returns -1 when there are no target applications or the document lacks an actions root.
		/// Otherwise it returns the total of removed and added entries across all applications.
		/// </summary>
		int ApplyPatch(XmlDocument xmlDoc, int operation)
		{
			if (m_apps == null || m_apps.Count == 0)
			{
				if (s_log.IsWarnEnabled)
				{
					s_log.Warn(string.Format(@"No WebApplications to apply web.config modifications."));
				}
				return -1;
			}
			int iMods = -2;
			try
			{
				XmlElement actions = (XmlElement)xmlDoc.SelectSingleNode("actions");

				if (actions == null)
				{
					return -1;
				}
				string owner = GetOwnerFromPatchFile(actions);

				iMods = 0;
				int iModsToCentral = 0;
				int iModsToApp = 0;
				int iModsApp = 0;
				foreach (SPWebApplication app in m_apps)
				{
					iModsApp = 0;

					// The owner used for removal is the same one stamped on new entries, so update
					// first clears everything this patch wrote earlier, together with any other
					// entry sharing that owner.
					if (operation == 1 || operation == 2)
					{
						iModsApp += RemoveConfiguration(app, owner);
						if (s_log.IsInfoEnabled)
						{
							s_log.Info(string.Format(@"Removing {0} web.config modifications from {1}.", iModsApp, app.DisplayName));
						}
					}
					if (operation == 0 || operation == 1)
					{
                        // A new context for each application lets the URL and IIS path tokens
                        // resolve for that application.
                        Collection<SPWebConfigModification> mods = GetModifications(xmlDoc, new EvalContext(app, m_feature, m_path));
						iModsApp += ApplyModifications(mods, app);
						if (s_log.IsInfoEnabled)
						{
							s_log.Info(string.Format(@"Adding {0} web.config modifications to {1}.", iModsApp, app.DisplayName));
						}
					}
					iMods += iModsApp;
					// Counts are split so that each web service is asked to apply changes only
					// when its own applications changed.
					if (app.IsAdministrationWebApplication)
					{
						iModsToCentral += iModsApp;
					}
					else
					{
						iModsToApp += iModsApp;
					}
				}
				// When nothing changed there is no service push at all. The admin push also
				// returns early unless ApplyToCentralAdmin is set, even when iModsToCentral is
				// positive.
				if (iMods > 0)
				{
					try
					{
						if (iModsToApp > 0)
						{
							ApplyModificationsToContentService(m_farm);
							if (s_log.IsInfoEnabled)
							{
								s_log.Info(string.Format(@"Applied {0} web.config modifications to content service .", iModsToApp));
							}
						}
						if (iModsToCentral > 0)
						{
							ApplyModificationsToAdminService(m_farm);
							if (s_log.IsInfoEnabled)
							{
								s_log.Info(string.Format(@"Applied {0} web.config modifications to admin service .", iModsToCentral));
							}
						}
					}
					catch (InvalidOperationException wex)
					{
						if (s_log.IsErrorEnabled)
						{
							s_log.Error(string.Format(@"Applying web.config modifications failed. {0}", wex.Message), wex);
						}
						throw new ApplicationException(string.Format(@"Applying web.config modifications failed. {0}", wex.Message));

					}
					catch (Exception ex)
					{
						if (s_log.IsErrorEnabled)
						{
                            s_log.Error(string.Format(@"Applying web.config modifications failed. {0}", ex.Message), ex);
						}
						if (s_log.IsDebugEnabled)
						{
							s_log.Debug(string.Format(@"web.config modification xml: {0}", xmlDoc.InnerXml));
						}
						throw new ApplicationException(string.Format(@"Applying web.config modifications failed. {0}", ex.Message), ex);
					}
				}
			}
			catch (Exception ex)
			{
				// The ApplicationExceptions thrown by the inner handlers land here too, so callers
				// see them wrapped once more under the reading-failed message.
				if (s_log.IsErrorEnabled)
				{
					s_log.Error(string.Format(@"Reading web.config modifications failed. {0}", ex.Message), ex);
				}
				if (s_log.IsDebugEnabled)
				{
					s_log.Debug(string.Format(@"web.config modification xml: {0}", xmlDoc.InnerXml));
				}
				throw new ApplicationException(string.Format(@"Reading web.config modifications failed. {0}", ex.Message), ex);
			}
			return iMods;
		}

		/// <summary>
		/// Apply modifications to web.config files to all web application services in farm
		/// </summary>
		public void ApplyModificationsToService(SPFarm farm)
		{
			ApplyModificationsToContentService(farm);
			ApplyModificationsToAdminService(farm);
		}

		/// <summary>
		/// Uses the farm's default SPWebService. If JobUtility reports that a one-time job must be
		/// awaited, it waits on the named web.config job, bounded by WebConfigJobWaitTime, before
		/// starting another push.
		/// </summary>
		private void ApplyModificationsToContentService(SPFarm farm)
		{
            SPWebService service = farm.Services.GetValue<SPWebService>();
            if (JobUtility.IsWaitForOnetimeJobRequired(service))
            {
                JobUtility.WaitForOnetimeJobToFinish(service, WebConfigJobName, WebConfigJobWaitTime);
            }
			service.ApplyWebConfigModifications();
		}

		/// <summary>
		/// Looks up the Central Administration service by the name WSS_Administration, and
		/// otherwise follows the same wait-then-apply steps.
		/// </summary>
		private void ApplyModificationsToAdminService(SPFarm farm)
		{
			if (!ApplyToCentralAdmin)
			{
				return;
			}
			SPWebService service = farm.Services.GetValue<SPWebService>("WSS_Administration");
            if (JobUtility.IsWaitForOnetimeJobRequired(service))
            {
                JobUtility.WaitForOnetimeJobToFinish(service, WebConfigJobName, WebConfigJobWaitTime);
            }
            service.ApplyWebConfigModifications();
		}

		/// <summary>
		/// Remove modifications from application
		/// </summary>
		/// <param name="app"></param>
		/// <param name="owner"></param>
		/// <returns>number of removed modifications</returns>
		public int RemoveConfiguration(SPWebApplication app, string owner)
		{
			// Comparison is exact string equality, so a null owner matches only entries whose
			// owner is null. app.Update runs only when something was removed, and any failure,
			// including the cast of WebConfigModifications, is wrapped with the application name.
			int iMods = 0;
			if (app != null)
			{
				try
				{
					Collection<SPWebConfigModification> configCollection = (Collection<SPWebConfigModification>)app.WebConfigModifications;

					int iCount = configCollection.Count;
					// Walks backwards so that removing an item does not shift the items still to
					// be visited.
					for (int i = iCount - 1; i >= 0; i--)
					{
						SPWebConfigModification item = configCollection[i];
						if (item.Owner == owner)
						{
							configCollection.Remove(item);
							iMods++;
						}
					}
					if (iMods > 0)
					{
						app.Update();
					}
				}
				catch (Exception ex)
				{
					throw new ApplicationException(string.Format(@"Failed to remove WebModifications for Webapplication '{0}'",
						app.Name), ex);
				}
			}
			return iMods;
		}


		/// <summary>
		/// Requires Init to have set the farm and applications even though only app is changed. A
		/// null or empty list returns 0 without calling Update. Entries are appended without
		/// checking for duplicates, and Update persists them once after the loop.
		/// </summary>
		int ApplyModifications(Collection<SPWebConfigModification> toAddMods, SPWebApplication app)
		{
			if (m_farm == null)
			{
				throw new ApplicationException("WebConfigModificationUtility: No farm found.");
			}
			if (m_apps == null)
			{
				throw new ApplicationException("WebConfigModificationUtility: No WebApplication found.");
			}
			if (toAddMods == null || toAddMods.Count == 0)
			{
				return 0;
			}
			int iCount = 0;
			try
			{
                Collection<SPWebConfigModification> configCollection = (Collection<SPWebConfigModification>)app.WebConfigModifications;
                foreach (SPWebConfigModification webConfigMod in toAddMods)
                {
                    configCollection.Add(webConfigMod);
                    iCount++;
                }

			}
			catch (Exception ex)
			{
				throw new ApplicationException(string.Format(@"Failed to add WebModifications for Webapplication '{0}'",
					app.Name), ex);
			}
			if (iCount > 0)
			{
				app.Update();
			}
			return iCount;
		}

		/// <summary>
		/// Returns null when there is no actions root, otherwise one entry per child element in
		/// document order, skipping comments and text nodes. The first failing element aborts the
		/// whole list and its outer XML goes into the message, which the outer handler rewraps with
		/// the message and stack trace text.
		/// </summary>
		Collection<SPWebConfigModification> GetModifications(XmlDocument xdoc, EvalContext evCtx)
		{
			Collection<SPWebConfigModification> webConfigModifications = new Collection<SPWebConfigModification>();
			try
			{
				if (xdoc == null)
				{
					throw new ApplicationException("Modification XmlDocument is null");
				}

				XmlElement actions = (XmlElement)xdoc.SelectSingleNode("actions");

				if (actions == null)
				{
					return null;
				}

				string owner = GetOwnerFromPatchFile(actions);

				// Default sequence for elements that have no sequence attribute; 0 means none.
				uint defSequence = GetSequenceFromPatchFile(actions);

				XmlNodeList actionNodes = actions.ChildNodes;
				foreach (XmlNode node in actionNodes)
				{
					if (node is XmlElement)
					{
						try
						{
							SPWebConfigModification aSPWebConfigModification = GetModification(evCtx, ((XmlElement)node), owner, defSequence);
							if (aSPWebConfigModification != null)
							{
								webConfigModifications.Add(aSPWebConfigModification);
							}
						}
						catch (Exception ex)
						{
							if (s_log.IsErrorEnabled)
							{
								s_log.Error(string.Format("Error at patch node {0}", node.OuterXml), ex);
							}
							throw new ApplicationException(string.Format("Error at patch node {0}", node.OuterXml), ex);
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw new ApplicationException(string.Format("Error in GetModifications: {0}\n{1}", ex.Message, ex.StackTrace));
			}
			return webConfigModifications;
		}


		/// <summary>
		/// Both the name and path attributes are required. name is the modification's name and path
		/// is the XPath of its parent node, as taken by the SPWebConfigModification constructor.
		/// </summary>
		SPWebConfigModification GetModification(EvalContext evCtx, XmlElement node, string owner, uint defSequence)
		{
			if (!node.HasAttribute("name"))
			{
				throw new ApplicationException("Node 'name' in action missing");
			}
			if (!node.HasAttribute("path"))
			{
				throw new ApplicationException("Node 'path' in action missing");
			}

            string name = node.Attributes["name"].Value;
            string path = node.Attributes["path"].Value;

			SPWebConfigModification modification = new SPWebConfigModification(name, path);
            modification.Owner = owner;


			// modtype is matched case-insensitively against the enum names, and a missing or
			// unparsable value leaves EnsureChildNode.
			SPWebConfigModification.SPWebConfigModificationType modtype = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
			if (node.HasAttribute("modtype"))
			{
				try
				{
					modtype = (SPWebConfigModification.SPWebConfigModificationType)Enum.Parse(
						typeof(SPWebConfigModification.SPWebConfigModificationType), node.Attributes["modtype"].Value, true);
				}
				catch (Exception)
				{
				}
			}
			modification.Type = modtype;

			uint seq;
			// A node's own sequence takes precedence. If it fails to parse, Sequence is left as
			// constructed rather than set to the default. Example with actions sequence 5: a node
			// without sequence gets 5, one with sequence 2 gets 2, and one with sequence x keeps
			// the constructor's value.
			if (node.HasAttribute("sequence"))
			{
				seq = 0;
				try
				{
					seq = uint.Parse(node.Attributes["sequence"].Value);
					modification.Sequence = seq;
				}
				catch (Exception)
				{
				}
			}
			else if (defSequence > 0)
			{
				modification.Sequence = defSequence;
			}

			string value;
            // Attribute values come from a value attribute or else the element text. Every other
            // type takes the inner XML, so the child markup of the action element is the content
            // written.
            if (modtype == SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute)
			{
                if (node.HasAttribute("value"))
                {
                    value = node.Attributes["value"].Value;
                }
                else
                {
                    value = node.InnerText;
                }
            }
            else
			{
                value = node.InnerXml;
			}

            // eval set to e or eval sends the value through EvalContext.Eval, r or replace does
            // plain token substitution, and any other eval value leaves the text unchanged.
            // Example with replace: @FEATUREPATH@\bin\x.dll with FeaturePath D:\Features\Demo
            // gives D:\Features\Demo\bin\x.dll.
            if (node.HasAttribute("eval"))
            {
                switch (node.Attributes["eval"].Value)
                {
                    case "e":
                    case "eval":
                        {
                            value = evCtx.Eval(value);
                            break;
                        }
                    case "r":
                    case "replace":
                        {
                            // String.Replace with a null replacement removes the token, so when
                            // ServerUrl or ApplicationPath could not be read, the placeholder
                            // vanishes instead of staying in the text.
                            value = value.Replace("@PROGRAMFILES@", evCtx.ProgramFolder);
                            value = value.Replace("@COMMONPROGRAMFILES@", evCtx.CommonProgramFolder);
                            value = value.Replace("@FEATUREPATH@", evCtx.FeaturePath);
                            value = value.Replace("@SETUPPATH@", evCtx.SetupPath);
                            value = value.Replace("@APPLICATIONPATH@", evCtx.ApplicationPath);
                            value = value.Replace("@SERVER@", evCtx.ServerUrl);
                            value = value.Replace("@SERVERURL@", evCtx.ServerUrl);
                            break;
                        }
                }
            }


			// EnsureSection entries get no Value. An empty attribute value is replaced by three
			// question marks before assignment, so the attribute is written with that text rather
			// than as an empty string.
			if (modtype != SPWebConfigModification.SPWebConfigModificationType.EnsureSection)
			{
				if (modtype == SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute && string.IsNullOrEmpty(value))
				{
					value = "???";
				}
				modification.Value = value;
			}

			return modification;
		}
		/// <summary>
		/// GetAttribute returns an empty string for a missing attribute, so both a missing and an
		/// empty owner fall back to the default owner.
		/// </summary>
		string GetOwnerFromPatchFile(XmlElement actions)
		{
			string owner = null;
			if (actions != null)
			{
				owner = actions.GetAttribute(OwnerAttribute);
			}
			if (string.IsNullOrEmpty(owner))
			{
				owner = m_owner;
			}
			return owner;
		}
		/// <summary>
		/// A missing, empty or non-numeric sequence gives 0, and so does a negative one, because
		/// uint parsing rejects it.
		/// </summary>
		uint GetSequenceFromPatchFile(XmlElement actions)
		{
			if (actions == null)
			{
				return 0;
			}
			string sequence = actions.GetAttribute("sequence");
			if (string.IsNullOrEmpty(sequence))
			{
				return 0;
			}
			uint defSequence = 0;
			uint.TryParse(sequence, out defSequence);
			return defSequence;
		}

		/// <summary>
		/// Example with RootPath D:\Features\Demo: null gives D:\Features\Demo\webconfig.xml, or
		/// the webconfig.File name, sub\p.xml gives D:\Features\Demo\sub\p.xml, and a rooted path
		/// is used unchanged. A null RootPath makes Combine throw for the non-rooted cases.
		/// </summary>
		string BuildWebConfigPatchFile(string path)
		{
			string fName = null;
			if (path == null)
			{
				fName = System.IO.Path.Combine(m_path, m_defaultName);
			}
			else
			{
				if (System.IO.Path.IsPathRooted(path))
				{
					fName = path;
				}
				else
				{
					fName = System.IO.Path.Combine(m_path, path);
				}
			}
			return fName;
		}
		XmlDocument LoadWebConfigPatchFile(string webconfigfile)
		{
			XmlDocument doc = new XmlDocument();
			// With no resolver, the loader does not fetch external DTDs or entities referenced by
			// the file.
			doc.XmlResolver = null;
			try
			{
				// A missing file and any parse error both become FileLoadException, which the
				// outer handler wraps again in an ApplicationException.
				if (!System.IO.File.Exists(webconfigfile))
				{
					string message = string.Format("WebConfigModificator: WebConfigPatch file not found at '{0}'", webconfigfile);
					if (s_log.IsErrorEnabled)
					{
						s_log.Error(string.Format(message));
					}
					throw new System.IO.FileLoadException(message);
				}
				try
				{
                    doc.Load(webconfigfile);
				}
				catch (Exception )
				{
					throw new System.IO.FileLoadException(string.Format("Could not load webconfigpatch file '{0}'", webconfigfile));
				}
			}
			catch (Exception ex)
			{
				throw new ApplicationException("Exception in GetWebConfigPatchFile", ex);
			}
			return doc;
		}


		/// <summary>
		/// Delegates to FeatureUtility and wraps any failure, keeping the original as the inner
		/// exception. A null result is passed through and later makes ApplyPatch return -1.
		/// </summary>
		private Collection<SPWebApplication> GetWebApplications(SPFeatureDefinition featureDef)
		{
			Collection<SPWebApplication> webApps = null;
			try
			{
				webApps = FeatureUtility.GetFeatureWebApplications(featureDef);
			}
			catch (Exception e)
			{
				if (s_log.IsErrorEnabled)
				{
					s_log.Error(string.Format("WebConfigModificationUtility: Exception getting WebApplications from FeatureDefinition"));
				}
				throw new ApplicationException("WebConfigModificationUtility: Exception getting WebApplications from FeatureDefinition", e);
			}
			return webApps;
		}
	}
}
