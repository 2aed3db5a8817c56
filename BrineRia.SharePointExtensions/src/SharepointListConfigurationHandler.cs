using System;
using System.Xml;
using System.Configuration;
using System.Collections;

namespace BrineRia.SharePointExtensions
{
	#region Class SharePointListConfigurationHandler
	/// <summary>
	/// To Read from a list
	/// </summary>
	/// <example>
	/// The section that described the connection and parameters to get SPListRecordSet
	/// <code>
	/// <configSections>
	/// 
	///		<section 
	///			name="SPList_Departamento" 
	///			type="BrineRia.SharePointExtensions.SharePointListConfigurationHandler, BrineRia.SPEx.Utils"/>	
	///
	/// </configSections>
	///						
	/// <SPList_Departamento 
	///		list="Departamento"
	///		site="http://sharepoint.example/Payroll"
	///			web="Payroll"			
	///			user="ListReaderCfg"
	/// >	
	///		<Field key="ID"				name="Departamento:ID" readonly="true"/>
	///		<Field key="Description"	name="Departamento:Departamento"/>
	/// </SPList_Departamento>
	/// 
	/// </code>
	/// </example>
	public sealed class SharePointListConfigurationHandler : IConfigurationSectionHandler
	{
		#region IConfigurationSectionHandler Members
		/// <summary>
		/// Analyzes the configured handler properties for sharepoint list.
		/// </summary>
		/// <param name="parent">Configuration Section parent handler.</param>
		/// <param name="context">... (unused)</param>
		/// <param name="node">XML Configured Properties node.</param>
		/// <returns>The created configuration.</returns>
		public object Create(object parent, object context, XmlNode node)
		{
			// The parent comes from an enclosing configuration level. Only its scalar settings are
			// copied, not its dictionaries.
			SharePointListConfiguration cfg = new SharePointListConfiguration((SharePointListConfiguration)parent);
			cfg.LoadValuesFromConfigurationXml(node);
			return cfg;
		}
		#endregion
	}
	#endregion

	#region Class SharePointListConfiguration
	/// <summary>
	/// Configurtion Class Definition to get connection string of SharePoint list.
	/// </summary>
	public sealed class SharePointListConfiguration
	{
		private string m_listName;
		private string m_webName;
		private string m_siteUrl;
		/// <summary>
		/// Without a "type" attribute this keeps the enum's zero value.
		/// </summary>
		private SharepointItemType m_itemType;
		// StateMachine
		private string m_statemachineCfg;
		private string m_statemachine; // if Method name not the same as the table name
		// RuleMachine
		private string m_rulemachineCfg;
		private string m_rulemachine; // if Method name not the same as the table name
		private string m_accessCfg;
		private IDictionary m_fieldNames = new Hashtable();
		private IDictionary m_viewNames = new Hashtable();
		private IDictionary m_listReferences = new Hashtable();

		public static SharePointListConfiguration CreateFromXml(XmlNode node)
		{
			// With no parent, every setting starts at its default and the dictionaries start
			// empty.
			SharePointListConfiguration listConfiguration = new SharePointListConfiguration((SharePointListConfiguration)null);
			listConfiguration.LoadValuesFromConfigurationXml(node);
			return listConfiguration;
		}

		#region CTORS
		/// <summary>
		/// Create an SharePointListConfiguration
		/// </summary>
		public SharePointListConfiguration() : base() { }

		/// <summary>
		/// Internal Ctor. Clone a generitc 
		/// </summary>
		/// <param name="parent">Parent.</param>
		internal SharePointListConfiguration(SharePointListConfiguration parent) : base() {
			// The Field, View and List dictionaries are not copied, so each section starts with
			// empty maps and inherits none of the parent's entries.
			if (parent != null) {
				m_listName = parent.m_listName;
				m_webName = parent.m_webName;
				m_siteUrl = parent.m_siteUrl;
				m_itemType = parent.m_itemType;
				m_statemachine = parent.m_statemachine;
				m_rulemachine = parent.m_rulemachine;
				m_statemachineCfg = parent.m_statemachineCfg;
				m_rulemachineCfg = parent.m_rulemachineCfg;
				m_accessCfg = parent.m_accessCfg;
			}
		}
		#endregion
		
		internal void LoadValuesFromConfigurationXml(XmlNode node) {
			XmlAttributeCollection attributeCollection = node.Attributes;
			// Attributes absent from the node keep the values copied from the parent.
			if (node.Attributes["list"] != null)	{
				m_listName = (node.Attributes["list"].Value);
			}
			if (node.Attributes["web"] != null)	{
				m_webName = node.Attributes["web"].Value;
			}	
			if (node.Attributes["site"] != null)	{
				m_siteUrl = node.Attributes["site"].Value;
			}
			if (node.Attributes["type"] != null)	{
				// Enum.Parse is case-sensitive here and throws ArgumentException on an unknown
				// name, which aborts loading the section.
				m_itemType = (SharepointItemType) Enum.Parse(typeof(SharepointItemType), node.Attributes["type"].Value);
			}
			if (node.Attributes["statemachineCfg"] != null)	{
				m_statemachineCfg = node.Attributes["statemachineCfg"].Value; // L R W
			}
			if (node.Attributes["statemachine"] != null)	{
				m_statemachine = node.Attributes["statemachine"].Value; // Only the name of the statemachine, if the position and the name is the same not use.				
			}
			if (node.Attributes["rulemachineCfg"] != null)	{ 
				m_rulemachineCfg = node.Attributes["rulemachineCfg"].Value; // L R W
			}
			if (node.Attributes["rulemachine"] != null)	{
				m_rulemachine = node.Attributes["rulemachine"].Value; // Only the name of the rulemachine, if the position and the name is the same not use.
			}		

			if (node.Attributes["user"] != null)	{
				m_accessCfg = node.Attributes["user"].Value; // Name of the user add in configuration.
			}			

			// SelectNodes("Field") matches only direct children named Field with no namespace.
			XmlNodeList nodeList = node.SelectNodes("Field");
			foreach (XmlElement elem in nodeList) {
				SharePointFieldConfiguration field = new SharePointFieldConfiguration();
				// GetAttribute returns an empty string when the attribute is missing, so a Field
				// without "key" is stored under "".
				field.Key = elem.GetAttribute("key");
				field.FieldName = elem.GetAttribute("name");
				// XmlConvert.ToBoolean accepts only "true", "false", "1" or "0" (surrounding
				// whitespace allowed). Anything else throws FormatException.
				if (elem.HasAttribute("readonly")) field.ReadOnly =  XmlConvert.ToBoolean(elem.GetAttribute("readonly"));
				if (elem.HasAttribute("parse")) field.ParseHint = elem.GetAttribute("parse");
				if (elem.HasAttribute("format")) field.FormatHint = elem.GetAttribute("format");
				// Hashtable.Add throws ArgumentException on a duplicate key, so two Field elements
				// with the same key, or two without one, fail the load. Keys are case-sensitive.
				m_fieldNames.Add(field.Key, field);
			}
			nodeList = node.SelectNodes("View");
			foreach (XmlElement elem in nodeList) {
				string key = elem.GetAttribute("key");
				string strConfig = elem.GetAttribute("name");
				// Duplicate View keys throw the same way as duplicate Field keys.
				m_viewNames.Add(key, strConfig);
			}
			nodeList = node.SelectNodes("List");
			foreach (XmlElement elem in nodeList) {
				string key = elem.GetAttribute("key");
				string strConfig = elem.GetAttribute("name");
				// Duplicate List keys throw the same way as duplicate Field keys.
				m_listReferences.Add(key, strConfig);
			}				
			}
	

		#region PROPERTIES
		#region SiteName
		/// <summary>
		/// Web Application Site Url .
		/// </summary>
		/// <remark>
		/// EX: http://Server/SubSite
		/// </remark>
		public string SiteUrl { get{ return m_siteUrl;} }
		#endregion

		#region User Id
		public string AccessCfg { get {return m_accessCfg;} }
		#endregion

		#region WebName
		/// <summary>
		/// Name or Id of the web to query the list of.
		/// </summary>
		public string WebName { get { return m_webName; }	}
		#endregion

		public string ListName { get {return m_listName;} }

		#region ItemType
		public SharepointItemType ItemType {
			get {return m_itemType;}
			}
		#endregion

		#region StatemachineConfig ( definicion de L R W )
		public string StatemachineConfig { get {return m_statemachineCfg;} }
		#endregion

		#region Statemachine ( Nomber del method ) 
		public string Statemachine { get {return m_statemachine;} }
		#endregion

		#region RulemachineConfig ( definicion de L R W )
		public string RulemachineConfig { get {return m_rulemachineCfg;} }
		#endregion

		#region Rulemachine ( Nomber del method ) 
		public string Rulemachine { get {return m_rulemachine;} }
		#endregion

		#region FieldNames ( TRANSLATE KEY )
		public IDictionary FieldNames { get {return m_fieldNames;} }
		#endregion

		#region ViewNames ( TRANSLATE KEY )
		public IDictionary ViewNames { get {return m_viewNames;} }
		#endregion

		#region ListReferences ( TRANSLATE KEY )
		public IDictionary ListReferences { get {return m_listReferences;} }
		#endregion

		#endregion		
	}
	#endregion
}
