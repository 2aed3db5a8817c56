using System;
using System.Xml;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions
{
	/// <summary>
	/// Represents infrastructure configuration
	/// <para>AccessConfiguration</para>
	/// <para>Working credentials configuration</para>
	/// </summary>
	/// <example>
	/// <b>General description.</b>
	/// <para>
	///		SharePoint Extensions Framework provides possibility to run application under different access privileges.
	///		Assume that the source of information you need to access is not available to Sharepoint process
	///		user and you need to use custom user credentials. SPEx provides possibility to configure
	///		user account rather then hard code it. Access configuration works for source controllers (lists,
	///		databases, files, etc.) and for SOAP web services.
	/// </para>
	/// <remarks>
	///		<b>Access configuration </b>
	///		<para>
	///			Access configuration can be defined in plaintext in web.config (SharePoint 2003 only) inside SPExUserCfg section. 
	///			This section can be applied for web site or for whole web application (see <a href="http://support.microsoft.com/kb/891794/">How to configure their own credentials on a SharePoint website</a>)
	///			or retrieved from decrypted SharePoint var
	///			<code>
	///				<configSections>	
	///					<section name="SPExUserCfg" type="BrineRia.SharePointExtensions.AccessConfigurationHandler,BrineRia.SPEx.Utils" />
	///				</configSections>
	///				
	///				<SPExUserCfg user="myDomain/myAccount" password="pass"/>
	///			</code>
	///			SPEx uses configuration parameters of <i>SPEx-user</i> section:
	///			<list type="bullet">
	///				<item><i>user</i> - user name in <code>domain\user</code> or just <code>user</code> form.</item>
	///				<item><i>password</i> - user account <code>password</code>.</item>
	///			</list>
	///		</para>
	///		<para>
	///			Access configuration can be defined using a configuration section handler. Inside it can fetch values from any configured source, 
	///			like Shared Services XmlProvider and retrieve them using SecureConfigurationUtility to decrypt the sensible values.
	///		</para>
	///		<code>
	///		<configSections>	
	///			<section name="SPExUserCfg" type="My.CustomAccessConfigurationHandler,My.SharePointExtensions" />
	///		</configSections>
	///			
	///		<SPExUserCfg user="myDomain/myAccount" password="pass"/>
	///		</code>
	///		<para>
	///			SPEx uses configuration parameters of <i>SPEx-user</i> section:	
	///			<list type="bullet">
	///				<item><i>user</i> - user name in <code>domain\user</code> or just <code>user</code> form.</item>
	///				<item><i>password</i> - user account <code>password</code>.</item>
	///			</list>
	///			For an example see <a href="../BrineRiaExample2003/Config/web.config">web.config</a> example.
	///		</para>
	/// </remarks>
	/// </example>
	public sealed class AccessConfiguration
	{
		// configuration data
		private string m_user = null;
		private string m_password = null;
		private string m_domain = null;
		private string m_type = null;

		// XML Format permited
		private const string AttrUser = "user";
		/// <summary>
		/// XML attribute names are case-sensitive, so GetNamedItem reads "user" but not "User".
		/// </summary>
		private const string AttrPassword = "password";
		private const string AttrDomain = "domain";
		private const string AttrType = "type";

		#region Constructors
		/// <summary>
		/// Internal constructor... used it's derived only
		/// </summary>
		internal AccessConfiguration() {
			// empty
		}
		#endregion
	
		#region NORMAL CREATION METHODS
		/// <summary>
		/// Create configured user 
		/// </summary>
		/// <param name="user">System account user name</param>
		/// <param name="password">System accountuser password</param>
		/// <param name="domain">System account user domain name if necessary</param>
		/// <returns>The new configuration</returns>
		public static AccessConfiguration Create(string user, string password, string domain)
		{
			AccessConfiguration cfg = new AccessConfiguration(null);
			cfg.m_user = user;
			cfg.m_password = password;
			cfg.m_domain = domain;
			return cfg;
		}

		/// <summary>
		/// Creates basic credentials
		/// </summary>
		/// <param name="user">user account</param>
		/// <param name="password">account password</param>
		/// <returns>the new configuration</returns>
		internal static AccessConfiguration CreateBasic(string user, string password)
		{
			// When user is null the password is dropped as well, so every field stays null.
			AccessConfiguration cfg = new AccessConfiguration(null);
			if (user != null) {
				cfg.m_user = user;
				cfg.m_password = password;
			}
			return cfg;
		}	

		/// <summary>
		/// Creates Windows credentials
		/// </summary>
		/// <param name="userDomain"><code>domain\user</code></param>
		/// <param name="password">the user password</param>
		/// <remarks>
		///		the given user domain is parsed in a user and 
		///		a domain part (thus yeilding credentials that
		///		can be typecast in NetworkCredentials)
		/// </remarks>
		/// <returns>the new configuration</returns>
		internal static AccessConfiguration CreateWindows(string userDomain, string password)
		{
			AccessConfiguration cfg = new AccessConfiguration(null);
			if (userDomain != null) {
				// The name is split only when the backslash is neither first nor last. For
				// example, "CORP\svc" gives domain "CORP" and user "svc", while "\svc" or "CORP\"
				// is kept whole as the user with no domain.
				int i = userDomain.IndexOf('\\');
				if (i>0 && i < userDomain.Length-1){
					cfg.m_user = userDomain.Substring(i+1);
					cfg.m_password = password;
					cfg.m_domain = userDomain.Substring(0, i);
				} else {
					cfg.m_user = userDomain;
					cfg.m_password = password;
				}
			}
			return cfg;
		}

		/// <summary>
		/// Create configured user from a Xml configuration node
		/// </summary>
		/// <param name="node">xml configuration node to read from</param>
		/// <returns>The new configuration</returns>
		public static AccessConfiguration CreateFromXml(XmlNode node)
		{
			// Every attribute found is passed through ConfigurationSupport.Decrypt. Attributes
			// missing from the node leave their fields null.
			AccessConfiguration cfg = new AccessConfiguration(null);
			cfg.LoadValuesFromConfigurationXml(node);
			return cfg;
		}

		/// <summary>
		/// Creates access configuration from a xml configuration string
		/// </summary>
		/// <param name="xml">access configuration of form <AccessConfiguration user="<user>" password="<password>"/></param>
		/// <returns>The new configuration, or null if xml is empty</returns>
		internal static AccessConfiguration CreateFromXml(string xml) 
		{
			// Null or empty input returns null rather than an empty configuration. Malformed XML
			// throws from LoadXml.
			if (xml==null || xml.Length==0) return null;

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);		
			return CreateFromXml(doc.DocumentElement);
		}
		#endregion

		/// <summary>
		/// internal constructor for inheritance.
		/// </summary>
		/// <param name="parent">The header configuration node to inherit from</param>
		internal AccessConfiguration(AccessConfiguration parent) {
			// empty
			}

		#region LOAD
		/// <summary>
		/// Loads configuration from a configuration node.
		/// </summary>
		/// <param name="node">
		/// The configuration node like 
		/// <code>
		/// <AccessConfiguration user="<user>" password="<password>"/> 
		/// </code>
		/// </param>
		internal void LoadValuesFromConfigurationXml(XmlNode node) {
			// Get the attributes
			XmlAttributeCollection attributeCollection = node.Attributes;
			
			// Get the user
			FillAttributeValue(attributeCollection, AttrUser, ref m_user);
			
			// Get the Domain
			FillAttributeValue(attributeCollection, AttrDomain, ref m_domain);
			
			// Get the password (after getting the user/domain)
			FillAttributeValue(attributeCollection, AttrPassword, ref m_password);

			// Get the access type (windows, none, none/basic
			FillAttributeValue(attributeCollection, AttrType, ref m_type);
		}
		#endregion // LOAD
		
		#region PUBLIC METHODS
		/// <summary>
		/// Full user name in <code><b>domain\user</b></code> format
		/// </summary>
		public string FullUser {
			get {			
				// Add the domain (if we have one)
				string tempUser = m_user;
				// An empty domain counts as no domain. For example, domain "CORP" and user "svc"
				// give "CORP\svc", and a null user with domain "CORP" gives "CORP\".
				if (m_domain != null && m_domain.Length > 0) {
					tempUser = m_domain + "\\" + tempUser;
				}
				return tempUser;
			}
		}

		/// <summary>
		/// Gets the user name
		/// </summary>
		public string User {
			get { return m_user;}
		}

		/// <summary>
		/// Gets the user password
		/// </summary>
		public string Password {
			get { return m_password; }
		}

		/// <summary>
		/// Gets the user domain
		/// </summary>
		public string Domain {
			get { return m_domain; }
		}

		/// <summary>
		/// Gets the credentials type
		/// </summary>
		public string Type {
			get { return m_type; }
		}

		/// <summary>
		/// Assess all informnation about user configuration
		/// </summary>
		/// <returns>FUll ustring representation of configuration</returns>
		public override string ToString() {
			// The asterisk only marks that a password is set. The password text is never part of
			// the result.
			if (m_password != null)
				return FullUser + "*";
			else
				return FullUser;
		}
		#endregion // PUBLIC METHODS
		#region PRIVATE METHODS
		/// <summary>
		/// Fill the output attribute value
		/// </summary>
		/// <param name="attributeCollection">Xml attribute collection</param>
		/// <param name="attrName">attribute name</param>
		/// <param name="outvalue">oit value</param>
		private static void FillAttributeValue(XmlAttributeCollection attributeCollection, string attrName, ref string outvalue)
		{
			// Gets the Xml attribute
			XmlAttribute attrValue = (XmlAttribute)attributeCollection.GetNamedItem(attrName);
			// if exists -> set the configured value
			if (attrValue != null){
				// Decrypt value and copy the value
				outvalue = ConfigurationSupport.Decrypt(attrValue.Value);
			}
		}
		#endregion // PRIVATE METHODS
		#region VARIABLES DECLARATION
		// a logger
		private static readonly ILog s_log = LogFactory.GetLogger(typeof(AccessConfiguration));
		#endregion // VARIABLES DECLARATION
	}
}
