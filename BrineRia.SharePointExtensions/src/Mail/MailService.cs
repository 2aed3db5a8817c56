/*
 * Chooses and creates mail providers and sends message objects through them. Send asks
 * FindProviderForMessage for a sender, which reads the mail service section and starts from the
 * default provider created by Create, switching to the first other configured provider that meets
 * the message's requirements. Without a section, the built-in SMTP or SharePoint provider is
 * chosen by whether the message has any requirement. The private Create resolves a provider name
 * first against the configured settings and then against three built-in names, and
 * GetConfiguration collects farm properties for one provider name.
 */
using System;
using System.Configuration;
using System.Configuration.Provider;
using System.Net.Mail;
using System.Collections.Specialized;
using System.Web.Configuration;
using System.Xml.XPath;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions.Mail
{
    /// <summary>
    /// Provides access to mail services .
    /// </summary>
    public sealed class MailService
    {
        public const string DefaultSmtpProviderName = "DEFAULT-SMTP";
        public const string DefaultSharePointProviderName = "DEFAULT-SHAREPOINT";
        public const string DefaultLogProviderName = "DEFAULT-LOG";

        private static ILog s_log = LogFactory.GetLogger(typeof(MailService).FullName);

        /// <summary>
        /// Sends the specified mail object .
        /// </summary>
        /// <param name="message">The mail object to send.</param>
        public static MessageResult Send(IMessageObject message)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message", "No message specified to send");
            }

            MessageResult result = null;

            IMailSender messageSender = FindProviderForMessage(message);
            // A missing sender is reported as a Fatal result naming the required features rather
            // than thrown.
            if (messageSender == null)
            {
                result = new MessageResult(MessageResult.Level.Fatal, string.Format("No approbiate provider (needs: {0}) for message found ", message.Requires));
            }
            else
            {
                result = messageSender.Send(message);
            }
            return result;
        }


        /// <summary>
        /// With a section, the default provider is kept when it supports the requirements;
        /// otherwise providers are tried in configuration order, the default skipped, and the first
        /// instantiated MailProvider that supports them wins. If none does, the default provider is
        /// returned even though it lacks support.
        /// </summary>
        static IMailSender FindProviderForMessage(IMessageObject messageObject)
        {
            IMailSender mailSender = null;
            // The section is read on each call; a null result means it is not configured.
            var configuration = (MailServiceConfiguration) ConfigurationManager.GetSection(MailServiceConfiguration.ConfigurationSectionName);
            if (configuration != null)
            {
                if (s_log.IsDebugEnabled)
                {
                    s_log.Debug(string.Format(@"[MailService] Using IMailSender from cfg section {0}", configuration));
                }
                // Create throws ProviderException when the configured default name matches neither
                // a provider entry nor a built-in name, and that exception leaves Send.
                mailSender = Create();
                if (!mailSender.SupportsRequirement(messageObject.Requires))
                {
                    foreach (ProviderSettings providerSettings in configuration.Providers)
                    {
                        if (providerSettings.Name != configuration.DefaultProvider)
                        {
                            var provider = ProvidersHelper.InstantiateProvider(providerSettings, typeof (MailProvider)) as MailProvider;
                            if (provider != null && provider.SupportsRequirement(messageObject.Requires))
                            {
                                mailSender = provider;
                                break;
                            }
                        }
                    }
                }
            }
            else
            {
                // Any requirement at all, such as MimeFormats, selects the SMTP provider; a
                // message with none goes through SharePoint.
                if (messageObject.Requires != SenderRequirement.None)
                {
                    mailSender = new SmtpMailProvider(DefaultSmtpProviderName);
                    if (s_log.IsDebugEnabled)
                    {
                        s_log.Debug(string.Format(@"Using SmtpMailProvider"));
                    }
                }
                else
                {
                    mailSender = new SharePointMailProvider(DefaultSharePointProviderName);
                    if (s_log.IsDebugEnabled)
                    {
                        s_log.Debug(string.Format(@"Using SharePointMailProvider"));
                    }
                }
            }
            return mailSender;
        }


        /// <summary>
        /// Creates the defaultprovider for this environment.
        /// </summary>
        public static IMailSender Create()
        {
            // Without a section the SharePoint provider is created with its parameterless
            // constructor, so it is not initialized with a name.
            var configuration = (MailServiceConfiguration)ConfigurationManager.GetSection(MailServiceConfiguration.ConfigurationSectionName);
            if (configuration != null)
            {
                return Create(configuration, configuration.DefaultProvider);
            }
            return new SharePointMailProvider();
        }

        /// <summary>
        /// Creates a sender with the specified name.
        /// </summary>
        /// <param name="name">Name of the provider .</param> 
        public static IMailSender Create(string name)
        {
            var configuration = (MailServiceConfiguration)ConfigurationManager.GetSection(MailServiceConfiguration.ConfigurationSectionName);
            return Create(configuration, name);
        }

        /// <summary>
        /// A configured entry wins over a built-in provider of the same name; a null section or a
        /// name without an entry falls through to the three built-in names.
        /// </summary>
        private static IMailSender Create(MailServiceConfiguration section, string name)
        {
            MailProvider provider = null;
            if (section != null &&
                section.Providers != null)
            {
                var settings = section.Providers[name];
                if (settings != null)
                {
                    provider = ProvidersHelper.InstantiateProvider(settings, typeof(MailProvider)) as MailProvider;
                }
            }
            if (provider == null)
            {
                if (name == DefaultSmtpProviderName)
                {
                    provider = new SmtpMailProvider(DefaultSmtpProviderName);
                    if (s_log.IsDebugEnabled)
                    {
                        s_log.Debug(string.Format(@"Using SmtpMailProvider"));
                    }
                }
                else if (name == DefaultSharePointProviderName)
                {
                    provider = new SharePointMailProvider(DefaultSharePointProviderName);
                    if (s_log.IsDebugEnabled)
                    {
                        s_log.Debug(string.Format(@"Using SharePointMailProvider"));
                    }
                }
                else if (name == DefaultLogProviderName)
                {
                    provider = new LogMailProvider(DefaultLogProviderName);
                    if (s_log.IsDebugEnabled)
                    {
                        s_log.Debug(string.Format(@"Using LogMailProvider"));
                    }
                }
            }
            // Any other name ends here, so callers get either a provider or a ProviderException.
            if (provider == null)
            {
                throw new ProviderException(string.Format("Unable to load MailProvider '{0}.", name));
            }
            return provider;
        }

		/// <summary>
		/// Collects the farm properties whose key starts with the mail service prefix, the provider
		/// name and a dot, with that prefix cut off: for name Smtp, the key prefix + "Smtp.host" is
		/// stored as "host". Entries with null values are skipped.
		/// </summary>
		internal static NameValueCollection GetConfiguration(string name)
		{
			NameValueCollection settings = new NameValueCollection();
			try
			{
				var farm = SPFarm.Local;
				string prefix = Constants.MailServicePropertyPrefix + name + ".";
				int prefixLength = prefix.Length;
                foreach (System.Collections.DictionaryEntry pair in farm.Properties)
				{
					string key = (string)pair.Key;
					if (pair.Value != null && key.StartsWith(prefix))
					{
						settings.Add(key.Substring(prefixLength), (string)pair.Value);
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure is logged as a warning and the settings gathered until then are
				// returned, possibly none.
				MailService.s_log.Warn("Failed to read mail configuration.", ex);
			}
			return settings;
		}
        
    }
}
