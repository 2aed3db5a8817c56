using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Net;
using System.Net.Mail;
using System.Web.UI.WebControls;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace BrineRia.SharePointExtensions.Mail
{
    /// <summary>
    /// Provider for Sending Mails via SMTP.
    /// </summary>
	public sealed class SmtpMailProvider : MailProvider
	{
		/// <summary>
		/// Zero or a negative limit disables splitting and sends one mail to everybody.
		/// </summary>
		private static readonly ILog s_log = LogFactory.GetLogger(typeof(SmtpMailProvider));

		private string _from;
		private bool _overrideFrom;
		private string _sender;
		private string _server;
		private string _smtpUser;
		private string _smtpPassword;
		private bool _usessl;

		/// <summary>
        /// Initializes a new instance of the <see cref="SmtpMailProvider"/> class
		/// </summary>
		public SmtpMailProvider()
		{
		}

		/// <summary>
        /// Initializes a new instance of the <see cref="SmtpMailProvider"/> class
		/// with the given name, using the SMTP configuration.
		/// </summary>
		/// <param name="name">The name of the provider.</param>
        internal SmtpMailProvider(string name)
		{
			// initialize the SMTP provider by providing all values
			// from the .config file
		    NameValueCollection config = MailService.GetConfiguration("SMTP");

			// initialize the provider with attributes
			// contained in the config dictionary
			Initialize(name, config);
		}

		/// <summary>
        /// Initializes a new instance of the <see cref="SmtpMailProvider"/> class
		/// with the given name and configuration.
		/// </summary>
		/// <param name="name">The name of the provider.</param>
		/// <param name="config">The config.</param>
        internal SmtpMailProvider(string name, NameValueCollection config)
		{
			// A null config becomes empty, so the server falls back to GetSmtpServer instead of
			// Initialize throwing ArgumentNullException.
			Initialize(name, config ?? new NameValueCollection());
		}

		/// <summary>
		/// Gets the send adress for emails.
		/// </summary>
		/// <value>The send adress for fmails.</value>
        internal string From
		{
			get { return _from; }
		}

		/// <summary>
		/// Gets the override from value. If set to <c>true</c> the send address
		/// will override the sender of an email.
		/// </summary>
		/// <value>The <c>true</c> if overrided, otherwise <c>false</c>.</value>
        internal bool OverrideFrom
		{
			get { return _overrideFrom; }
		}

		/// <summary>
        /// The address of the sender if different to mail sender
		/// </summary>
		/// <value>The email adress of the sender</value>
        internal string Sender
        {
            get { return _sender; }
        }

		/// <summary>
		/// Gets the Mailserver.
		/// </summary>
		/// <value>The Mailserver name.</value>
        internal string MailServer
		{
			get { return _server; }
		}

		/// <summary>
        /// Gets the mail user.
		/// </summary>
		/// <value>The user for password secured login.</value>
        internal string MailUser
		{
			get { return _smtpUser; }
		}

		/// <summary>
		/// Gets the mail password for secured login at the mailserver.
		/// </summary>
		/// <value>The password of the mail user.</value>
        internal string MailPassword
		{
			get { return _smtpPassword; }
		}

		/// <summary>
		/// Gets a value indicating whether secure mail protocol should be used.
		/// </summary>
		/// <value><c>true</c> if [secure mail]; otherwise, <c>false</c>.</value>
        internal bool SecureMail
		{
			get { return _usessl; }
		}

		/// <summary>
		/// Initializes the provider with the property values
		/// specified in the configuration file.
		/// </summary>
		/// <param name="name">The friendly name of the provider.</param>
		/// <param name="config">A collection of the name/value pairs representing the provider-specific attributes specified in the configuration for this provider.</param>
		/// <exception cref="ArgumentNullException"><paramref name="config"/> is <code>null</code>.</exception>
		/// <exception cref="ProviderException">No mail server could be determined.</exception>
        public override void Initialize(string name, NameValueCollection config)
		{
			if (s_log.IsDebugEnabled)
				s_log.Debug(string.Format("[SmtpProvider] Initializing, name '{0}'", name));

			// Check if the configurtion is null
			if (config == null)
				throw new ArgumentNullException("config");

			// Check the name, if null, use a default friendly name.
			if (String.IsNullOrEmpty(name))
				name = "SMTP Mail";

			// Check the description, if null, use a default description.
			if (String.IsNullOrEmpty(config["description"]))
			{
				// Written into the caller's collection before base.Initialize, so the base sees a
				// description.
				config.Add("description", "Sending Mails with SMTP library");
			}
			_server = config["server"];
            if (String.IsNullOrEmpty(_server))
			{
                // With no server in config, fall back to GetSmtpServer; initialization fails only
                // when that is empty too.
                _server = GetSmtpServer();
                if (String.IsNullOrEmpty(_server))
				{
					throw new ProviderException("SmtpMailSender: Empty or missing server.");
				}
			}

			if (s_log.IsDebugEnabled)
				s_log.Debug(string.Format("[SmtpProvider] Initializing, server '{0}'", _server));

			_from = config["from"];
			// Empty values become null so later checks can test for null alone; sender, user and
			// password below follow the same rule.
			if (string.IsNullOrEmpty(_from))
			{
				_from = null;
			}

			_sender = config["sender"];
			if (string.IsNullOrEmpty(_sender))
			{
				_sender = null;
			}
			else if (_sender.Equals("DEFAULT"))
			{
                _sender = GetSmtpFromAddress();
			}

			_smtpUser = config["smtpUser"];
			if (string.IsNullOrEmpty(_smtpUser))
			{
				_smtpUser = null;
			}

			_smtpPassword = config["smtpPassword"];
			if (String.IsNullOrEmpty(_smtpPassword))
			{
				_smtpPassword = null;
			}

			if (String.IsNullOrEmpty(config["usessl"]))
			{
				_usessl = false;
			}
			else
			{
				// bool.Parse accepts only "true" or "false" in any case; other text throws
				// FormatException out of Initialize.
				_usessl = bool.Parse(config["usessl"]);
			}

			// Without this key _overrideFrom keeps its default false.
			if (!String.IsNullOrEmpty(config["overrideFrom"]))
			{
				_overrideFrom = Boolean.Parse(config["overrideFrom"]);
				// Overriding without a configured from falls back to GetSmtpFromAddress, which may
				// still leave _from null.
				if (_overrideFrom && (_from == null))
				{
                    _from = GetSmtpFromAddress();
				}
			}

			base.Initialize(name, config);
		}

		/// <summary>
		/// Determines whether this instance supports the specified requirement.
		/// </summary>
		/// <param name="requirement">The requirement.</param>
		/// <returns>
		/// 	<c>true</c> if this instance supports the specified requirement; otherwise, <c>false</c>.
		/// </returns>
        public override bool SupportsRequirement(SenderRequirement requirement)
		{
			// Claims every requirement.
			return true;
		}

		/// <summary>
		/// Sends the specified email message object.
		/// </summary>
        /// <param name="messageObject">The email message information.</param>
		/// <returns></returns>
        public override MessageResult Send(IMessageObject messageObject)
		{
			MessageResult result = null;
            MailMessage msg = null;
			try
			{
				// Checked first, so an object that is both kinds builds its own message.
				if (messageObject is ISmtpMessageCreator)
				{
					msg = ((ISmtpMessageCreator) messageObject).CreateMessage();
				}
                else if (messageObject is ISimpleMessageObject)
				{
					msg = CreateMessage((ISimpleMessageObject)messageObject);
				}
                else
                {
                    throw new NotSupportedException(string.Format("Unknown message object {0} for sender", messageObject.GetType().FullName));
                }

                result = SendMessage(msg);
			}
			catch (Exception exc)
			{
				if (s_log.IsErrorEnabled)
					s_log.Error("Failed to send message", exc);
				// Every failure becomes a Fatal result, including bad addresses and unsupported
				// message types, so Send does not throw.
				result = new MessageResult(MessageResult.Level.Fatal, exc.Message);
			}
			finally
			{
                // The provider disposes the message in all cases, also one built by an
                // ISmtpMessageCreator.
                if (msg != null)
                    msg.Dispose();
			}

		    return result;
        }

        private MessageResult SendMessage(MailMessage msg)
		{
			if (s_log.IsInfoEnabled)
				s_log.Info(string.Format("Sending mail with subject '{0}' via SmtpMailSender.", msg.Subject));

			// if the sender is not set - set it a value given in the .config file
			if ((msg.From == null) || OverrideFrom)
			{
				// email address from setting (web.config/ms.config...)
				MailAddress defaultSender = null;
				if (!String.IsNullOrEmpty(From))
				{
					defaultSender = new MailAddress(From);
				}
				else
				{
					// use address from the current user
				    string addr = GetDefaultFromAddress();
					if (!String.IsNullOrEmpty(addr))
					{
						defaultSender = new MailAddress(addr);
					}
				}

				// One address serves as From, Reply-To and Sender.
				if (defaultSender != null)
				{
					msg.From = defaultSender;
					msg.ReplyTo = defaultSender;
					msg.Sender = defaultSender;
				}
				else
				{
                    // use farm from address
				    string smtpFromAddress = GetSmtpFromAddress();
					if (!string.IsNullOrEmpty(smtpFromAddress))
					{
						msg.From = new MailAddress(smtpFromAddress);
						msg.Sender = new MailAddress(smtpFromAddress);
					}

					// reply-to
                    var smtpReply = GetSmtpReplyToAddress();
					if (!string.IsNullOrEmpty(smtpReply))
					{
						msg.ReplyTo = new MailAddress(smtpReply);
					}
				}

				// A configured sender wins over whatever Sender was set above, but only inside
				// this block.
				if (Sender != null)
				{
					msg.Sender = new MailAddress(Sender);
				}
			}

			// create the SMTP client with the server address
			// given in .config file
			SmtpClient client = new SmtpClient(MailServer);

			// should we login with user/password or should we send
			// the message as anonymous user... 
			if (MailUser != null)
			{
				if (String.IsNullOrEmpty(MailUser))
				{
					client.Credentials = CredentialCache.DefaultNetworkCredentials;
				}
				else
				{
					client.Credentials = new NetworkCredential(MailUser, MailPassword);
				}
			}
			else
			{
				client.Credentials = CredentialCache.DefaultNetworkCredentials; // as UseDefaultCredentials = true, which Mono does not support
			}

			client.EnableSsl = SecureMail;
            client.DeliveryMethod = SmtpDeliveryMethod.Network;
			bool sendAsOne = true;
			// Zero or a negative limit disables splitting and sends one mail to everybody.
			if (MaxRecipientPerMail > 0)
			{
                var numRecipients = msg.To.Count + msg.CC.Count + msg.Bcc.Count;
				sendAsOne = numRecipients <= MaxRecipientPerMail;
                // Splitting works on one list only: it throws when more than one of To, CC and Bcc
                // holds several addresses. With MaxRecipientPerMail 2, To 3 and CC 1, only To is
                // split, and the single CC address gets every part.
                if (!sendAsOne && (msg.To.Count > 1 ? 1 : 0) + (msg.CC.Count > 1 ? 1 : 0) + (msg.Bcc.Count > 1 ? 1 : 0) > 1)
                {
                    throw new ApplicationException("Splitting message with multipe to/cc/bcc is not supported.");
                }
			}

			MessageResult rv = null;
			if (sendAsOne)
			{
				// send the message
				client.Send(msg);
				rv = new MessageResult(MessageResult.Level.Done);
			}
            else
            {
                RecipientType recipentType = RecipientType.To;
                MailAddress[] recipients = null;
                if (msg.To.Count > 1)
                {
                    recipients = new MailAddress[msg.To.Count];
                    // Copied out first because the collection itself is cleared and refilled
                    // below.
                    msg.To.CopyTo(recipients, 0);
                    recipentType = RecipientType.To;
                }
                else if (msg.CC.Count > 1)
                {
                    recipients = new MailAddress[msg.CC.Count];
                    msg.CC.CopyTo(recipients, 0);
                    recipentType = RecipientType.Cc;
                }
                else if (msg.Bcc.Count > 1)
                {
                    recipients = new MailAddress[msg.Bcc.Count];
                    msg.Bcc.CopyTo(recipients, 0);
                    recipentType = RecipientType.Bcc;
                }

                // Ceiling division: 7 recipients with MaxRecipientPerMail 3 give (7 + 3 - 1) / 3 =
                // 3 mails of 3, 3 and 1 recipients.
                var numMailsToSend = (recipients.Length + MaxRecipientPerMail - 1) / MaxRecipientPerMail;
                var offset = 0;
                for (var numMails = 0; numMails < numMailsToSend; numMails++)
                {
                    MailAddressCollection recipientCollection = null;
                    switch (recipentType)
                    {
                        case RecipientType.To:
                            recipientCollection = msg.To;
                            break;
                        case RecipientType.Cc:
                            recipientCollection = msg.CC;
                            break;
                        case RecipientType.Bcc:
                            recipientCollection = msg.Bcc;
                            break;
                    }

                    // The same message is reused. The chosen list is emptied and refilled per
                    // chunk while the other lists stay as they were, so after the loop msg holds
                    // only the last chunk.
                    recipientCollection.Clear();

                    for (var recips = 0; offset < recipients.Length && recips < MaxRecipientPerMail; recips++)
                    {
                        recipientCollection.Add(recipients[offset]);
                        offset++;
                    }

                    // A failure here leaves earlier chunks delivered; the exception reaches Send,
                    // which still reports Fatal.
                    client.Send(msg);
                }
                rv = new MessageResult(MessageResult.Level.Done);
            }

        	return rv;
		}

        /// <summary>
        /// Gets the email address of the current user.
        /// </summary>
        /// <returns>The email address of the current user or <c>null</c></returns>
		protected internal static string GetDefaultFromAddress()
        {
            // An empty email counts as none, so the result is null or a non-empty address.
            string fromAddress = null;

			// Use curent user email address
            SPUser currentUser = SharePointUtility.CurrentUser;
			if (currentUser != null && !String.IsNullOrEmpty(currentUser.Email))
			{
				fromAddress = currentUser.Email;
			}

			return fromAddress;
    }

        /// <summary>
        /// Creates the email message.
        /// </summary>
        /// <param name="messageObject">The email message information.</param>
        /// <returns>A <see cref="MailMessage"/> that can be used with the SMTP client.</returns>
        private MailMessage CreateMessage(ISimpleMessageObject messageObject)
        {
            if (s_log.IsInfoEnabled)
                s_log.Info(string.Format("CreateMessage  with Subject '{0}' via SmtpMailSender.", messageObject.Subject));
            MailMessage msg = new MailMessage();
            // sender of the mail
            if (!String.IsNullOrEmpty(messageObject.From))
            {
                if (s_log.IsDebugEnabled)
                    s_log.Debug(string.Format("  sending from '{0}' via SmtpMailSender.", messageObject.From));
                // Also used as Sender; a malformed address throws here, and Send turns that into
                // Fatal.
                MailAddress senderAddress = new MailAddress(messageObject.From);
                msg.Sender = senderAddress;
                msg.From = senderAddress;
            }
            // subject of the message
            msg.Subject = messageObject.Subject;
           
            // message body
            msg.Body = messageObject.Body;
            // HTML or plain text is decided by the provider's BodyFormat, not by the message
            // object.
            msg.IsBodyHtml = (BodyFormat == MailFormat.Html);

            // recipient of the mail
            foreach (string address in messageObject.To)
            {
                // The string overload accepts several comma-separated addresses per entry; a
                // malformed one throws.
                msg.To.Add(address);
            }
            return msg;
        }
    }
}
