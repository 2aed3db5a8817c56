/*
 * Builds a mail message that can carry embedded objects such as inline images. CreateMessage takes
 * the message from the base class, applies the priority and, when embedded objects exist, adds an
 * alternate view of the body to which each object is linked under its name. Requires reports the
 * extra need for MIME formats, so the mail service picks a provider that can send such parts.
 */
using System.Net.Mail;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using System.ComponentModel;
using System.Web.UI;
using System.IO;

namespace BrineRia.SharePointExtensions.Mail
{
    /// <summary>
    /// Represents an more advanced mail object .
    /// </summary>
    public sealed class EnhancedMessage : BaseMessageObject, ISmtpMessageCreator
    {
        private MailPriority m_priority;
        private string m_bodyTemplate;
        private Dictionary<string, string> m_replacements;
        private EmbeddedMailObjectsCollection _embeddedObjects;

        public EnhancedMessage()
        { }

        /// <summary>
        /// A requirement set explicitly, as signalled by IsRequiresOverwritten, is returned just as
        /// the base holds it; otherwise MimeFormats is added as soon as one embedded object exists.
        /// </summary>
        public override SenderRequirement Requires
        {
            get
            {
                SenderRequirement sr = base.Requires;
                if (IsRequiresOverwritten)
                {
                    return sr;
                }

                if (EmbeddedObjects != null && EmbeddedObjects.Count > 0)
                {
                    sr |= SenderRequirement.MimeFormats;
                }

                return sr;
            }
            set { base.Requires = value; }
        }

        /// <summary>
        /// Gets or sets the priority of this mail .
        /// </summary>
        [DefaultValue(MailPriority.Normal)]
        public MailPriority Priority
        {
            get { return m_priority; }
            set { m_priority = value; }
        }

        /// <summary>
        /// the addional body template
        /// </summary>
        public string BodyTemplate
        {
            get { return m_bodyTemplate; }
            set { m_bodyTemplate = value; }
        }

        /// <summary>
        /// the body param replacements
        /// </summary>
        public Dictionary<string, string> Replacements
        {
            get { return m_replacements; }
            set { m_replacements = value; }
        }

        /// <summary>
        /// Gets the embedded mail objects of this mail.
        /// </summary>
        [DefaultValue(null)]
        public EmbeddedMailObjectsCollection EmbeddedObjects
        {
            // Created on first read, so callers can add objects without setting a collection, and
            // the getter never returns null.
            get
            {
                if (_embeddedObjects == null)
                {
                    _embeddedObjects = new EmbeddedMailObjectsCollection();
                }
                return _embeddedObjects;
            }
        }

        protected override void PrepareForSend()
        {
            base.PrepareForSend();

            if (BodyTemplate != null)
            {
                var body = Body;
                Stream templateStream = null;
                try
                {
                    templateStream = SharepointUriResolver.CreateStream(BodyTemplate);
                }
                finally
                {
                    if (templateStream != null)
                    {
                        templateStream.Close();
                    }
                }
            }
        }

        /// <summary>
        /// If any step throws, the half-built message is disposed before the exception is passed
        /// on, so the caller gets either a complete message or nothing.
        /// </summary>
        public override MailMessage CreateMessage()
        {
            MailMessage message = null;
            try
            {
                message = base.CreateMessage();
                message.Priority = Priority;

                if (EmbeddedObjects != null && EmbeddedObjects.Count > 0)
                {
                    // The alternate view carries the same body text as the message, typed as HTML
                    // or plain text by IsBodyHtml, so that linked resources can be attached to it.
                    var contentType = IsBodyHtml ? "text/html" : "text/plain";
                    var dataView = AlternateView.CreateAlternateViewFromString(Body, null, contentType);
                    foreach (EmbeddedMailObject eo in EmbeddedObjects)
                    {
                        string path = eo.Path;
                        // Objects without a path are skipped and add nothing to the view.
                        if (!string.IsNullOrEmpty(path))
                        {
                            LinkedResource eoLinkedResource = null;
                            try
                            {
                                Stream stream = null;
                                try
                                {
                                    stream = SharepointUriResolver.CreateStream(path);
                                    eoLinkedResource = new LinkedResource(stream);
                                }
                                catch
                                {
                                    // Disposes the stream only when no LinkedResource could take
                                    // it over; once created, the resource owns the stream.
                                    if (stream != null)
                                        stream.Dispose();
                                    throw;
                                }
                                // The content id is the object's name, so an HTML body can refer
                                // to it as cid:name; the content type name carries the file name
                                // taken from the path.
                                eoLinkedResource.ContentId = eo.Name;
                                eoLinkedResource.ContentType.Name = Path.GetFileName(path);
                                dataView.LinkedResources.Add(eoLinkedResource);
                            }
                            catch
                            {

                                // A resource that failed to reach the view is disposed here before
                                // the exception is rethrown.
                                if (eoLinkedResource != null)
                                    eoLinkedResource.Dispose();
                                throw;
                            }
                        }
                    }

                    message.AlternateViews.Add(dataView);
                }


                return message;
            }
            catch
            {
                if (message != null)
                    message.Dispose();
                throw;
            }
        }
    }
}
