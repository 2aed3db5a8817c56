/*
 * Sends a message object and reports whether a given sender requirement is supported.
 */
namespace BrineRia.SharePointExtensions.Mail {
	/// <summary>
	/// IMailSender
	/// </summary>
	public interface IMailSender {
		
		MessageResult Send(IMessageObject messageObject);
		
		bool SupportsRequirement(SenderRequirement requirement);
	}

}
