/*
 * Base for providers that send mail, built on ProviderBase. Initialize reads a body format and a
 * per-mail recipient limit from the provider configuration. Shared static helpers look up the SMTP
 * server, sender and reply-to addresses once from SharePoint's outbound mail settings and cache
 * them for every provider. Subclasses implement Send and may widen SupportsRequirement.
 */
using System;
using System.Linq;
using System.Configuration.Provider;
using System.Diagnostics;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Mail
{
	/// <summary>
	/// Basisklasse für Provider, die E-Mails versenden
	/// </summary>
    public abstract class MailProvider : ProviderBase, IMailSender
	{
        static ILog s_log = LogFactory.GetLogger(typeof(MailProvider));

        MailFormat m_bodyFormat;
        int m_maxRecipientPerMail;

		/// <summary>
		/// Nachricht versenden
		/// </summary>
		/// <param name="messageObject"></param>
		public abstract MessageResult Send(IMessageObject messageObject);


		/// <summary>
		/// The base provider claims only the None requirement; subclasses override this to report
		/// further capabilities.
		/// </summary>
		public virtual bool SupportsRequirement(SenderRequirement requirement)
		{
			if (requirement == SenderRequirement.None)
			{
				return true;
			}

			return false;
		}

		public MailFormat BodyFormat
		{
			get { return m_bodyFormat; }
		}

		public int MaxRecipientPerMail
		{
			get { return m_maxRecipientPerMail; }
		}

		/// <summary>
		/// Config keys: "bodyformat" must name a MailFormat member exactly as Enum.Parse accepts
		/// it, or it defaults to Text when missing. "maxrecipient" defaults to 0 when missing.
		/// </summary>
		public override void Initialize(String name, System.Collections.Specialized.NameValueCollection config)
		{
			if (config == null)
			{
				throw new ArgumentNullException("config");
			}

			if (String.IsNullOrEmpty(config["bodyformat"]))
			{
				m_bodyFormat = MailFormat.Text;
			}
			else
			{
				// An unknown bodyformat value throws from Enum.Parse, and that exception leaves
				// Initialize before base.Initialize runs.
				m_bodyFormat = (MailFormat)Enum.Parse(typeof(MailFormat), config["bodyformat"]);
			}
						
			
			if (String.IsNullOrEmpty(config["maxrecipient"]))
			{
				m_maxRecipientPerMail = 0;
			}
			else
			{
				// A non-numeric maxrecipient, e.g. "ten", is only logged; the field keeps its
				// previous value, which is 0 on a fresh instance.
				try
				{
					m_maxRecipientPerMail = Int32.Parse(config["maxrecipient"]);
				}
				catch (Exception)
				{
                    if (s_log.IsErrorEnabled)
                        s_log.Error(String.Format("Could not parse maxrecipient value '{0}' as Integer", config["maxrecipient"]));
				}
			}

			base.Initialize(name, config);
		}


		/// <summary>
		/// Static cache shared by all providers. A null server means no lookup has finished yet; an
		/// empty string records a failed lookup that is not retried.
		/// </summary>
		static String s_defaultSmtpServer = null;
		static String s_defaultFromAddress = null;
        static String s_defaultReplyToAddress = null;

		/// <summary>
		/// Returns the cached server when set; otherwise it looks up the outbound mail settings
		/// with elevated privileges and fills all three cached values at once.
		/// </summary>
		protected internal static String GetSmtpServer()
		{
			if (s_defaultSmtpServer != null)
			{
                if (s_log.IsDebugEnabled)
				    s_log.Debug(String.Format("[EMailUtility] Using default smtp server '{0}'", s_defaultSmtpServer));
				return s_defaultSmtpServer;	
			}

			try 
			{
				string smtpServer = null;

                SPSecurity.RunWithElevatedPrivileges(delegate()
				{
					SPWebApplication adminWebApp = SPAdministrationWebApplication.Local;
					if (adminWebApp == null)
					{
                        if (s_log.IsInfoEnabled)
                            s_log.Info("No Central Administration found, using webapplication");
						// Falls back to the first content web application when no Central
						// Administration web application exists locally.
						adminWebApp = SPWebService.ContentService.WebApplications.FirstOrDefault();
					}

					// Get from and replyTo
					s_defaultFromAddress = adminWebApp.OutboundMailSenderAddress;
                    s_defaultReplyToAddress = adminWebApp.OutboundMailReplyToAddress;

					SPOutboundMailServiceInstance outboundMail = adminWebApp.OutboundMailServiceInstance;

					// With no outbound mail service instance, smtpServer stays null, so the cache
					// stays unset and the next call repeats the lookup.
					if (outboundMail != null)
					{
						smtpServer = outboundMail.Server.Address;
                        if (s_log.IsDebugEnabled)
                            s_log.Debug(String.Format("EMailUtility: Obtained server address '{0}'", smtpServer));
					}
					else
					{
                        if (s_log.IsErrorEnabled)
                            s_log.Error("EMailUtility: Unable to get SMTP server from configuration.");
					}

				});

				s_defaultSmtpServer = smtpServer;

			}
			catch (Exception e) 
			{
                if (s_log.IsErrorEnabled)
                    s_log.Error("EMailUtility: Unable to get SMTP server from configuration.", e);

                // Any failure, including one inside the elevated delegate, caches an empty server
                // so later calls return at once without another lookup.
                s_defaultSmtpServer = String.Empty;
			}

			return s_defaultSmtpServer;
		}


		/// <summary>
		/// The from address is only filled as a side effect of the server lookup, so the lookup is
		/// triggered first when it has not run yet.
		/// </summary>
		protected internal static String GetSmtpFromAddress()
		{
			if (s_defaultSmtpServer == null)
			{
				GetSmtpServer();
			}

			return s_defaultFromAddress;
		}


        /// <summary>
        /// Same pattern as GetSmtpFromAddress, for the reply-to address.
        /// </summary>
        protected internal static String GetSmtpReplyToAddress()
        {
            if (s_defaultSmtpServer == null)
            {
                GetSmtpServer();
            }

            return s_defaultReplyToAddress;
        }
	}
}
