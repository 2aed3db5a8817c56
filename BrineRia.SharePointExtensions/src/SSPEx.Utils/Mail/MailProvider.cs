using System.Configuration.Provider;
using System.Net.Mail;

namespace BrineRia.SharePointExtensions.Mail
{
    /// <summary>
    /// Represents a mail provider that sends messages encapsulated in an MailMessageObject .
    /// </summary>
    public abstract partial class MailProvider : ProviderBase, IMailSender
    {
        /// <summary>
        /// Returns the name given to ProviderBase.Initialize, or null before initialization.
        /// </summary>
        public override string Name
        {
            get
            {
                return base.Name;
            }
        }

        /// <summary>
        /// Sends the specified message object .
        /// </summary>
        /// <param name="messageObject">The message object to send.</param>
        public abstract MessageResult Send(IMessageObject messageObject);
    }
}
