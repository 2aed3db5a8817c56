using System;

namespace BrineRia.SharePointExtensions.Mail{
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
		/// <summary>
		/// Default when a provider's config has no bodyformat entry.
		/// </summary>
		Text,
		Html
	}

}
