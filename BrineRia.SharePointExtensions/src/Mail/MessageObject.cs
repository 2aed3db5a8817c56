using System;
using System.Net.Mail;
using BrineRia.Common;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Mail
{
	/// <summary>
	/// Requirements for the smtp agent to be able to send this message.
	/// </summary>
	[Flags]
	public enum SenderRequirement{
		/// <summary>no special requirenment</summary>
		Basic = 0,
		/// <summary>no special requirenment</summary>
		None = 0,
		/// <summary>With ValueFrom the smtp agent needs some additional permissions</summary>
		From = 1,
		/// <summary>Attachments can contain things like links to documents in SharePoint, which might be an issue if restricted</summary>
		Attachments = 2,
		/// <summary>Cc-List might be an issue if restricted</summary>
		Cc = 4,
		/// <summary>Blind-Cc-List might be an issue if restricted due to privacy rules</summary>
		Bcc = 8,
		/// <summary>Html body</summary>
		Html = 16,
		/// <summary>Alternate views and linked resources in several MIME formats</summary>
		MimeFormats = 32
	}
	
	/// <summary>
	/// A Mail abstraction object with a few general properties.
	/// Has no dependencies to .NET Framework 2.0 or SharePoint.
	/// Implementers are free to prepare messages in the Mailservice pipeline.
	/// </summary>
	public abstract class MessageObject : IMessageObject
	{
		/// <summary>
		/// Basic and None are both 0, so either means no requirement.
		/// </summary>
		private SenderRequirement m_requires = SenderRequirement.Basic;
		/// <summary>
		/// Set on the first assignment to Requires, even when the value assigned is Basic.
		/// AddRequirement and RemoveRequirement leave it unchanged.
		/// </summary>
		private bool m_requiresIsOverwritten;

		/// <summary>
		/// Defaults to SenderRequirement.Basic but can have set any other flag of the set.
		/// </summary>
		/// <remarks>
		/// Can be overwritten via the Set-Accessibility.
		/// Derived classes must check the Flag IsRequiresOverwritetn.
		/// </remarks>
		public virtual SenderRequirement Requires {
			get{ return m_requires;}
			set{
			   m_requires = value;
			   m_requiresIsOverwritten = true;
			}
		}
		
		/// <summary>True if the Get provides a filtering value.</summary>
		protected bool IsRequiresOverwritten {
			get{ return m_requiresIsOverwritten;}
		}
		
		/// <summary>
		/// Adds a basic flag to flags of Requires.
		/// </summary>
		/// <param name="req"></param>
		protected void AddRequirement(SenderRequirement req)
		{
			// For example, Cc (4) combined with Html (16) gives 20.
			m_requires |= req;
		}
		
		/// <summary></summary>
		/// <param name="req"></param>
		protected void RemoveRequirement(SenderRequirement req)
		{
			// For example, removing Cc (4) from 20 leaves Html (16).
			m_requires &= ~req;
		}
	}
	
	/// <summary>
	/// This MessageObject has all Address Fields (To,From,Cc,Bcc) setup as List.
	/// Has some helper methods for adding addresses.
	/// </summary>
	public abstract class BaseMessageObject : MessageObject, ISimpleMessageObject, ISmtpMessageCreator
	{
		private bool m_isBodyHtml;
		private string m_from;
		private string m_replyTo;
		private string m_subject;
		private string m_body;
		
		private MessageAddressCollection m_to;
		private MessageAddressCollection m_cc;
		private MessageAddressCollection m_bcc;
		private MessageAttachmentCollection m_attachments;

		/// <summary></summary>
		/// <remarks></remarks>
		protected BaseMessageObject() {}

		// Basic Info
		
		/// <summary></summary>
		/// <remarks>Implements ISimpleMessageObject declares string</remarks>
		public string From{
			get{ return m_from;}
			set{ m_from = value;}
		}
		
		/// <summary></summary>
		/// <remarks>Implements ISimpleMessageObject declares string</remarks>
		public string ReplyTo{
			get{ return m_replyTo;}
			set{ m_replyTo = value;}
		}

		/// <summary></summary>
		/// <remarks>Implements ISimpleMessageObject declares string</remarks>
		public string Subject{
			get{ return m_subject;}
			set{ m_subject = value;}
		}
		
		/// <summary></summary>
		/// <remarks>Implements ISimpleMessageObject declares string</remarks>
		public string Body{
			get{ return m_body;}
			set{ m_body = value;}
		}
		
		/// <summary></summary>
		/// <remarks>Implements ISimpleMessageObject declares string</remarks>
		public bool IsBodyHtml{
			get{ return m_isBodyHtml;}
			set{ m_isBodyHtml = value;}
		}

		System.Collections.Generic.IList<string> ISimpleMessageObject.To {
			get{
				// Null until the To getter has been read. After that, a fresh list of bare
				// addresses.
				if (m_to == null) return null;
				return m_to.ToEmailList();
			}
		}
		
		
		/// <summary></summary>
		public MessageAddressCollection To{
			get{ 
				// Merely reading To creates an empty collection. CreateMessage then no longer
				// falls back to From as the recipient.
				if (m_to == null) m_to = new MessageAddressCollection();
				return m_to;
			}
		}
		
		/// <summary></summary>
		public MessageAddressCollection Cc{
			get{ 
				if (m_cc == null) m_cc = new MessageAddressCollection();
				return m_cc;
			}
		}
		
		/// <summary></summary>
		public MessageAddressCollection Bcc{
			get{ 
				if (m_bcc == null) m_bcc = new MessageAddressCollection();
				return m_bcc;
			}
		}

		/// <summary></summary>
		public MessageAttachmentCollection Attachments{
			get{
				if (m_attachments == null) m_attachments = new MessageAttachmentCollection();
				return m_attachments;
			}
		}

		/// <summary>
		/// Inspects some values and verifies informatin is present.
		/// </summary>
		/// <remarks>
		/// Can be overwritten via the Set-Accessibility.
		/// </remarks>
		public override SenderRequirement Requires {
			get{
				SenderRequirement req = base.Requires;
				// Flags are derived from content only while Requires was never assigned. Html and
				// MimeFormats are never derived here.
				if (!IsRequiresOverwritten)
				{
					if (!string.IsNullOrEmpty(m_from)) req |= SenderRequirement.From;
					if (m_attachments != null && m_attachments.Count > 0) req |= SenderRequirement.Attachments;
					if (m_cc != null && m_cc.Count > 0) req |= SenderRequirement.Cc;
					if (m_bcc != null && m_bcc.Count > 0) req |= SenderRequirement.Bcc;
				}
				return req;
			}
			set{ base.Requires = value; }
		}
		
		/// <summary>
		/// This method must be implemented as descendants will build
		/// (e.g. Load/Replace) their content in an overloaded variant.
		/// </summary>
		/// <remarks>
		/// This is a prepared hook that will typically be called by the 
		/// MailService in the pipeline prior to sending.
		/// Here the MessageObject should prepare itself for being sent.
		/// </remarks>
		protected virtual void PrepareForSend()
		{
		}

		/// <summary>
		/// Creates a MailMessage object from the given MessageObjects.
		/// </summary>
		/// <returns>A Mail message with all set information</returns>
		/// <remarks>Implements ISmtpMessageCreator</remarks>
		public virtual MailMessage CreateMessage()
		{
			// Runs first so a derived message can fill in subject, body and recipients before they
			// are copied.
			PrepareForSend();
			
			MailMessage msg = new MailMessage();
			if (!string.IsNullOrEmpty(From)) {
				// The same address becomes both Sender and From. An unparsable From throws
				// FormatException.
				MailAddress sender = new MailAddress(From);
				msg.Sender = sender;
				msg.From = sender;
			}
			msg.Subject = Subject;
			msg.Body = Body;
			msg.IsBodyHtml = IsBodyHtml;

			if (m_to != null) {
				m_to.CopyTo(msg.To);
			}else if (m_from != null){
				// The fallback applies only when To was never read, not when it was read but left
				// empty.
				msg.To.Add(m_from);// if no receipient is given (i.e. CreateSenderCopy)
			}
			if (m_cc != null) {
				m_cc.CopyTo(msg.CC);
			}
			if (m_bcc != null) {
				m_bcc.CopyTo(msg.Bcc);
			}
			if (m_attachments != null) {
				m_attachments.CopyTo(msg.Attachments);
			}
			return msg;
		}
		
		/// <summary>
		/// Replaces tokens ('${param}') with values from the dictionary.
		/// </summary>
		/// <param name="body"></param>
		/// <param name="replacements"></param>
		/// <returns></returns>
		public static string ReplaceMessage(string body, System.Collections.IDictionary replacements)
		{
			// A null dictionary, or a null or empty body, returns the body unchanged.
			if (replacements != null) {
				if (!string.IsNullOrEmpty(body)) {
					string pattern;
					string replValue;
					foreach (object tmp in replacements.Keys) {
						// Keys must be strings and values may be null, which means empty. A key is
						// a regex pattern, so a literal token needs escaping, for example
						// \$\{name\}.
						pattern = tmp as string;
						replValue = replacements[tmp] as string;
						if (pattern == null)
							throw new ArgumentException("Missing Replacement");
						
						if (replValue == null) replValue = string.Empty;
						// pattern is used as regex
						body = System.Text.RegularExpressions.Regex.Replace(body, pattern, replValue, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
					}
				}
			}
			return body;
		}
	}
	
	/// <summary>
	/// </summary>
	public sealed class BusinessCardMessage : BaseMessageObject
	{
		/// <summary></summary>
		/// <remarks></remarks>
		protected override void PrepareForSend()
		{
			base.PrepareForSend();
		}
	}
}
