/*
 * Looks up a mail template (subject, body and addressing headers) by name for a
 * MessageTemplateContext by asking a chain of resolvers in turn. Create goes through the single
 * shared instance to a CombinedTemplateResolver that tries text files in the SharePoint web, then
 * files under the feature's root directory, then a resolver that finds nothing, then feature
 * properties; the first non-null template wins. The file-based resolvers try a culture-specific
 * path before the neutral one, parse the text with ReadTemplate, and set IsBodyHtml from the file
 * extension through IsHtmlBody.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BrineRia.Common.Logging;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace BrineRia.SharePointExtensions.Mail
{
    internal sealed class TemplateManager
    {
		#region Fields

		private static readonly ILog s_log = LogFactory.GetLogger(typeof (TemplateManager));
        /// <summary>
        /// Static fields initialize in textual order, so this instance is built before HeaderRegex
        /// is assigned; the constructor only builds the resolver chain and must not reach
        /// ReadTemplate.
        /// </summary>
        private static readonly TemplateManager s_templateManager = new TemplateManager();
        /// <summary>
        /// Matches a header line: a word, a colon, optional spaces, then the rest as the value.
        /// "Subject: Hi" gives key Subject and value Hi, while "Reply-To: x" fails because the
        /// hyphen is not a word character.
        /// </summary>
        private static readonly Regex HeaderRegex = new Regex("^(?'key'\\w+):[ ]*(?'val'.*)", RegexOptions.Compiled);

        /// <summary>
        /// Prefix for feature property keys, so template "Welcome" is looked up as "mails.welcome".
        /// </summary>
        internal const string FeaturePropertyPrefix = "mails.";
		#endregion

		#region Base class definitions
		/// <summary>
		/// Define a template resolver that will search for a given resource
		/// </summary>
		internal abstract class TemplateResolver
		{
			#region Fields
			private static readonly ILog s_log = LogFactory.GetLogger(typeof (TemplateResolver));
			#endregion

			#region Methods
			/// <summary>
			/// Gets a template 
			/// </summary>
			/// <param name="mctx"></param>
			/// <param name="templateName"></param>
			/// <returns></returns>
			public abstract MessageTemplate GetTemplate(MessageTemplateContext mctx, string templateName);
			#endregion

			#region Ctors
			protected TemplateResolver()
			{

			}
			#endregion
		}

		#endregion

		#region Template resolver
        /// <summary>
        /// Combine template resolvers.
        /// </summary>
        internal sealed class CombinedTemplateResolver : TemplateResolver
        {
			#region Fields
			private static readonly ILog s_log = LogFactory.GetLogger(typeof (CombinedTemplateResolver));
            /// <summary>
            /// Lookup order equals insertion order.
            /// </summary>
            private readonly IList<TemplateResolver> resolvers;
			#endregion

			#region Ctors
			/// <summary>
			/// Initializes a new instance of the <see cref="CombinedTemplateResolver"/> class.
			/// </summary>
			public CombinedTemplateResolver()
            {
				resolvers = new List<TemplateResolver>();
            }
			#endregion

			#region Public methods
			/// <summary>
			/// Adds the TextResolver object to the Combined TextResolver object
			/// </summary>
			/// <param name="resolver"></param>
			public void Add(TemplateResolver resolver)
			{
				if (resolver == null)
				{
					throw new ArgumentNullException("resolver", "Missing textresolver");
				}
				resolvers.Add(resolver);
			}

			/// <summary>
			/// Gets a template of a given context by resolving the resource
			/// </summary>
			/// <param name="mctx"></param>
			/// <param name="templateName"></param>
			/// <returns></returns>
			public override MessageTemplate GetTemplate(MessageTemplateContext mctx, string templateName)
			{
				MessageTemplate rv = null;
				// Asks each resolver in insertion order and stops at the first non-null template;
				// an exception from one resolver is logged as a warning and the next one is tried.
				// Returns null when no resolver knows the name or the list is empty.
				foreach (TemplateResolver resolver in resolvers)
				{
					try
					{
                        rv = resolver.GetTemplate(mctx, templateName);
                        if (rv != null)
                        {
                            break;
                        }
					}
					catch (Exception exc)
					{
						if (s_log.IsWarnEnabled)
							s_log.Warn(string.Format("Error getting mail template '{0}'", templateName), exc);
					}
				}
				return rv;
			}

			#endregion
        }
		#endregion

		#region Feature Property Template resolver
        /// <summary>
        /// Resolve a template from the properties of a feature
        /// </summary>
        internal sealed class FeaturePropertyTemplateResolver : TemplateResolver
        {
			private static readonly ILog s_log = LogFactory.GetLogger(typeof (FeaturePropertyTemplateResolver));

            /// <summary>
            /// Gets a template of a given context by resolving the resource
            /// </summary>
            /// <param name="mctx"></param>
            /// <param name="templateName"></param>
            /// <returns></returns>
            public override MessageTemplate GetTemplate(MessageTemplateContext mctx, string templateName)
            {
                // Without a feature definition there are no properties to read, so null lets the
                // chain move on.
                SPFeatureDefinition featureDefinition = mctx.FeatureDefinition;
                if (featureDefinition == null)
                {
                    return null;
                }
                MessageTemplate rv = null;
                var templateProperty = FeaturePropertyPrefix + templateName.ToLowerInvariant();
                // The bare key, for example "mails.welcome", acts as a flag: a template is built
                // only when it evaluates true, otherwise null is returned.
                if (FeatureUtility.GetProperty(featureDefinition, templateProperty, false))
                {
                    rv = new MessageTemplate();
		            rv.IsBodyHtml = false;
					// Localized keys put the culture's LCID before the suffix, so LCID 1031 gives
					// "mails.welcome1031.subject"; for a neutral culture these keys are not read.
					if (mctx.AllowLocalize && !mctx.Culture.IsNeutralCulture)
					{
						rv.Subject = FeatureUtility.GetProperty(featureDefinition, templateProperty + mctx.Culture.LCID + ".subject");
						rv.Body = FeatureUtility.GetProperty(featureDefinition, templateProperty + mctx.Culture.LCID + ".body");
					}
					// Subject and body fall back to the unlocalized keys separately, so a
					// localized subject can be paired with a neutral body.
					if (rv.Subject == null)
					{
						rv.Subject = FeatureUtility.GetProperty(featureDefinition, templateProperty + ".subject");
					}
					if (rv.Body == null)
					{
						rv.Body = FeatureUtility.GetProperty(featureDefinition, templateProperty + ".body");
					}
                }
                return rv;
            }
        }
		#endregion

		#region Feature Template resolver
        /// <summary>
        /// Resolve a template from the files in the root directory of a <code>SPFeatureDefinition</code>
        /// </summary>
        internal sealed class FeatureTemplateResolver : TemplateResolver
        {
			#region Fields
			private static readonly ILog s_log = LogFactory.GetLogger(typeof (FeatureTemplateResolver));
			#endregion

			#region Public methods
			/// <summary>
			/// Gets a template of a given context by resolving the resource
			/// </summary>
			/// <param name="mctx"></param>
			/// <param name="templateName"></param>
			/// <returns></returns>
			public override MessageTemplate GetTemplate(MessageTemplateContext mctx, string templateName)
			{
				string msgText = null;
                SPFeatureDefinition featureDefinition = mctx.FeatureDefinition;
                if (featureDefinition == null)
                {
                    return null;
                }
				string msgFile = null;

				// Only a specific culture with localization allowed tries the culture-specific
				// path first; a failed read there is logged only at info level because the neutral
				// file is tried next.
				if (!mctx.Culture.IsNeutralCulture & mctx.AllowLocalize)
				{
					// specific culture 
					msgFile = Path.Combine(featureDefinition.RootDirectory, mctx.GetTemplatePath(templateName, true));
						
					try
					{
						msgText = File.ReadAllText(msgFile);
						if (s_log.IsInfoEnabled)
							s_log.Info(string.Format("Read template from path {0}. {1} chars", msgFile, msgText.Length));
					}
					catch (Exception)
					{
						if (s_log.IsInfoEnabled)
							s_log.Info(string.Format("Could not load body template {0} from feature {1}", msgFile, featureDefinition.Id));
					}
				}

				// msgFile is reassigned so that it always names the file actually read, which
				// IsHtmlBody relies on below.
				if (msgText == null)
				{
					// fallback to none culture
					msgFile = Path.Combine(featureDefinition.RootDirectory, mctx.GetTemplatePath(templateName, false));

					try
					{
						msgText = File.ReadAllText(msgFile);
						if (s_log.IsInfoEnabled)
							s_log.Info(string.Format("Read template from path {0}. {1} chars", msgFile, msgText.Length));
					}
					catch (Exception)
					{
						if (s_log.IsWarnEnabled)
							s_log.Warn(string.Format("Could not load body template {0} from feature {1}", msgFile, featureDefinition.Id));
					}
				}

				if (msgText == null)
				{
					if (s_log.IsWarnEnabled)
						s_log.Warn(string.Format("Could not find mail template '{0}'.", templateName));
					return null;
				}

				// ReadTemplate splits headers from the body; the extension of the file read
				// decides IsBodyHtml, which stays null for anything other than .htm, .html or
				// .txt.
				var rv = ReadTemplate(msgText);
				rv.IsBodyHtml = IsHtmlBody(msgText, msgFile);
				return rv;
			}
			#endregion
		}
		#endregion

		#region Resource Template resolver
        /// <summary>
        /// Resource based template resolver; resolves no templates.
        /// </summary>
        internal sealed class ResourceTemplateResolver : TemplateResolver
        {
			private static readonly ILog s_log = LogFactory.GetLogger(typeof (ResourceTemplateResolver));

			#region Public methods
			/// <summary>
			/// Gets a template of a given context by resolving the resource
			/// </summary>
			/// <param name="mctx"></param>
			/// <param name="templateName"></param>
			/// <returns>Always <c>null</c>.</returns>
			public override MessageTemplate GetTemplate(MessageTemplateContext mctx, string templateName)
			{
				return null;
			}
			#endregion
		}
		#endregion

		#region SharePointTemplateResolver
        /// <summary>
        /// Resolve templates from files stored in the current web or the root web of the site collection
        /// </summary>
        internal sealed class SharePointTemplateResolver : TemplateResolver
        {
			#region Fields
			private static readonly ILog s_log = LogFactory.GetLogger(typeof (SharePointTemplateResolver));
			#endregion

			#region Public methods
			/// <summary>
			/// Gets a template of a given context by resolving the resource
			/// </summary>
			/// <param name="mctx"></param>
			/// <param name="templateName"></param>
			/// <returns></returns>
			public override MessageTemplate GetTemplate(MessageTemplateContext mctx, string templateName)
			{
				// not allowing customization -> not using custom files as templates
				if (!mctx.AllowCustomization)
				{
					return null;
				}

                // need a valid web
			    var web = mctx.Web;
			    if (web == null)
			    {
			        return null;
			    }

				var culture = mctx.Culture;
				string msgFile = null;
				string msgText = null;
				// An empty localized file also counts as missing here because of IsNullOrEmpty, so
				// the neutral path is tried; the feature file resolver falls back only on null.
				if (!culture.IsNeutralCulture & mctx.AllowLocalize)
				{
					msgFile = mctx.GetCustomTemplatePath(templateName, true);
					msgText = GetMessageText(web, msgFile);
				}
				if (string.IsNullOrEmpty(msgText))
				{
					msgFile = mctx.GetCustomTemplatePath(templateName, false);
					msgText = GetMessageText(web, msgFile);
				}

				MessageTemplate rv = null;
				// An empty neutral file still yields a template with an empty body, since only
				// null is rejected here.
				if (msgText != null)
				{
					rv = ReadTemplate(msgText);
					rv.IsBodyHtml = IsHtmlBody(msgText, msgFile);
				}
				return rv;
			}

            /// <summary>
            /// The root web obtained below is not disposed here; the attribute records that for the
            /// dispose checker.
            /// </summary>
            [SPDisposeCheck.SPDisposeCheckIgnore(SPDisposeCheck.SPDisposeCheckID.SPDisposeCheckID_140, "Uses Rootweb")]
			private string GetMessageText(SPWeb web, string msgFile)
            {
				// get the site == root web or a child site
				SPWeb site = web;
				string path = msgFile;
				// A path starting with "~sitecollection/" is read from the site collection's root
				// web and "~site/" from the current web, with the 16- or 6-character prefix
				// removed; "~sitecollection/Templates/Welcome.txt" becomes "Templates/Welcome.txt"
				// on the root web. Any other path is used unchanged against the current web.
				if (path.StartsWith("~sitecollection/"))
				{
					site = web.Site.RootWeb;
					path = path.Substring(16);
				}
				else if (path.StartsWith("~site/"))
				{
					path = path.Substring(6);
				}
				
				// now try loading the file from the web...
				string rvText = null;
				// Any failure to read the file is logged and becomes a null result, letting the
				// caller fall back.
				try
				{
	                rvText = site.GetFileAsString(path);
					if (s_log.IsInfoEnabled)
						s_log.Info(string.Format("Read template from web {0}. {1} chars", msgFile, rvText.Length));
				}
				catch (Exception)
				{
					// just log
					if (s_log.IsWarnEnabled)
						s_log.Warn(string.Format("Could not load body template {0} in web {1}", msgFile, web.Url));
				}
				
                return rvText;
            }
			#endregion
		}
		#endregion


		#region Help methods

		internal static bool? IsHtmlBody(string msgText, string fileName)
		{
			var ext = Path.GetExtension(fileName);
			// The comparison is case-sensitive, so "Welcome.HTML" yields null rather than true.
			if (ext.Equals(".htm") || ext.Equals(".html"))
			{
				return true;
			}
			if (ext.Equals(".txt"))
			{
				return false;
			}

			return null;
		}

		/// <summary>
		/// Parses template text as mail-style header lines followed by the body. Null input or text
		/// starting with "&lt;?xml" returns a template with every field unset.
		/// </summary>
		internal static MessageTemplate ReadTemplate(string msgText)
		{
			var rv = new MessageTemplate();
			if (msgText == null)
			{
				return rv;
			}
			if (msgText.StartsWith("<?xml"))
			{
				// not supported
				return rv;
			}

		    string body;
            using (StringReader reader = new StringReader(msgText))
            {
                String line;
                // Header parsing stops at the first blank line, at the end of the text, or at the
                // first line that is not in "key: value" form.
                while (!String.IsNullOrEmpty(line = reader.ReadLine()))
                {
                    Match m = HeaderRegex.Match(line);
                    if (!m.Success)
                    {
                        break;
                    }
                    string key = m.Groups["key"].Value;
                    string val = m.Groups["val"].Value;
                    // Keys match case-insensitively; a well-formed header with any other key, such
                    // as "Note: x", is consumed and dropped without reaching the body.
                    switch (key.ToLower())
                    {
                        case "to":
                            rv.To = val;
                            break;
                        case "cc":
                            rv.Cc = val;
                            break;
                        case "bcc":
                            rv.Bcc = val;
                            break;
                        case "subject":
                            rv.Subject = val;
                            break;
                        case "from":
                            rv.From = val;
                            break;
                        case "replyto":
                            rv.ReplyTo = val;
                            break;
                    }
                }
                // A blank separator line is discarded, while a non-header line that ended the loop
                // is kept as the first body line. Example: "Subject: Hi", "To: a@b", "", "Hello"
                // gives Subject Hi, To a@b and Body Hello; text starting "Dear user," has no
                // headers and becomes the whole body.
                body = String.IsNullOrEmpty(line) ? reader.ReadToEnd() : line + Environment.NewLine + reader.ReadToEnd();
            }

		    rv.Body = body;
			return rv;
		}

		/// <summary>
		/// Every call goes through the one shared TemplateManager and its resolver chain.
		/// </summary>
		internal static MessageTemplate Create(MessageTemplateContext mctx, string templateName)
		{
			return s_templateManager.CreateTemplate(mctx, templateName);
		}

		internal MessageTemplate CreateTemplate(MessageTemplateContext mctx, string templateName)
		{
			MessageTemplate rv = null;
			rv = resolver.GetTemplate(mctx, templateName);
			return rv;
		}

		private static TemplateResolver CreateDefaultTemplateResolver()
		{
            // The order sets precedence: files customized in the SharePoint web override files
            // shipped with the feature, which override feature property templates.
            CombinedTemplateResolver resolver = new CombinedTemplateResolver();
			resolver.Add(new SharePointTemplateResolver());
			resolver.Add(new FeatureTemplateResolver());
			resolver.Add(new ResourceTemplateResolver());
            resolver.Add(new FeaturePropertyTemplateResolver());
			return resolver;
		}
		#endregion

		#region Private data
		private readonly TemplateResolver resolver;
		#endregion

		#region Constructor

		private TemplateManager()
        {
			resolver = CreateDefaultTemplateResolver();
        }

        #endregion
    }
}
