/*
 * Wraps a ready MailMessage so it can be sent through the mail service; CreateMessage hands back
 * the wrapped instance itself rather than building a new one.
 */
using System.Net.Mail;

namespace BrineRia.SharePointExtensions.Mail
{
    /// <summary>
    /// Represents a mailmessage object that is based on a regular MailMessage.
    /// </summary>
    public sealed class MailMessageObject : BaseMessageObject, ISmtpMessageCreator
    {
        MailMessage message;

        public MailMessageObject(MailMessage message)
        {
            this.message = message;
        }

        public override SenderRequirement Requires
        {
            get
            {
                // Always demands MIME formats and attachments, whatever the wrapped message
                // contains.
                return base.Requires | SenderRequirement.MimeFormats | SenderRequirement.Attachments;
            }
            set { base.Requires = value; }
        }

        public override MailMessage CreateMessage()
        {
            return message;
        }
    }
}
