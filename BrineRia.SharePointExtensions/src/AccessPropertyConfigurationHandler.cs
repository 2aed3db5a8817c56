using System;
using System.Xml;
using System.Configuration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions
{
	/// <summary>
	/// Handles Access configurations from SharePoint property.
	/// </summary>
	/// <example> Config file sample:
	/// <code>
	/// <configSections>
	///     <section name="SPExUserCfg" type="BrineRia.SharePointExtensions.AccessPropertyConfigurationSectionHandler, BrineRia.SPEx.Utils" />
	/// </configSections>
	/// 
	/// <SPExUserCfg encryption="false" userDefault="myAccount" passwordDefault="pass" domainDefault="MyDomain"/>
	/// </code>
	/// </example>
	public sealed class AccessPropertyConfigurationSectionHandler : IConfigurationSectionHandler
	{
		//
		// IConfigurationSectionHandler Members
		//

		#region Check & Create Configuration
		/// <summary>
		/// Create the configuration handler (for Sharepoint 2003)
		/// </summary>
		/// <param name="parent">Represents the parent handler for the element being
		///     processed.</param>
		/// <param name="context">Context</param>
		/// <param name="node">Represents the element that the configuration section wants to process</param>
		/// <returns>SharefPoint Access configuration.</returns>
		public object Create(object parent, object context, XmlNode node)
		{
			// A null node returns null, so the configuration system hands callers no configuration
			// for this section.
			AccessConfiguration cfg = null;
			if (node != null)
				{
				SPFarm farm = SPFarm.Local; // Local farm
				// Outside a SharePoint request there is no SPContext, webApp is null, and only
				// farm properties and the default attributes are consulted.
				SPWebApplication webApp = GetWebApplication(); // Current web application
				// get the attributes						
				XmlAttributeCollection attributeCollection = node.Attributes;
				// Encryption is on when the attribute is absent. See the boolean overload for how
				// other values are read.
				bool encryption = GetAttributeValue(attributeCollection, "encryption", true);
				// gets the values
				cfg = AccessConfiguration.Create(
					GetConfigValue(attributeCollection, "user", "userDefault", farm, webApp, encryption), 
					GetConfigValue(attributeCollection, "password", "passwordDefault", farm, webApp, encryption), 
					GetConfigValue(attributeCollection, "domain", "domainDefault", farm, webApp, encryption));
				}
			return cfg;
		}
		#endregion 

		/// <summary>
		/// Get the configured value... according this hierarchy :
		/// <list type="initem">
		///		<item>The value of the attribute <paramref name="attrProperty"/> names a property, 
		///		which is looked up in the web application and then in the farm.
		/// 	</item>
		///		<item>If not found, the value of the attribute <paramref name="attrDefault"/> is taken, if exists.
		///		</item>
		///		<item>Then decrypt it, if requested.
		///		</item>
		/// </list>
		/// </summary>
		/// <param name="attributeCollection">The Xml attribute collection</param>
		/// <param name="attrProperty">The attribut property name in the configuration file</param>
		/// <param name="attrDefault">The attribute property default name in the configuration file</param>
		/// <param name="farm">Current farm</param>
		/// <param name="webapp">Current web application</param>
		/// <param name="encryption">About if need decrypt the parameter.</param>
		/// <returns>The configured value</returns>
		private static string GetConfigValue(XmlAttributeCollection attributeCollection, string attrProperty, string attrDefault, 
			SPFarm farm, SPWebApplication webapp, bool encryption)
			{			

			// The "user", "password" and "domain" attributes hold property bag names, not values.
			// Only the *Default attributes hold literal values.
			string configValue = null;
			// Gets the Xml attribute
			XmlAttribute attrValue = (XmlAttribute)attributeCollection.GetNamedItem(attrProperty);
			// if exists -> set the configured value
			if (attrValue != null){
				configValue = GetProperty(farm, webapp, attrValue.Value);
			} // if
			// The default is used only when no property was found. An empty property string counts
			// as found.
			if (configValue == null && attrDefault != null && attrDefault.Length>0){
				// Gets the Xml attribute
				XmlAttribute attrDefValue = (XmlAttribute)attributeCollection.GetNamedItem(attrDefault);
				// if exists -> set the configured value
				if (attrDefValue != null){
					configValue = attrDefValue.Value;
				} // if
			} // if

			// Decryption applies to property values and default values alike, so with encryption
			// on, the defaults must also be stored encrypted.
			if (configValue != null && encryption){
				configValue = ConfigurationSupport.Decrypt2(configValue);
				}
			
			return configValue;
			
		}

        /// <summary>
        /// Gets the Property value from farm or web application
        /// </summary>
        /// <param name="farm">The local farm</param>
		/// <param name="webapp">The current web application</param>
		/// <param name="propertyName">the name of the property to fetch</param>
		/// <returns>The Property Value</returns>
		private static string GetProperty(SPFarm farm, SPWebApplication webapp, string propertyName)
		{
			// A web application entry wins over a farm entry with the same name. Non-string
			// property values are treated as absent.
			string configValue = null;
			
			// Look in the web application if there is any
			if (webapp != null)
				configValue = webapp.Properties[propertyName] as string;
			
			// If not found -> Look in the farm
			if (configValue == null && farm != null)
				configValue = farm.Properties[propertyName] as string;

			return configValue;
		}

		/// <summary>
		/// Gets the attribute value
		/// </summary>
		/// <param name="attributeCollection">the Xml attribute collection</param>
		/// <param name="attrName">The attribut name</param>
		/// <returns>The attribute value as a string</returns>
		private static string GetAttributeValue(XmlAttributeCollection attributeCollection, string attrName)
		{
			return GetAttributeValue(attributeCollection, attrName, (string)null);
		}

		/// <summary>
		/// Gets the attribute value (with default value)
		/// </summary>
		/// <param name="attributeCollection">the Xml attribute collection</param>
		/// <param name="attrName">The attribut name</param>
		/// <param name="defValue">Default value</param>
		/// <returns>The attribute value as a boolean</returns>
		private static bool GetAttributeValue(XmlAttributeCollection attributeCollection, string attrName, bool defValue)
		{
			// Boolean.TryParse accepts "true" and "false" in any case. Any other non-empty text
			// counts as true and an empty value as false, so "yes" or "0" give true and "" gives
			// false.
			bool attribValue = defValue;
			// Gets the Xml attribute
			XmlAttribute attrValue = (XmlAttribute)attributeCollection.GetNamedItem(attrName);
			// if exists
			if (attrValue != null){
				// convert to bool
				if (!Boolean.TryParse(attrValue.Value, out attribValue))
					attribValue = (attrValue.Value != null && attrValue.Value != "");
			}
			return attribValue;
		}

		/// <summary>
		/// Gets the attribute value (with default value)
		/// </summary>
		/// <param name="attributeCollection">the Xml attribute collection</param>
		/// <param name="attrName">The attribut name</param>
		/// <param name="defValue">Default value</param>
		/// <returns>The attribute value as a string</returns>
		private static string GetAttributeValue(XmlAttributeCollection attributeCollection, string attrName, string defValue)
		{
			string attribValue = defValue;			
			// Gets the Xml attribute
			XmlAttribute attrValue = (XmlAttribute)attributeCollection.GetNamedItem(attrName);
			// if exists
			if (attrValue != null){
				attribValue = attrValue.Value;
			}
			return attribValue;
		}

		/// <summary>
		/// Gets the current web application
		/// </summary>
		/// <returns>The web application or null if there is no SharePoint context</returns>
		private SPWebApplication GetWebApplication()
		{
			// SPContext.Current is null outside a SharePoint request, for example in a timer job
			// or a console tool.
			SPContext context = SPContext.Current;
			if (context == null) {
				return null;
			}
			return context.Site.WebApplication;
		}

		private static readonly ILog s_log = LogFactory.GetLogger(typeof(AccessPropertyConfigurationSectionHandler));
	}
}
