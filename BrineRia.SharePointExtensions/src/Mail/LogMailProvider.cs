/*
 * Builds a MailMessage from an incoming message object without delivering it: it logs the
 * recipients and subject, and when a save path is configured it writes the message to an .eml
 * file. Initialize reads the from, savepath and assystem settings into fields that Send and
 * SaveMessage use later, so it has to run before any sending. Send accepts an ISmtpMessageCreator
 * or an ISimpleMessageObject, passes the resulting message to SaveMessage and disposes it
 * afterwards. Save writes the message through the runtime's internal MailWriter via reflection, or
 * through a pickup-directory SmtpClient where that type does not exist.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net.Mail;
using System.Reflection;
using BrineRia.Common.Logging;
using BrineRia.Common.Utils;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Mail
{
    public sealed class LogMailProvider : MailProvider
    {
        /* DATEN */
        private string from;
        /// <summary>
        /// Null or empty means messages are only logged and never written to disk.
        /// </summary>
        private string savepath;
        /// <summary>
        /// When true, writing the file runs inside SPSecurity.RunWithElevatedPrivileges; it stays
        /// false unless "assystem" is configured.
        /// </summary>
        private bool asSystemAccount;

        //parameterloser Konstruktor
        public LogMailProvider()
        {
        }

        //Konstruktor, für Default-Instanz
        internal LogMailProvider(string name)
        {
            // An empty collection lets every setting take its default: name "Log Mail", sender
            // "log", no save path and no elevation.
            Initialize(name, new NameValueCollection());
        }

        public override void Initialize(string name, System.Collections.Specialized.NameValueCollection config)
        {

            if (s_log.IsDebugEnabled)
            {
                s_log.Debug(String.Format("[LogMailProvider] Initializing, name '{0}'", name));
            }

            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            if (string.IsNullOrEmpty(name))
            {
                name = "Log Mail";
            }

            if (string.IsNullOrEmpty(config["description"]))
            {
                config.Add("description", "Logging Mails without send");
            }

            from = config["from"];

            if (string.IsNullOrEmpty(from))
            {
                from = "log";
            }

            savepath = config["savepath"];
            // Only a non-null setting is resolved; an empty string stays empty, and Send then
            // skips saving.
            if (savepath != null)
                savepath = PathUtility.ResolvePath(savepath);

            if (!string.IsNullOrEmpty(config["assystem"]))
            {
                // bool.Parse accepts only "true" or "false" (case-insensitive), so any other value
                // makes Initialize throw a FormatException.
                asSystemAccount = bool.Parse(config["assystem"]);
            }

            base.Initialize(name, config);
        }

        public override bool SupportsRequirement(SenderRequirement requirement)
        {
            // Every requirement is reported as supported, because nothing is actually delivered.
            return true;
        }

        //wird bei jeder Implementierung überschrieben -- > sendet Email
        public override MessageResult Send(IMessageObject messageObject)
        {
            // Starts as Done and becomes Fatal, carrying the exception message, only when the try
            // block throws.
            MessageResult result = new MessageResult(MessageResult.Level.Done);
            MailMessage msg = null;

            try
            {
                // ISmtpMessageCreator is checked first, so an object that implements both
                // interfaces is built by its own CreateMessage.
                if (messageObject is ISmtpMessageCreator)
                {
                    msg = ((ISmtpMessageCreator)messageObject).CreateMessage();
                }
                else if (messageObject is ISimpleMessageObject)
                {
                    msg = CreateMessage((ISimpleMessageObject)messageObject);
                }
                else
                {
                    throw new NotSupportedException(
                        String.Format("Unknown message object {0} for sender", messageObject.GetType().FullName));
                }

                s_log.Info(String.Format("Send mail to '{0}'; subject: {1}", msg.To, msg.Subject));
                // SaveMessage catches and logs its own errors, so a failed save never turns the
                // result into Fatal.
                if (!String.IsNullOrEmpty(savepath))
                    SaveMessage(msg);
            }
            catch (Exception e)
            {
                if (s_log.IsErrorEnabled)
                {
                    s_log.Error("Failed to send message", e);
                }

                result = new MessageResult(MessageResult.Level.Fatal, e.Message);
            }
            finally
            {
                if (msg != null)
                    msg.Dispose();
            }

            return result;
        }

        private void SaveMessage(MailMessage msg)
        {
            try
            {
                SPSecurity.CodeToRunElevated saveCodeToRun = null;
                {
                    // A message without a From address gets the configured sender, so the saved
                    // file always has a From header.
                    if (msg.From == null)
                        msg.From = new MailAddress(from);
                    // The "n" format gives the GUID as 32 hex digits without hyphens, so every
                    // call produces a new file name such as mail_<32 digits>.eml.
                    string fileName = Path.Combine(savepath, String.Format("mail_{0:n}.eml", Guid.NewGuid()));
                    if (asSystemAccount)
                    {
                        if (saveCodeToRun == null)
                            saveCodeToRun = new SPSecurity.CodeToRunElevated(delegate { Save(msg, fileName); });
                        SPSecurity.RunWithElevatedPrivileges(saveCodeToRun);
                    }
                    else
                        Save(msg, fileName);
                }
            }
            catch (Exception ex)
            {
                if (s_log.IsErrorEnabled)
                {
                    // The error is logged and swallowed, and the caller still sees the message as
                    // done.
                    s_log.Error("Failed to save message.", ex);
                }
            }
        }

        private static void Save(MailMessage message, string fileName)
        {
            Assembly assembly = typeof(SmtpClient).Assembly;
            // The lookup is by name and returns null when the runtime's System.dll has no such
            // internal type.
            Type _mailWriterType = assembly.GetType("System.Net.Mail.MailWriter");
            if (_mailWriterType == null)
            {
                // Mono has no MailWriter: its SmtpClient writes the message into a pickup folder, from where it is moved to fileName
                string folder = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName));
                Directory.CreateDirectory(folder);
                new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = folder }.Send(message);
                // The folder is named after the unique file name, so it holds only the file
                // SmtpClient just wrote. That file is at index 0, and moving it leaves the folder
                // empty for Directory.Delete.
                File.Move(Directory.GetFiles(folder)[0], fileName);
                Directory.Delete(folder);
                return;
            }
            //两个参数分别是目标文件和创建模式
            using (FileStream _fileStream = new FileStream(fileName, FileMode.Create))
            {
                //constructor is internal
                ConstructorInfo _mailWriterContructor = _mailWriterType.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(Stream) }, null);
                // The writer wraps the file stream, so everything it emits goes straight into the
                // .eml file.
                object _mailWriter = _mailWriterContructor.Invoke(new object[] { _fileStream });
                //Send is internal
                MethodInfo _sendMethod = typeof(MailMessage).GetMethod("Send", BindingFlags.Instance | BindingFlags.NonPublic);
                // The internal MailMessage.Send writes the headers and body through the given
                // writer instead of sending them over the network.
                _sendMethod.Invoke(message, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { _mailWriter, true }, null);
                MethodInfo _closeMethod = _mailWriter.GetType().GetMethod("Close", BindingFlags.Instance | BindingFlags.NonPublic);
                // The writer is closed before the using block disposes the stream, so its
                // remaining output reaches the file.
                _closeMethod.Invoke(_mailWriter, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { }, null);
            }
        }

        //erstellt aus der uebergebenen SimpleMessageObject eine MailMessage
        private MailMessage CreateMessage(ISimpleMessageObject messageObject)
        {
            if (s_log.IsInfoEnabled)
            {
                s_log.Info(String.Format("CreateMessage with Subject '{0}' via LogMailSender.", messageObject.Subject));
            }

            MailMessage msg = new MailMessage();

            if (string.IsNullOrEmpty(messageObject.From) == false)
            {
                // The same address serves as both Sender and From; without one in the message
                // object, the configured from address is used.
                MailAddress ma = new MailAddress(messageObject.From);
                msg.Sender = ma;
                msg.From = ma;
            }
            else
            {
                MailAddress ma = new MailAddress(this.from);
                msg.Sender = ma;
                msg.From = ma;
            }

            msg.Subject = messageObject.Subject;
            msg.Body = messageObject.Body;
            // BodyFormat is the format set on the provider; only Html marks the body as HTML, and
            // every other format is sent as plain text.
            msg.IsBodyHtml = BodyFormat == MailFormat.Html;

            if (messageObject.To != null)
            {
                foreach (String to in messageObject.To)
                {
                    // MailAddressCollection.Add parses each string, so an entry may hold several
                    // comma-separated addresses; a null To list leaves the message without
                    // recipients.
                    msg.To.Add(to);
                }
            }

            return msg;
        }

        /// <summary>
        /// One logger is shared by all instances of the provider.
        /// </summary>
        private static readonly BrineRia.Common.Logging.ILog s_log = LogFactory.GetLogger(typeof(LogMailProvider));

    }
}
