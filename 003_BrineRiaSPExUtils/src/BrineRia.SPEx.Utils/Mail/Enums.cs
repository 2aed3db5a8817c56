using System;

namespace BrineRia.SharePointExtensions.Mail{
	/// <summary>
	/// SenderRequirement
	/// </summary>
	[Flags]
	public enum SenderRequirement {
		None,
		From,
		Html,
		Attachments,
		MimeFormats,
		Bcc,
		Cc
	}

	/// <summary>
	/// RecipientType
	/// </summary>
	public enum RecipientType {
		To,
		Cc,
		Bcc
	}
	
	/// <summary>
	/// MailFormat
	/// </summary>
	public enum MailFormat {
		Text,
		Html
	}

}
