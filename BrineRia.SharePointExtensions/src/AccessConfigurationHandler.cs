using System.Xml;
using System.Configuration;

namespace BrineRia.SharePointExtensions
{
	#region Class AccessConfigurationHandler
	/// <summary>
	/// Handles access configurations
	/// </summary>
	public class AccessConfigurationHandler : IConfigurationSectionHandler
	{
		#region IConfigurationSectionHandler Members

		/// <summary>
		/// <i>Create</i>
		/// <para>Creates the access configuration.</para>
		/// </summary>
		/// <param name="parent">Parent configuration section</param>
		/// <param name="context">Context for interpretation</param>
		/// <param name="node">Configuration section to interpret</param>
		/// <returns>SharePoint Access configuration.</returns>
		/// <remarks>
		/// Input Xml section is expected to be of the form <code> <AccessConfiguration> </code>.
		/// <para/>
		/// </remarks>
		public virtual object Create(object parent, object context, XmlNode node)
		{
			AccessConfiguration cfg = new AccessConfiguration((AccessConfiguration)parent);
			// Only attributes present on this section node are read, and each one goes through
			// ConfigurationSupport.Decrypt, so the section must hold values in the form Decrypt
			// expects.
			cfg.LoadValuesFromConfigurationXml(node);
			
			return cfg;
		}
		
		#endregion
	}
	#endregion
}
