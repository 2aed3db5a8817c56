/*
 * Builds a System.Net.Mail MailMessage for sending over SMTP.
 */
using System.Net.Mail;

namespace BrineRia.SharePointExtensions.Mail {
	/// <summary>
	/// ISmtpMessageCreator
	/// </summary>
	public interface ISmtpMessageCreator {
		
		MailMessage CreateMessage();
		
	}

}
