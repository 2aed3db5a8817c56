/*
 * Builds mail messages from templates whose subject, body and address fields may contain
 * {property} placeholders. MessageTemplate holds the raw fields, and TemplateManager locates a
 * template by name. CreateMessage(mctx) then resolves each field through a MessageTemplateContext.
 * The context gathers the web, current user, culture and named arguments. It also reads template
 * path, customization and localization settings from a feature definition found at web, site or
 * farm level. Two exception types report message and template failures; MessageTemplateException
 * names the template that could not be found.
 */
using System;
using System.IO;
using System.Resources;
using System.Collections;
using System.Security.Permissions;
using System.Text.RegularExpressions;
using System.Globalization;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Security;
using BrineRia.Common.Expressions;
using BrineRia.Common.Utils;


namespace BrineRia.SharePointExtensions.Mail
{
    [Serializable]
    public class MessageException : Exception
    {
        string url;

        public MessageException(string url)
        {
            this.url = url;
        }
        public MessageException(string url, string msg) : base(msg)
        {
            this.url = url;
        }
        public MessageException(string url, string msg, Exception ex) : base(msg, ex)
        {
        }
        protected MessageException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext ctx) : base(info, ctx)
        {
        }
    }

    [Serializable]
    public class MessageTemplateException : Exception
    {
        readonly string templateName;

        public MessageTemplateException()
        {
        }

        public MessageTemplateException(string msg) : base(msg)
        {
        }

        /// <summary>
        /// TemplateName is only set by this constructor and stays null for the others; NewMessage
        /// and NewTextMessage use it to report which lookup failed.
        /// </summary>
        public MessageTemplateException(string msg, string templateName) : base(msg)
        {
            this.templateName = templateName;
        }

        public MessageTemplateException(string msg, Exception ex) : base(msg, ex)
        {
        }

        protected MessageTemplateException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext ctx) : base(info, ctx)
        {
        }

        public string TemplateName
        {
            get { return templateName; }
        }
    }

    /// <summary>
    /// Mail Message template
    /// </summary>
    public sealed class MessageTemplate
    {
        // writeable
        bool? m_isBodyHtml;
        string m_from;
        string m_replyTo;

        string m_subject;
        string m_body;

        string m_to;
        string m_cc;
        string m_bcc;

        internal MessageTemplate()
        {
        }

        public static MessageTemplate Create()
        {
            return new MessageTemplate();
        }

        /// <summary>
        /// Returns null when TemplateManager finds no template, unlike NewMessage and
        /// NewTextMessage, which throw.
        /// </summary>
        public static MessageTemplate Find(MessageTemplateContext mctx, string templateName)
        {
            MessageTemplate template = null;

            // Search site feature scope
            template = TemplateManager.Create(mctx, templateName);

            return template;
        }

        /// <summary>
        /// Throws MessageTemplateException carrying the template name when no template is found;
        /// otherwise returns the message built with the same context.
        /// </summary>
        public static IMessageObject NewMessage(MessageTemplateContext mctx, string templateName)
        {
            MessageTemplate template = null;

            // Search site feature scope
            template = TemplateManager.Create(mctx, templateName);

            if (template == null)
            {
                throw new MessageTemplateException("No message template found.", templateName);
            }

            return template.CreateMessage(mctx);
        }

        public static TextMessage NewTextMessage(MessageTemplateContext mctx, string templateName)
        {
            MessageTemplate template = null;

            // Search site feature scope
            template = TemplateManager.Create(mctx, templateName);

            if (template == null)
            {
                throw new MessageTemplateException(string.Format("No message template '{0}' found.", templateName), templateName);
            }

            // The cast holds because CreateMessage always builds a TextMessage.
            return (TextMessage)template.CreateMessage(mctx);
        }

        public string From
        {
            get { return m_from; }
            set { m_from = value; }
        }

        public string ReplyTo
        {
            get { return m_replyTo; }
            set { m_replyTo = value; }
        }

        public string Subject
        {
            get { return m_subject; }
            set { m_subject = value; }
        }

        public string Body
        {
            get { return m_body; }
            set { m_body = value; }
        }

        public string To
        {
            get { return m_to; }
            set { m_to = value; }
        }

        public string Cc
        {
            get { return m_cc; }
            set { m_cc = value; }
        }

        public string Bcc
        {
            get { return m_bcc; }
            set { m_bcc = value; }
        }

        public bool? IsBodyHtml
        {
            get { return m_isBodyHtml; }
            set { m_isBodyHtml = value; }
        }

        /// <summary>
        /// Copies the raw fields without evaluating placeholders. Null fields are skipped, so the
        /// message keeps its own defaults for them, and each address string is passed whole to
        /// AddEmails.
        /// </summary>
        public IMessageObject CreateMessage()
        {
            TextMessage msg = new TextMessage();

            msg.Subject = m_subject;
            msg.Body = m_body;

            if (m_isBodyHtml.HasValue)
            {
                msg.IsBodyHtml = m_isBodyHtml.Value;
            }

            if (m_from != null) msg.From = m_from;
            if (m_replyTo != null) msg.ReplyTo = m_replyTo;

            if (m_to != null) msg.To.AddEmails(m_to);
            if (m_cc != null) msg.Cc.AddEmails(m_cc);
            if (m_bcc != null) msg.Bcc.AddEmails(m_bcc);

            return msg;
        }

        /// <summary>
        /// Evaluates every field through the context. Only the body is HTML-encoded, and only when
        /// IsBodyHtml is true, so subject and addresses get raw values.
        /// </summary>
        public IMessageObject CreateMessage(MessageTemplateContext mctx)
        {
            TextMessage msg = new TextMessage();

            msg.Subject = mctx.Evaluate(m_subject, false);
            // For an HTML body, a value such as "a<b" is inserted as "a&lt;b" unless its
            // placeholder uses the HTML or SIMPLE format.
            msg.Body = mctx.Evaluate(m_body, m_isBodyHtml.GetValueOrDefault(false));

            if (m_isBodyHtml.HasValue)
            {
                msg.IsBodyHtml = m_isBodyHtml.Value;
            }

            if (m_to != null)
            {
                string to = mctx.Evaluate(m_to, false);
                msg.To.AddEmails(to);
            }
            if (m_cc != null)
            {
                string cc = mctx.Evaluate(m_cc, false);
                msg.Cc.AddEmails(cc);
            }
            if (m_bcc != null)
            {
                string bcc = mctx.Evaluate(m_bcc, false);
                msg.Bcc.AddEmails(bcc);
            }
            if (m_from != null)
            {
                string from = mctx.Evaluate(m_from, false);
                msg.From = from;
            }
            if (m_replyTo != null)
            {
                string replyTo = mctx.Evaluate(m_replyTo, false);
                msg.ReplyTo = replyTo;
            }
            return msg;
        }


        private static String ReplaceMessage(String body, IDictionary replacements)
        {

            if (replacements != null && !String.IsNullOrEmpty(body))
            {
                foreach (Object s in replacements.Keys)
                {
                    String key = s as String;
                    String theReplacement = replacements[s] as String;
                    if (key == null)
                    {
                        throw new ArgumentException("Missing Replacement");
                    }

                    if (theReplacement == null)
                    {
                        theReplacement = String.Empty;
                    }

                    body = Regex.Replace(body, key, theReplacement, RegexOptions.IgnoreCase);
                }
            }

            return body;
        }


    }

    /// <summary>
    /// Per-message evaluation context. It supplies the web, user, culture and named arguments to
    /// placeholder evaluation, and the template path settings to template lookup.
    /// </summary>
    public sealed class MessageTemplateContext : ICustomPropertyEvaluator
    {
        readonly SPWeb web;
        readonly Guid featureId;

        /// <summary>
        /// User and culture come from the web when one is given; without a web both stay null until
        /// set through their properties.
        /// </summary>
        SPUser user;
        IDictionary args;

        CultureInfo culture;
        SPFeatureDefinition featureDefinition;

        bool allowCustomization;
        bool allowLocalize;
        /// <summary>
        /// Default path format for templates: {0} is replaced by the template name. A feature
        /// property can override it in ReadSettings.
        /// </summary>
        string mailFormat = "mails/{0}.html";
        string customMailFormat;

        /// <summary>
        /// Initializes a new instance of MessageTemplateContext.
        /// </summary>
        /// <param name="featureId">The feature to search for mail templates</param>
        public MessageTemplateContext(Guid featureId)
            : this(null, featureId)
        {
        }

        /// <summary>
        /// Initializes a new instance of MessageTemplateContext.
        /// </summary>
        /// <param name="web">Current SPWeb</param>
        public MessageTemplateContext(SPWeb web)
        {

            // Culture is derived from the web's language LCID, e.g. 1031 gives German.
            this.web = web;
            if (web != null)
            {
                user = web.CurrentUser;
                culture = CultureInfo.GetCultureInfo((int)web.Language);

                allowCustomization = true;
            }
        }

        /// <summary>
        /// Uses a caller-given path format and localize flag and reads no feature settings, since
        /// no feature id is set.
        /// </summary>
        public MessageTemplateContext(SPWeb web, String mailFormat, bool localize) : this(web)
        {
            this.customMailFormat = mailFormat;
            this.allowLocalize = localize;
            this.allowCustomization = true;
        }

        /// <summary>
        /// Initializes a new instance of MessageTemplateContext.
        /// </summary>
        /// <param name="web">Current SPWeb</param>
        /// <param name="featureId">The feature to search for mail templates</param>
        public MessageTemplateContext(SPWeb web, Guid featureId)
            : this(web)
        {
            // ReadSettings must run after featureId is set, because it resolves the feature
            // definition from that id.
            this.featureId = featureId;
            ReadSettings();
        }

        internal MessageTemplateContext(SPWeb web, Guid featureId, SPUser user) : this(web, featureId)
        {
            // A null user keeps the web's current user from the chained constructor.
            if (user != null)
            {
                this.user = user;
            }
        }

        public SPWeb Web
        {
            get { return web; }
        }

        public Guid FeatureId
        {
            get { return featureId; }
        }

        public SPUser User
        {
            get { return user; }
            set { user = value; }
        }

        public CultureInfo Culture
        {
            get { return culture; }
            set { culture = value; }
        }

        /// <summary>
        /// Message arguments, resolved as properties
        /// </summary>
        public object this[string key]
        {
            // Returns null both for an unknown key and for a key stored with a null value.
            get
            {
                if (args == null || !args.Contains(key)) { return null; }
                return args[key];
            }
            set { AddArg(key, value); }
        }

        void AddArg(string key, object value)
        {
            if (args == null)
            {
                args = new Hashtable();
            }
            // Hashtable.Add throws on a duplicate key, so setting the same argument twice through
            // the indexer fails instead of overwriting it.
            args.Add(key, value);
        }

        /// <summary>
        /// Resolved lazily and cached. The lookup order is web feature, then site collection
        /// feature, then the farm definition, which covers an installed but not activated feature.
        /// Guid.Empty always yields null.
        /// </summary>
        internal SPFeatureDefinition FeatureDefinition
        {
            get
            {
                if (this.featureId == Guid.Empty)
                {
                    return null;
                }

                if (featureDefinition == null)
                {
                    if (web != null)
                    {
                        // Web feature
                        SPFeature spFeature = web.Features[featureId];
                        if (spFeature != null)
                        {
                            featureDefinition = spFeature.Definition;
                        }
                        else
                        {
                            // site feature
                            spFeature = web.Site.Features[featureId];
                            if (spFeature != null)
                            {
                                featureDefinition = spFeature.Definition;
                            }
                        }
                    }

                    if (featureDefinition == null)
                    {
                        if (s_log.IsDebugEnabled)
                        {
                            s_log.Debug(string.Format("Feature {0} not activated, using definition .. ", featureId));
                        }
                        // farm
                        featureDefinition = SPFarm.Local.FeatureDefinitions[featureId];
                    }
                }

                return featureDefinition;
            }
        }

        internal bool AllowLocalize
        {
            get { return allowLocalize; }
        }

        internal bool AllowCustomization
        {
            // A custom path format implies customization even when the feature setting turned it
            // off.
            get { return allowCustomization || this.customMailFormat != null; }
        }
        

        /// <summary>
        /// Example: format "mails/{0}.html", template "welcome", localCulture true with a German
        /// culture gives "mails/welcome.de.html"; with localCulture false it gives
        /// "mails/welcome.html".
        /// </summary>
        internal string GetTemplatePath(string templateName, bool localCulture)
        {
            string templatePath = string.Format(mailFormat, templateName);

            if (localCulture) // no fallback for default culture
            {
                string strExtension = Path.GetExtension(templatePath);

                // insert a language segment before extension
                templatePath = Path.ChangeExtension(templatePath,
                    "." + culture.TwoLetterISOLanguageName + strExtension);

            }

            return templatePath;
        }

        /// <summary>
        /// Same as GetTemplatePath, but it prefers the custom path format when one is set.
        /// </summary>
        internal string GetCustomTemplatePath(string templateName, bool localCulture)
        {
            string templatePath = null;
            if (this.customMailFormat != null)
            {
                templatePath = string.Format(this.customMailFormat, templateName);
            }
            else
            {
                templatePath = string.Format(mailFormat, templateName);
            }

            if (localCulture) // no fallback for default culture
            {
                string strExtension = Path.GetExtension(templatePath);

                // insert a language segment before extension
                templatePath = Path.ChangeExtension(templatePath,
                    "." + culture.TwoLetterISOLanguageName + strExtension);

            }

            return templatePath;
        }

        /// <summary>
        /// Feature properties read: "mails.template", "mails.customize", "mails.custompath" and
        /// "mails.localize". The last three default to false, null and false, which replaces the
        /// customization flag set by the web constructor. A failure part-way keeps the values
        /// already read and is only logged.
        /// </summary>
        private void ReadSettings()
        {
            SPFeatureDefinition fd = FeatureDefinition;

            if (fd == null)
            {
                return;
            }

            try
            {
                mailFormat = FeatureUtility.GetProperty(fd, "mails.template", mailFormat);
                allowCustomization = FeatureUtility.GetProperty(fd, "mails.customize", false);
                this.customMailFormat = FeatureUtility.GetProperty(fd, "mails.custompath", (string)null);
                allowLocalize = FeatureUtility.GetProperty(fd, "mails.localize", false);

                if (s_log.IsDebugEnabled)
                {
                    s_log.Debug(string.Format("MailTemplate configuration: path={0}; customize={1}; custom path={2}; localize={3}",
                        mailFormat, allowCustomization, this.customMailFormat, allowLocalize));
                }
            }
            catch (Exception ex)
            {
                if (s_log.IsWarnEnabled)
                {
                    s_log.Warn("Failed to read template configuration.", ex);
                }
            }
        }

        /// <summary>
        /// Formats a pattern through DataFormat with this context; an empty pattern or a formatting
        /// error yields an empty string.
        /// </summary>
        internal string Evaluate(string pattern)
        {
            string result = string.Empty;
            if (!string.IsNullOrEmpty(pattern))
            {
                try
                {
                    result = DataFormat.Format(this, null, pattern, false, string.Empty);
                }
                catch (Exception ex)
                {
                    if (s_log.IsWarnEnabled)
                    {
                        s_log.Warn("Error evaluating message pattern", ex);
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Replaces each {property} or {property:format} placeholder. Null or empty content is
        /// returned unchanged. For example, "Hi {Name}" with a Name argument of "Ann" gives "Hi
        /// Ann". A doubled "{{Name}}" is an escape and gives the literal "{Name}".
        /// </summary>
        internal String Evaluate(String content, bool htmlEncode)
        {
            if (string.IsNullOrEmpty(content))
            {
                return content;
            }

            MatchEvaluator evaluator = delegate(Match match)
            {
                string property = match.Groups["property"].Value;

                Group formatGroup = match.Groups["format"];
                string format = null;
                if (formatGroup.Success)
                    format = formatGroup.Value;

                // An empty property name turns the placeholder into an empty string.
                if (string.IsNullOrEmpty(property))
                {
                    return string.Empty;
                }

                // remove double braces
                string originalText = match.Value;
                // The match must be longer than four characters, so "{{}}" is not treated as an
                // escape.
                if (originalText != null && originalText.Length > 4 &&
                    originalText.StartsWith("{{") && originalText.EndsWith("}}"))
                {
                    return originalText.Substring(1, originalText.Length - 2);
                }

                string evaluatedText = null;
                try
                {
                    // Any failure while resolving or formatting is swallowed and evaluatedText
                    // stays null, so that placeholder produces no text.
                    object value = PathExpressionEvaluator.GetValue(this, property);
                    if (value is string && format != null)
                    {
                        // String formats: HTML inserts the value as is; SIMPLE encodes it while
                        // keeping simple formatting in HTML bodies; TEXTn converts simple HTML to
                        // plain text of at most n characters (e.g. "TEXT50"); any other format
                        // inserts the encoded value.
                        if (format == "HTML")
                        {
                            evaluatedText = (string)value;
                        }
                        else if (format == "SIMPLE")
                        {
                            if (htmlEncode)
                                evaluatedText = SPHttpUtility.HtmlEncodeAllowSimpleTextFormatting((string)value);
                            else
                                evaluatedText = (string)value;
                        }
                        else if (format.StartsWith("TEXT"))
                        {
                            int maxLength = int.MaxValue;
                            if (format.Length > 4)
                            {
                                // A non-numeric suffix such as "TEXTx" throws here and ends in the
                                // swallowed catch.
                                maxLength = int.Parse(format.Substring(4));
                            }
                            evaluatedText = SPHttpUtility.ConvertSimpleHtmlToText((string)value, maxLength);
                        }
                        else
                        {
                            evaluatedText = (string)value;
                            if (htmlEncode && !String.IsNullOrEmpty(evaluatedText))
                                evaluatedText = SPEncode.HtmlEncode(evaluatedText);
                        }
                    }
                    else
                    {
                        // format and encode
                        evaluatedText = StringUtility.FormatObject(value, format, Culture);
                        // Non-strings, and strings without a format, go through culture-aware
                        // formatting before encoding, e.g. a date with format "d".
                        if (htmlEncode && !String.IsNullOrEmpty(evaluatedText))
                            evaluatedText = SPEncode.HtmlEncode(evaluatedText);
                    }
                }
                catch (Exception)
                {
                }

                return evaluatedText;
            };

            // replace {...} with the evaluated property values
            return Regex.Replace(content, @"{(?'property'[^ ].*?)(:(?'format'\S+))?}+",
                evaluator, RegexOptions.ExplicitCapture);
        }

        #region ICustomPropertyEvaluator Members

        /// <summary>
        /// ICustomPropertyEvaluator side of the context: a name counts as present only when it was
        /// added as an argument, even if its stored value is null.
        /// </summary>
        bool ICustomPropertyEvaluator.HasValue(string propertyName)
        {
            if (args != null && args.Contains(propertyName))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null when no arguments were ever added or the name is unknown.
        /// </summary>
        object ICustomPropertyEvaluator.GetValue(string propertyName)
        {
            return args != null ? args[propertyName] : null;
        }

        #endregion

        static readonly BrineRia.Common.Logging.ILog s_log = BrineRia.Common.Logging.LogFactory.GetLogger(typeof(TemplateManager));

    }
}
