/*
 * Sends mail through SharePoint's SPUtility.SendEmail on the current web, splitting long recipient
 * lists into batches of at most MaxRecipientPerMail addresses. The public Send accepts only
 * ISimpleMessageObject, hands it to the private Send, and turns any thrown exception into a logged
 * Fatal result. The private Send joins addresses with commas and reports Error when any SendEmail
 * call returns false.
 */
using System;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint;
using System.Text;
using System.Security.Principal;
using System.Net.Mail;
using System.Configuration.Provider;
using System.Collections.Specialized;
using System.Web.UI;

using BrineRia.Common.Logging;



namespace BrineRia.SharePointExtensions.Mail
{
    public sealed class SharePointMailProvider : MailProvider
    {

        private static readonly ILog s_log = LogFactory.GetLogger(typeof(SharePointMailProvider));

        public SharePointMailProvider()
        {
        }

        internal SharePointMailProvider(string name)
        {
            Initialize(name, new NameValueCollection());
        }

        internal SharePointMailProvider(string name, NameValueCollection config)
        {
            // A null config is replaced by an empty collection, so Initialize always receives a
            // collection.
            Initialize(name, config ?? new NameValueCollection());
        }

        public override bool SupportsRequirement(SenderRequirement requirement)
        {
            return base.SupportsRequirement(requirement);
        }

        /// <summary>
        /// Sends the specified simple message object.
        /// </summary>
        /// <param name="messageObject">The mail to send.</param>
        private MessageResult Send(ISimpleMessageObject messageObject)
        {
            MessageResult result = new MessageResult(MessageResult.Level.Done);
            var htmlEncode = false;
            if (messageObject is BaseMessageObject)
            {
                // The body is HTML-encoded only when a BaseMessageObject says it is plain text;
                // other message types are sent with no encoding.
                htmlEncode = !(((BaseMessageObject)messageObject).IsBodyHtml);
            }

            var to = messageObject.To;

            // When all recipients fit in one batch, a single mail goes to every address.
            if (to.Count <= MaxRecipientPerMail)
            {
                var stringBuilder = new StringBuilder();
                foreach (var aw in to)
                {
                    if (stringBuilder.Length > 0)
                    {
                        stringBuilder.Append(",");
                    }
                    stringBuilder.Append(aw);
                }

                var web = SharePointContext.GetCurrentWeb(true);
                if (!SPUtility.SendEmail(web, false, htmlEncode, stringBuilder.ToString(), messageObject.Subject, messageObject.Body))
                {
                    // The result starts as Done and changes only when a send fails.
                    result = new MessageResult(MessageResult.Level.Error, "SharePoint did not send the mail");
                }
            }


            else
            {

                var stringBuilder = new StringBuilder();
                var web = SharePointContext.GetCurrentWeb(true);
                var i = 0;
                var j = 0;
                foreach (var aw in to)
                {
                    if (i > 0)
                    {
                        stringBuilder.Append(",");
                    }
                    stringBuilder.Append(aw);
                    i++;
                    // A batch is flushed when it is full or when the last recipient is reached.
                    // With a limit of 50 and 120 recipients, batches flush at j=0 and j=1 with 50
                    // each, then at j=2 once i=20, because 2*50+20 equals 120, so three mails are
                    // sent.
                    if (i >= MaxRecipientPerMail || j * MaxRecipientPerMail + i == to.Count)
                    {
                        if (!SPUtility.SendEmail(web, false, htmlEncode, stringBuilder.ToString(), messageObject.Subject, messageObject.Body))
                        {
                            // A failed batch does not stop later batches, and a later success does
                            // not clear the Error.
                            result = new MessageResult(MessageResult.Level.Error, "SharePoint did not send the mail");
                        }
                        j++;
                        // Resetting the counter and builder starts the next batch empty.
                        i = 0;
                        stringBuilder = new StringBuilder();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Sends the specified mail object .
        /// </summary>
        /// <param name="messageObject">The mail object to be send.</param>
        public override MessageResult Send(IMessageObject messageObject)
        {
			if (!(messageObject is ISimpleMessageObject))
			{
				throw new NotSupportedException(string.Format(@"SharePoint sender only supports SimpleMessageObject not {0}", messageObject.GetType().FullName));
			}

			MessageResult result = null;
			try
			{
                result = Send((ISimpleMessageObject)messageObject);
            }
			catch (Exception ex)
			{
                if (s_log.IsErrorEnabled)
                {
                    s_log.Error("Failed to send message", ex);
                }
                // Exceptions from the private Send, including those from SharePoint, are reported
                // as Fatal with the exception's message rather than rethrown.
                result = new MessageResult(MessageResult.Level.Fatal, ex.Message);
			}
			return result;
        }
    }
}
