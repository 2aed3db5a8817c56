/*
 * Defines two internal string constants for the mail code: a configuration section path and a name
 * prefix.
 */
namespace BrineRia.SharePointExtensions.Mail
{
	/// <summary></summary>
	internal class Constants
	{
		internal const string MailServiceConfigSection = "BrineRia.MailService/Configuration";
		
		internal const string MailServicePropertyPrefix = "BrineRia.Spex.Mail.";
	}
}
