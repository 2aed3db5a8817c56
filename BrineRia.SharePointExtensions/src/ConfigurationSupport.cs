using System;
using System.Xml;
using System.Collections;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using BrineRia.Common.Logging;
using BrineRia.Common.Security;
using BrineRia.Common.Utils;

namespace BrineRia.SharePointExtensions
{
	/// <summary>
	/// Support clase for accesing paramaters from the configuration management.
	/// </summary>
	internal sealed class ConfigurationSupport
	{

		#region Read configuration
		// Summary:
		//		Decrypts the given text string
		// Parameters:
		//		- text (IN):some text to decrypt
		// Return:the text decrypted
		// Remarks:
		//		there is a list of known decryption engines:<code>
		//		
		//		registry 
		//			a value is read from a registry key
		//
		//		dataprotect
		//			a value is decoded using the user security profile
		//
		//		dpmachine
		//			a value is decode usding the machine's security profile
		//
		//		dpuser
		//			a value is decoded using the user's security profile
		//
		//		crypt
		//			a value is decoded using a symetric algorithm with 
		//			the algorith KEY
		//
		//		farm
		//			a value is decoded using a symetric algorithm with 
		//			the local farm id.
		// </code><p>
		//		The given text can have the form <code><code>method:text</code></code>.
		//		In such case the method specifies the engine to use, and
		//		the text part the actual text to decrypt.
		//		Notice that <code>method:</code> is optional.
		// </p>
		/// <summary>
		/// Decrypts the given text string
		/// </summary>
		/// <param name="text">some text to decrypt</param>
		/// <returns>the text decrypted</returns>
		/// <remarks>
		/// <para>
		/// There is a list of known decryption engines:<code>
		///	registry 
		///		a value is read from a registry key
		///
		///	dataprotect
		///		a value is decoded using the user security profile
		///
		///	dpmachine
		///		a value is decode usding the machine's security profile
		///
		///	dpuser
		///		a value is decoded using the user's security profile
		///
		///	crypt
		///		a value is decoded using a symetric algorithm with 
		///		the algorith KEY
		///
		///	farm
		///		a value is decoded using a symetric algorithm with 
		///		the local farm id.
		/// </code></para>
		/// <p>
		/// The given text can have the form <code><code>method:text</code></code>.
		/// In such case the method specifies the engine to use, and
		/// the text part the actual text to decrypt.
		/// Notice that <code>method:</code> is optional.
		/// </p>
		/// </remarks>
		public static string Decrypt(string text)
		{
			// Null and empty both give null. The two-argument overload instead returns the suffix
			// for an unknown method.
			if (text==null || text.Length==0) return null;

			// Lecture des données cryptées
			int pos = text.IndexOf(":");
			// Only a colon after at least one character yields a method. ":abc" gives prefix ""
			// and suffix "abc", so a leading colon is dropped. "abc" with no colon is passed whole
			// as the suffix.
			string prefix = (pos>0) ? text.Substring(0, pos) : string.Empty;
			string suffix = (pos>=0) ?  text.Substring(pos+1) : text;
			return Decrypt(prefix, suffix);
		}

		// Summary:
		//		Decrypt with the given method
		// Parameters:
		//		- prefix (IN):the method to decrypt
		//		- suffix (IN):the content
		// Return:the decrypted string
		/// <summary>
		/// Decrypt with the given method
		/// </summary>
		/// <param name="prefix">the method to decrypt</param>
		/// <param name="suffix">the content</param>
		/// <returns>the decrypted string</returns>
		public static string Decrypt(string prefix, string suffix)
		{
			string result = string.Empty;
			// Décryptage suivant la méthode sélectionnée	
			switch (prefix) {
				case "registry":
					result = DecryptRegistry(suffix);
					break;
				// "dataprotect" is an alias of the machine store, so values written with that
				// prefix still read.
				case "dataprotect": // backward compatability
				case "dpmachine":
					result = DecryptDataProtect(suffix, DataProtector.Store.MachineStore);
					break;
				case "dpuser":
					result = DecryptDataProtect(suffix, DataProtector.Store.UserStore);
					break;
				case "crypt":
					result = DecryptSymmetric(suffix);
					break;
				case "farm":
					result = DecryptFarm(suffix);
					break;
				default:
					// Unknown methods are not errors. The text is rebuilt as prefix + ":" +
					// suffix, so plain values that contain a colon pass through intact.
					result = (prefix != null && prefix.Length > 0) ? prefix + ":" + suffix : suffix;
					break;
			}
		return result;
		}


		// Summary:
		//		Decrypts a string	
		/// <summary>
		/// Decrypts a string	
		/// </summary>
		/// <param name="text">the text to decrypt</param>
		/// <returns>the decrypted text, or null if text is empty</returns>
		internal static string Decrypt2(string text)
		{
			if (text==null || text.Length<1) return null;

			// Only "farm:" is handled here with the farm id key. Every other form, prefixed or
			// not, means whatever SecureConfigurationUtility makes of it.
			if (text.StartsWith("farm:"))
				return DecryptFarm(text.Substring(5));

			return SecureConfigurationUtility.Decrypt(text);
		}

		// Summary:
		//		Encrypts a string with the given algorithm	
		// Parameters:
		//		- method (IN):See <see cref="BrineRia.Common.Security.SecureConfigurationUtility"/>
		/// <summary>
		/// Encrypts a string with the given algorithm	
		/// </summary>
		/// <param name="method">See <see cref="BrineRia.Common.Security.SecureConfigurationUtility"/></param>
		/// <param name="text">the text to encrypt</param>
		/// <returns>the encrypted text</returns>
		internal static string Encrypt2(string method, string text)
		{
			// No method means no encryption: the text is returned as given.
			if (method==null || method.Length==0) 
				return text; 
			// Decrypt and Decrypt2 both look for the "farm:" prefix, so this result reads back
			// through either. Because the key is the farm id, it only decrypts within the same
			// farm.
			if (method=="farm")
				// Encrypt with farm internal SPEx encyption system (internal farm id as key)
				return "farm:"+EncryptFarm(text);

			return SecureConfigurationUtility.Encrypt(text, method);
		}

		#region READ _ SUPPORT METHODS
		// Summary:
		//		Lecture d'une clé de la base de registre
		// Remarks:
		//		Exemple : "System\CurrentControlSet\Services\BBDp\Config,BBDpPassword" 
		//		appel Registry.LocalMachine puis sous-clé "System\CurrentControlSet\Services\BBDp\Config," enfin ,BBDpPassword:encrytion value
		/// <summary>
		/// Lecture d'une clé de la base de registre
		/// </summary>
		/// <param name="text">registry key path and value name, separated by a comma</param>
		/// <returns>the decrypted registry value</returns>
		private static string DecryptRegistry(string text)
		{
			string result = string.Empty;
			try {
				// On slice la chaine d'entrée pour obtenir . Séparateur :  ","
				string[] cols = text.Split(",".ToCharArray(), 2);
				string strKey = cols[0];
				string config = cols[1];
				// Representation registre :  on fait appel sous-clé Registry.LocalMachine
				using (Microsoft.Win32.RegistryKey objKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(strKey, false)) {
					// On lit la valeur de la clé
					string value = (string)objKey.GetValue(config);
					// The stored value goes back through Decrypt, so it may carry its own method
					// prefix such as "dpmachine:". A value without one is returned as stored.
					result = Decrypt(value);
				}
			} catch (Exception x) {
				// Only the key path is logged. The exception is rethrown, so callers see the
				// failure rather than an empty result.
				s_log.Warn("Could not Read registry key '" + text + "'.", x);
				throw;
			}
			
			return result;
		}
		
		// Summary:
		//		Decrypt a string
		/// <summary>
		/// Decrypt a string
		/// </summary>
		/// <param name="text">base64 encoded protected data</param>
		/// <param name="store">the data protection store</param>
		/// <returns>the decrypted text</returns>
		private static string DecryptDataProtect(string text, DataProtector.Store store)
		{
			DataProtector prot = new DataProtector(store);
			string result = string.Empty;
			// The input must be Base64, or FormatException is thrown. The decrypted bytes are read
			// as ASCII, so the value must have been protected as ASCII bytes.
			byte[] inputBytes = Convert.FromBase64String(text);
			result = System.Text.Encoding.ASCII.GetString(prot.Decrypt(inputBytes, null));
			return result;
		}

		// Summary:
		//		Decrypt a string
		/// <summary>
		/// Decrypt a string
		/// </summary>
		/// <param name="text">the text to decrypt</param>
		/// <returns>the decrypted text</returns>
		private static string DecryptSymmetric(string text)
		{
			string result = string.Empty;
			// Algo socomic pour lequel il faut la KEY
			SymmetricEncryptionHelper encHelper = new SymmetricEncryptionHelper();            
			// Unlike "farm", this key does not depend on the farm.
			result = encHelper.DecryptData(SymmetricEncryptionHelper.CryptKey, text);
			return result;
		}

		// Summary:
		//		Decryptage d'une clé
		/// <summary>
		/// Decryptage d'une clé SPEx
		/// </summary>
		/// <param name="text">the text to decrypt</param>
		/// <returns>the decrypted text</returns>
		private static string DecryptFarm(string text)
		{
			string result = string.Empty;
			// Algo socomic pour lequel il faut la KEY
			SymmetricEncryptionHelper encHelper = new SymmetricEncryptionHelper();            
			// The key is the local farm id, so values encrypted on one farm fail to decrypt on
			// another.
			result = encHelper.DecryptData(GetFarmCryptKey(), text);
			return result;
		}

		// Summary:
		//		Encrypt a value
		/// <summary>
		/// Cryptage d'une clé SPEx Symmetric
		/// </summary>
		/// <param name="text">the text to encrypt</param>
		/// <returns>the encrypted text</returns>
		private static string EncryptFarm(string text)
		{
			string result = string.Empty;
			// Algo socomic pour lequel il faut la KEY
			SymmetricEncryptionHelper encHelper = new SymmetricEncryptionHelper();            
			result = encHelper.EncryptData(GetFarmCryptKey(), text);
			return result;
		}
		#endregion

		#endregion

		/// <summary>
		/// Gets the configured value.
		/// </summary>
		/// <param name="attributeCollection">Xml attribute collection</param>
		/// <param name="config">The configuration</param>
		/// <param name="attrName">the attribut name to find</param>
		/// <returns>The attribute value as a string</returns>
		internal static string GetConfigValue(XmlAttributeCollection attributeCollection, IDictionary config, string attrName)
		{
			return GetConfigValue(attributeCollection, config, attrName, null);
		}

		/// <summary>
		/// Gets the configured value (with default value).
		/// </summary>
		/// <param name="attributeCollection">Xml attribute collection</param>
		/// <param name="config">The configuration</param>
		/// <param name="attrName">the attribut name to find</param>
		/// <param name="defValue">Default value, if not found</param>
		/// <returns>The configuration value</returns>
		internal static Int32 GetConfigValue(XmlAttributeCollection attributeCollection, IDictionary config, string attrName, Int32 defValue)
		{
			// An empty or missing value yields defValue. Non-numeric text makes Int32.Parse throw
			// FormatException instead of falling back.
			string strValue = GetConfigValue(attributeCollection, config, attrName, null);
			if (!string.IsNullOrEmpty(strValue))
				return Int32.Parse(strValue);
			return defValue;
		}

		/// <summary>
		/// Gets the configured value (with default value).
		/// </summary>
		/// <param name="attributeCollection">Xml attribute collection</param>
		/// <param name="config">The configuration</param>
		/// <param name="attrName">the attribut name to find</param>
		/// <param name="defValue">Default value, if not found</param>
		/// <returns>The attribute value as a bool</returns>
		internal static bool GetConfigValue(XmlAttributeCollection attributeCollection, IDictionary config, string attrName, bool defValue)
		{
			// bool.Parse accepts only "true" or "false", ignoring case. "1" or "yes" throws
			// FormatException instead of falling back.
			string strValue = GetConfigValue(attributeCollection, config, attrName, null);
			if (!string.IsNullOrEmpty(strValue))
				return bool.Parse(strValue);
			return defValue;
		}

		/// <summary>
		/// Gets the configured value (with default value).
		/// </summary>
		/// <param name="attributeCollection">Xml attribute collection</param>
		/// <param name="config">The configuration</param>
		/// <param name="attrName">the attribut name to find</param>
		/// <param name="defValue">Default value, if not found</param>
		/// <returns>The attribute value as a string</returns>
		internal static string GetConfigValue(XmlAttributeCollection attributeCollection, IDictionary config, string attrName, string defValue)
		{
			string strValue = null;

			// Check in config dictionnary for the configuration value.
			if (config != null && config.Contains(attrName)) {
				object value = config[attrName];
				// A key present with a null value counts as absent and falls through to the XML
				// attribute.
				if (value != null) strValue = value.ToString();
			}
			// if value is not found in config get from Xml attribute collection
			if (strValue == null) {
				// attributeCollection must not be null whenever the dictionary gives no value.
				XmlAttribute attrValue = (XmlAttribute)attributeCollection.GetNamedItem(attrName);
				if (attrValue != null)
					strValue = Decrypt(attrValue.Value);				
			} // if
			if (strValue == null) strValue = defValue;
			return strValue;
		}
	
		#region READ _ SUPPORT METHODS
		/// <summary>
		/// Uses the id of the local farm as a key for encryption/decryption.
		/// </summary>
		/// <returns>the farm key</returns>
		private static string GetFarmCryptKey()
		{
			SPFarm farm = SPFarm.Local;
			// This throws CryptException when no local farm is available, so "farm" values cannot
			// be read or written there.
			if (farm == null) throw new CryptException("Local farm not available");
			// The "N" format gives 32 hex digits without hyphens. Changing the format changes the
			// key and leaves existing "farm:" values unreadable.
			return farm.Id.ToString("N");
		}
		#endregion // READ _ SUPPORT METHODS

		#region LOGGER
		private static ILog s_log = LogFactory.GetLogger(typeof(ConfigurationSupport));
		#endregion // LOGGER
	}
}
