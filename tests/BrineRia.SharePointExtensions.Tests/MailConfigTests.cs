/*
 * Tests of the mail service, message templates, configuration section handlers and related
 * utilities. Facts that need a farm call Call, which hands configuration sections to
 * ConfiguredDomain.Run<HostCall>. HostCall writes a MailTest feature into a hive under the run's
 * directory and starts the host to activate it. HostCallReceiver then invokes the static method of
 * MailConfigTests named by the Method property and writes its return value to result.log, which
 * the asserts read back from Call's output. SmtpListener records the SMTP conversations so facts
 * can check envelopes and headers, and facts that need no farm call the classes directly.
 */
namespace BrineRia.SharePointExtensions.Tests
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Configuration;
    using System.Configuration.Provider;
    using System.Globalization;
    using System.Linq;
    using System.IO;
    using System.Net;
    using System.Net.Mail;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Security;
    using System.Text;
    using System.Threading;
    using System.Web;
    using System.Xml;
    using BrineRia.Common.Logging;
    using BrineRia.Common.Security;
    using BrineRia.Common.Tests;
    using BrineRia.SharePointExtensions.Galleries;
    using BrineRia.SharePointExtensions.Mail;
    using Microsoft.BusinessData.Infrastructure.SecureStore;
    using Microsoft.Office.SecureStoreService.Server;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.Win32;
    using Xunit;

    /// <summary>
    /// A small SMTP server on 127.0.0.1 at a free port; keeps each mail it is given (envelope and data).
    /// </summary>
    internal sealed class SmtpListener : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free loopback port; Port reads the real one from
        /// LocalEndpoint once the listener has started.
        /// </summary>
        private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Each entry is one whole mail: every command line the client sent before DATA, including
        /// the RCPT TO lines, followed by the data lines. Facts assert on these strings. Entries
        /// are added under a lock on this list.
        /// </summary>
        public readonly List<string> Mails = new List<string>();

        public SmtpListener()
        {
            // Start runs in the constructor, so the listener is bound and Port is valid before any
            // provider configuration is built from it.
            m_listener.Start();
            // A background thread does not keep the process alive, and it serves clients one after
            // another, never in parallel.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
        }

        private void Serve()
        {
            try
            {
                // Accepts clients until Dispose stops the listener. The blocked AcceptTcpClient
                // then throws SocketException or ObjectDisposedException, which is caught and ends
                // the thread without error.
                while (true)
                {
                    // Disposing the client after Converse closes the connection, so the next
                    // client is only accepted once the previous one has quit or gone.
                    using (TcpClient client = m_listener.AcceptTcpClient())
                    {
                        Converse(client);
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Answers one client until it quits; a client that goes away ends the talk.
        /// </summary>
        private void Converse(TcpClient client)
        {
            // An IOException from a client that drops the connection is swallowed, so one broken
            // client does not end Serve.
            try
            {
                StreamReader reader = new StreamReader(client.GetStream());
                // The reader and the writer share one stream. AutoFlush sends each reply before
                // the next read, since the client waits for it. CRLF is the line ending SMTP
                // requires.
                StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                // The client waits for a 220 greeting before it sends its first command.
                writer.WriteLine("220 localhost");
                StringBuilder mail = new StringBuilder();
                string line;
                // Each command before QUIT is added to the mail buffer, so a stored mail opens
                // with its envelope (MAIL FROM, RCPT TO). A null line means the client closed the
                // stream.
                while ((line = reader.ReadLine()) != null && !line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase))
                {
                    mail.AppendLine(line);
                    // After the 354 reply, data lines are read up to a line holding only a dot.
                    // The dot itself is not stored, and lines are kept as sent.
                    if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                    {
                        writer.WriteLine("354 end with .");
                        while ((line = reader.ReadLine()) != null && line != ".")
                        {
                            mail.AppendLine(line);
                        }
                        // The lock guards the shared list, which the serving thread fills and the
                        // test thread reads.
                        lock (Mails)
                        {
                            Mails.Add(mail.ToString());
                        }
                        // Clearing the buffer makes a second mail on the same connection start
                        // with only its own envelope.
                        mail.Clear();
                    }
                    // Every command, including EHLO, each RCPT TO and the end of data, gets 250,
                    // so any sender or recipient is accepted.
                    writer.WriteLine("250 ok");
                }
                // If the stream ended rather than QUIT arriving, this write can throw IOException,
                // which the catch below absorbs.
                writer.WriteLine("221 bye");
            }
            catch (IOException)
            {
            }
        }

        public void Dispose()
        {
            m_listener.Stop();
        }
    }

    /// <summary>
    /// Runs the host as its users run it (SharePointHost.Program.Main, with the configuration the test wrote as the web
    /// application's web.config) and activates the feature MailTest of a hive of the test, whose receiver calls the method
    /// of <see cref="MailConfigTests"/> named by the argument; what the method returns is written to result.log.
    /// </summary>
    public sealed class HostCall : MarshalByRefObject, IDomainJob
    {
        /// <summary>
        /// Used as the Id in feature.xml. FillTemplates also passes it to MessageTemplateContext,
        /// so templates are looked up in this feature's folder and properties.
        /// </summary>
        public const string FeatureId = "5b9a3c1e-2f4d-4e6a-8b0c-7d1e9f3a5c21";

        /// <summary>
        /// dir is the run's working directory and argument the name of the MailConfigTests method
        /// to run. The method's result travels through result.log, not through this return value.
        /// </summary>
        public string Run(string dir, string argument)
        {
            string feature = Path.Combine(dir, "hive", "TEMPLATE", "FEATURES", "MailTest");
            // The mails subfolder holds the file templates, welcome.html and its de variant.
            Directory.CreateDirectory(Path.Combine(feature, "mails"));
            // The feature is web scoped and its receiver is HostCallReceiver from this assembly.
            // The mails.* properties set up template lookup: FillTemplates expects reminder and
            // memo to come from web files matching custompath, and note to come from the inline
            // subject and body properties.
            File.WriteAllText(Path.Combine(feature, "feature.xml"), "<Feature xmlns=\"http://schemas.microsoft.com/sharepoint/\" Id=\"" + FeatureId
                + "\" Title=\"Mail test\" Scope=\"Web\" ReceiverAssembly=\"" + typeof(HostCall).Assembly.FullName + "\" ReceiverClass=\"" + typeof(HostCallReceiver).FullName
                + "\"><Properties><Property Key=\"mails.localize\" Value=\"true\"/><Property Key=\"mails.customize\" Value=\"true\"/>"
                + "<Property Key=\"mails.custompath\" Value=\"~sitecollection/{0}.txt\"/>"
                + "<Property Key=\"mails.note\" Value=\"true\"/><Property Key=\"mails.note.subject\" Value=\"Note for {Name}\"/>"
                + "<Property Key=\"mails.note.body\" Value=\"Dear {Name:HTML}\"/></Properties></Feature>");
            // Header lines before the blank line become Subject and To. The fact expects
            // IsBodyHtml true for this .html template and expects {{literal}} to come out as
            // {literal}.
            File.WriteAllText(Path.Combine(feature, "mails", "welcome.html"), "Subject: Welcome {Name}\nTo: {Address}\n\n<p>Hello {Name}, {{literal}}</p>");
            // The de variant has no To header, so once the context culture is de-DE the message
            // comes out with an empty To.
            File.WriteAllText(Path.Combine(feature, "mails", "welcome.de.html"), "Subject: Willkommen {Name}\n\n<p>Hallo {Name}</p>");
            // The Method= and Dir= arguments end up as feature properties, which the receiver
            // reads by those names.
            SharePointHost.Program.Main(new[] { "--hive", Path.Combine(dir, "hive"), "activate", "MailTest", "Method=" + argument, "Dir=" + dir });
            return string.Empty;
        }
    }

    public sealed class HostCallReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            string result;
            // Wraps the web the feature was activated on. SetContext makes it current, so
            // GetCurrentWeb and GetCurrentSite in the invoked methods return it.
            using (SharePointContext context = SharePointContext.CreateContext((SPWeb)properties.Feature.Parent))
            {
                SharePointContext.SetContext(context);
                try
                {
                    // GetMethod by name finds the public static method, hence the null target; Dir
                    // is passed as its one argument.
                    result = (string)typeof(MailConfigTests).GetMethod(properties.Feature.Properties["Method"].Value).Invoke(null, new object[] { properties.Feature.Properties["Dir"].Value });
                }
                catch (TargetInvocationException ex)
                {
                    // An exception inside the invoked method arrives wrapped in
                    // TargetInvocationException. Its inner exception's text becomes the result, so
                    // a failing fact shows the real error in its output.
                    result = ex.InnerException.ToString();
                }
            }
            // Written after the context is disposed. WriteAllText replaces any earlier result.log.
            File.WriteAllText(Path.Combine(properties.Feature.Properties["Dir"].Value, "result.log"), result);
        }
    }

    public class MailConfigTests
    {
        /// <summary>
        /// Registers MailServiceConfiguration and four providers. smtp is the default and sets its
        /// own From. split and sharepoint both allow at most two recipients per mail. log writes
        /// .eml files that SendThroughEachProvider later reads from the run directory. No entry
        /// sets a port; the first Call overload adds one through system.net mailSettings.
        /// </summary>
        private const string Providers = "<configSections><sectionGroup name=\"BrineRia.MailService\"><section name=\"Configuration\""
            + " type=\"BrineRia.SharePointExtensions.Mail.MailServiceConfiguration, BrineRia.SharePointExtensions\"/></sectionGroup></configSections>"
            + "<BrineRia.MailService><Configuration defaultProvider=\"smtp\"><providers>"
            + "<add name=\"smtp\" type=\"BrineRia.SharePointExtensions.Mail.SmtpMailProvider, BrineRia.SharePointExtensions\" server=\"127.0.0.1\" from=\"sender@example.com\"/>"
            + "<add name=\"split\" type=\"BrineRia.SharePointExtensions.Mail.SmtpMailProvider, BrineRia.SharePointExtensions\" server=\"127.0.0.1\" maxrecipient=\"2\"/>"
            + "<add name=\"sharepoint\" type=\"BrineRia.SharePointExtensions.Mail.SharePointMailProvider, BrineRia.SharePointExtensions\" maxrecipient=\"2\"/>"
            + "<add name=\"log\" type=\"BrineRia.SharePointExtensions.Mail.LogMailProvider, BrineRia.SharePointExtensions\" savepath=\"$DIR\" from=\"log@example.com\"/>"
            + "</providers></Configuration></BrineRia.MailService>";

        /// <summary>
        /// Runs the job method in a domain whose configuration has the mail providers and points System.Net.Mail at the listener.
        /// </summary>
        private static string Call(string method, SmtpListener listener, string providers = Providers)
        {
            // The system.net mailSettings network element points SMTP clients at the listener's
            // port on 127.0.0.1.
            return Call(method, providers + "<system.net><mailSettings><smtp><network host=\"127.0.0.1\" port=\"" + listener.Port + "\"/></smtp></mailSettings></system.net>");
        }

        /// <summary>
        /// Runs the job method in a domain whose configuration has the sections; returns what it returned.
        /// </summary>
        private static string Call(string method, string sections = "")
        {
            // Every run gets the SharePointHost.DataFolder app setting; sections is the rest of
            // the configuration for the domain.
            return ConfiguredDomain.Run<HostCall>("<add key=\"SharePointHost.DataFolder\" value=\"$DIR/data\"/>", string.Empty, string.Empty, method, sections);
        }

        /// <summary>
        /// AddEmails takes a list split at commas and semicolons. Subject and body are fixed, so
        /// only the recipients differ between sends.
        /// </summary>
        private static TextMessage Message(string to)
        {
            TextMessage message = new TextMessage();
            message.To.AddEmails(to);
            message.Subject = "Report";
            message.Body = "All is well.";
            return message;
        }

        /// <summary>
        /// A message that was sent with an empty Message formats as "True " with a trailing space.
        /// Two such results joined by a space therefore read "True  True", with two spaces, as
        /// several asserts expect.
        /// </summary>
        private static string Result(MessageResult result)
        {
            return result.IsSent + " " + result.Message;
        }

        /// <summary>
        /// The order matters. The first sharepoint send runs before the farm has mail settings, so
        /// it fails. UpdateMailSettings then sets the farm's server, sender and code page 65001
        /// (UTF-8), and the later sharepoint send succeeds. MailService.Send without a name uses
        /// the default provider, smtp.
        /// </summary>
        public static string SendThroughEachProvider(string dir)
        {
            StringBuilder result = new StringBuilder();
            result.AppendLine("no server: " + Result(MailService.Create("sharepoint").Send(Message("zero@example.com"))));
            SharePointContext.GetCurrentSite().WebApplication.UpdateMailSettings("127.0.0.1", "farm@example.com", null, 65001);
            result.AppendLine("smtp: " + Result(MailService.Send(Message("one@example.com"))));
            result.AppendLine("sharepoint: " + Result(MailService.Create("sharepoint").Send(Message("two@example.com"))));
            result.AppendLine("log: " + Result(MailService.Create("log").Send(Message("three@example.com"))));
            // The log provider's .eml files are listed as name, colon, then content, which the
            // regex in the fact matches.
            foreach (string file in Directory.GetFiles(dir, "*.eml"))
            {
                result.AppendLine(Path.GetFileName(file) + ":" + File.ReadAllText(file));
            }
            return result.ToString();
        }

        /// <summary>
        /// Only the smtp and the second sharepoint send reach the listener, so it holds exactly two
        /// mails. The smtp mail carries the From set on its provider entry, and the sharepoint mail
        /// carries the farm's sender.
        /// </summary>
        [Fact]
        public void MailServiceSendsThroughTheSmtpSharePointAndLogProviders()
        {
            using (SmtpListener listener = new SmtpListener())
            {
                string output = Call("SendThroughEachProvider", listener);
                Assert.Contains("smtp: True", output);
                Assert.Contains("no server: False SharePoint did not send the mail", output);
                Assert.Contains("sharepoint: True", output);
                Assert.Contains("log: True", output);
                Assert.Matches("mail_[0-9a-f]{32}\\.eml:(.|\\n)*To: three@example.com", output);
                Assert.Equal(2, listener.Mails.Count);
                Assert.Contains("RCPT TO:<one@example.com>", listener.Mails[0]);
                Assert.Contains("From: sender@example.com", listener.Mails[0]);
                Assert.Contains("RCPT TO:<two@example.com>", listener.Mails[1]);
                Assert.Contains("From: farm@example.com", listener.Mails[1]);
            }
        }

        /// <summary>
        /// quiet has an Error threshold and only receives a warning. The fact expects one mail in
        /// all, so quiet's Send mails nothing. log takes a format of "{2}: {3}", and the fact
        /// expects its warning and error lines but not the info line. Its second Send adds no mail,
        /// so the buffer is mailed once.
        /// </summary>
        public static string SendLogLines(string dir)
        {
            MailLog quiet = new MailLog();
            quiet.To.AddEmail("admin@example.com");
            quiet.Threshold = LogLevel.Error;
            quiet.Warn("only a warning");
            quiet.Send();
            MailLog log = new MailLog("{2}: {3}");
            log.To.AddEmail("admin@example.com");
            log.Info("below the switch level");
            log.Warn("disk low");
            log.Error("job failed", new InvalidOperationException("boom"));
            log.Send();
            log.Send();
            return string.Empty;
        }

        [Fact]
        public void MailLogMailsItsBufferedLinesOnceItsThresholdIsReached()
        {
            using (SmtpListener listener = new SmtpListener())
            {
                Call("SendLogLines", listener);
                Assert.Single(listener.Mails);
                Assert.Contains("RCPT TO:<admin@example.com>", listener.Mails[0]);
                // The subject names the highest level that was logged, Error.
                Assert.Contains("Subject: LogReport: Error", listener.Mails[0]);
                Assert.Contains("WARN: disk low", listener.Mails[0]);
                Assert.Contains("ERROR: job failed", listener.Mails[0]);
                Assert.DoesNotContain("below the switch level", listener.Mails[0]);
            }
        }

        /// <summary>
        /// The fact passes an empty provider string, so there is no mail section and both sends go
        /// through the farm settings. An explicit From is kept, and a message without one gets the
        /// farm's sender.
        /// </summary>
        public static string SendWithoutSection(string dir)
        {
            SharePointContext.GetCurrentSite().WebApplication.UpdateMailSettings("127.0.0.1", "farm@example.com", null, 65001);
            TextMessage withFrom = Message("one@example.com");
            withFrom.From = "me@example.com";
            return Result(MailService.Send(withFrom)) + " " + Result(MailService.Send(Message("two@example.com")));
        }

        [Fact]
        public void WithoutASectionMailsGoThroughTheFarmsSettings()
        {
            using (SmtpListener listener = new SmtpListener())
            {
                // Both results are "True " with an empty message, so result.log holds "True
                // True".
                Assert.Contains("result.log:True  True", Call("SendWithoutSection", listener, string.Empty));
                Assert.Equal(2, listener.Mails.Count);
                Assert.Contains("From: me@example.com", listener.Mails[0]);
                Assert.Contains("From: farm@example.com", listener.Mails[1]);
            }
        }

        /// <summary>
        /// The fact makes sharepoint the default. The plain message goes through it with the farm's
        /// sender. The MailMessage with an attachment needs a feature SharePointMailProvider lacks
        /// (see the provider fact below), so it goes to a provider that can send it, and the
        /// listener sees the attachment's file name.
        /// </summary>
        public static string ChooseByRequirement(string dir)
        {
            SharePointContext.GetCurrentSite().WebApplication.UpdateMailSettings("127.0.0.1", "farm@example.com", null, 65001);
            MailMessage withAttachment = new MailMessage("me@example.com", "two@example.com", "Files", "See the file.");
            withAttachment.Attachments.Add(Attachment.CreateAttachmentFromString("a,b", "data.csv"));
            return Result(MailService.Send(Message("one@example.com"))) + " " + Result(MailService.Send(new MailMessageObject(withAttachment)));
        }

        [Fact]
        public void AMessageTheDefaultProviderCannotSendGoesToTheFirstProviderThatCan()
        {
            using (SmtpListener listener = new SmtpListener())
            {
                // Replace swaps only the defaultProvider attribute; the provider list is left as
                // it is.
                Assert.Contains("result.log:True  True", Call("ChooseByRequirement", listener, Providers.Replace("defaultProvider=\"smtp\"", "defaultProvider=\"sharepoint\"")));
                Assert.Equal(2, listener.Mails.Count);
                Assert.Contains("From: farm@example.com", listener.Mails[0]);
                Assert.Contains("RCPT TO:<two@example.com>", listener.Mails[1]);
                Assert.Contains("filename=data.csv", listener.Mails[1]);
            }
        }

        /// <summary>
        /// Five recipients with maxrecipient 2 become mails of 2, 2 and 1, first through split and
        /// then through sharepoint, whose result is not recorded. A message with both To and Cc
        /// cannot be split, so split returns False with its message.
        /// </summary>
        public static string SplitByRecipientCount(string dir)
        {
            SharePointContext.GetCurrentSite().WebApplication.UpdateMailSettings("127.0.0.1", "farm@example.com", null, 65001);
            const string to = "a@example.com,b@example.com;c@example.com,d@example.com,e@example.com";
            string result = Result(MailService.Create("split").Send(Message(to)));
            MailService.Create("sharepoint").Send(Message(to));
            TextMessage withCc = Message("a@example.com,b@example.com,c@example.com");
            withCc.Cc.AddEmails("d@example.com,e@example.com");
            return result + " | " + Result(MailService.Create("split").Send(withCc));
        }

        [Fact]
        public void ProvidersSplitTheRecipientsIntoMailsOfAtMostMaxRecipient()
        {
            using (SmtpListener listener = new SmtpListener())
            {
                // The output begins with the result.log prefix. Then comes split's "True ", then "
                // | ", then the failure for the To plus Cc message.
                Assert.Contains(":True  | False Splitting message with multipe to/cc/bcc is not supported.", Call("SplitByRecipientCount", listener));
                // "RCPT TO:<" is nine characters, so Substring(9, 1) takes the first letter of
                // each recipient. Six mails of "a b", "c d", "e" prove both providers split the
                // same way.
                Assert.Equal(new[] { "a b", "c d", "e", "a b", "c d", "e" }, listener.Mails.Select(mail => string.Join(" ", mail.Split('\n')
                    .Where(line => line.StartsWith("RCPT")).Select(line => line.Substring(9, 1)))));
            }
        }

        public static string FillTemplates(string dir)
        {
            SPWeb web = SharePointContext.GetCurrentWeb();
            // A web file matching the feature's custompath. Its Cc header fills Cc, and the Due
            // format string makes the date independent of culture.
            web.Files.Add("reminder.txt", Encoding.UTF8.GetBytes("Subject: Reminder for {Name}\nCc: boss@example.com\n\nDue {Due:yyyy-MM-dd}, {Name}."));
            // The value for Name holds angle brackets, so the expected lines show where HTML
            // encoding applies.
            MessageTemplateContext context = new MessageTemplateContext(web, new Guid(HostCall.FeatureId));
            context["Name"] = "Ann <A>";
            context["Address"] = "ann@example.com";
            context["Due"] = new DateTime(2026, 12, 24);
            StringBuilder result = new StringBuilder();
            // welcome comes from the feature folder, reminder from the web file and note from the
            // feature properties. The culture switches to de-DE after the first round, so the
            // second welcome picks welcome.de.html. reminder and note have no de variant and come
            // out unchanged.
            foreach (string name in new[] { "welcome", "reminder", "note", "welcome" })
            {
                TextMessage message = MessageTemplate.NewTextMessage(context, name);
                // Each line reads Subject | To | Cc | IsBodyHtml | Body.
                result.AppendLine(name + ": " + message.Subject + " | " + message.To + " | " + message.Cc + " | " + message.IsBodyHtml + " | " + message.Body);
                context.Culture = new CultureInfo("de-DE");
            }
            // memo.txt has no blank line after its Subject line, yet the fact expects both
            // following lines in the body.
            web.Files.Add("memo.txt", Encoding.UTF8.GetBytes("Subject: Memo\nDue {Due:yyyy-MM-dd}\nThanks, {Name}"));
            result.AppendLine("memo: " + MessageTemplate.NewTextMessage(context, "memo").Body);
            try
            {
                // A name found in none of the sources throws MessageTemplateException, whose
                // message the fact checks.
                MessageTemplate.NewTextMessage(context, "missing");
            }
            catch (MessageTemplateException ex)
            {
                result.AppendLine(ex.Message);
            }
            return result.ToString();
        }

        [Fact]
        public void TemplatesComeFromWebFilesTheFeatureFolderOrFeatureProperties()
        {
            string output = Call("FillTemplates");
            // In the HTML body {Name} is encoded, while the subject keeps the raw value.
            // {{literal}} comes out as {literal}.
            Assert.Contains("welcome: Welcome Ann <A> | ann@example.com |  | True | <p>Hello Ann &lt;A&gt;, {literal}</p>", output);
            Assert.Contains("reminder: Reminder for Ann <A> |  | boss@example.com | False | Due 2026-12-24, Ann <A>.", output);
            // note's body uses {Name:HTML} but is not HTML, and the value is inserted as it is.
            Assert.Contains("note: Note for Ann <A> |  |  | False | Dear Ann <A>", output);
            Assert.Contains("welcome: Willkommen Ann <A> |  |  | True | <p>Hallo Ann &lt;A&gt;</p>", output);
            Assert.Contains("memo: Due 2026-12-24\nThanks, Ann <A>\n", output);
            Assert.Contains("No message template 'missing' found.", output);
        }

        [Fact]
        public void AddressListsSplitAtCommasAndSemicolonsAndBadAddressesThrow()
        {
            TextMessage message = new TextMessage();
            // Commas and semicolons both split, surrounding spaces are dropped and the empty entry
            // between two commas is skipped. A later AddEmails call appends to the list.
            message.To.AddEmails("a@example.com; b@example.com,,c@example.com");
            message.To.AddEmails("d@example.com");
            Assert.Equal(new[] { "a@example.com", "b@example.com", "c@example.com", "d@example.com" }, ((ISimpleMessageObject)message).To);
            // ContainsEmail ignores case.
            Assert.True(message.To.ContainsEmail("B@EXAMPLE.COM"));
            // AddEmailName returns false for an empty address instead of adding it.
            Assert.False(message.To.AddEmailName(string.Empty, "Nobody"));
            Assert.Throws<FormatException>(() => message.To.AddEmails("not an address"));
            // To alone requires nothing. Setting Cc and From adds both flags, which providers are
            // matched against.
            Assert.Equal(SenderRequirement.None, message.Requires);
            message.Cc.AddEmail("e@example.com");
            message.From = "f@example.com";
            Assert.Equal(SenderRequirement.From | SenderRequirement.Cc, message.Requires);
        }

        [Fact]
        public void PlaceholdersAreFilledFormattedAndEncodedForHtml()
        {
            // A template built in code needs no web, so the context is given a null SPWeb.
            MessageTemplate template = MessageTemplate.Create();
            // {{Name}} yields a literal {Name}. An unknown key such as {Missing} becomes empty,
            // which leaves the subject ending in a space. The format after the colon is applied to
            // the date value.
            template.Subject = "{Name} on {Due:dd.MM.yyyy} {{Name}} {Missing}";
            // With IsBodyHtml set, plain {Name} is HTML-encoded, {Name:HTML} inserts the raw
            // value, and {Name:TEXT3} gives "Bob", the first three characters.
            template.Body = "<p>{Name}</p> {Name:HTML} {Name:TEXT3}";
            template.IsBodyHtml = true;
            // The To line is filled first and then split at the semicolon into two addresses.
            template.To = "{Address};x@example.com";
            MessageTemplateContext context = new MessageTemplateContext((SPWeb)null);
            context["Name"] = "Bob & <b>Co</b>";
            context["Due"] = new DateTime(2026, 1, 2);
            context["Address"] = "bob@example.com";
            TextMessage message = (TextMessage)template.CreateMessage(context);
            Assert.Equal("Bob & <b>Co</b> on 02.01.2026 {Name} ", message.Subject);
            Assert.Equal("<p>Bob &amp; &lt;b&gt;Co&lt;/b&gt;</p> Bob & <b>Co</b> Bob", message.Body);
            Assert.Equal(new[] { "bob@example.com", "x@example.com" }, ((ISimpleMessageObject)message).To);
        }

        /// <summary>
        /// {0} may carry a sub-namespace, as "Galleries.GalleryConfigurationSection" does.
        /// </summary>
        private const string Handlers = "BrineRia.SharePointExtensions.{0}, BrineRia.SharePointExtensions";

        /// <summary>
        /// Builds one section declaration whose type resolves in the BrineRia.SharePointExtensions
        /// assembly.
        /// </summary>
        private static string Section(string name, string handler)
        {
            return "<section name=\"" + name + "\" type=\"" + string.Format(Handlers, handler) + "\"/>";
        }

        public static string ReadSections(string dir)
        {
            // MONO_REGISTRY_PATH points Mono's registry at a folder under the run directory, so
            // the key written below stays inside this run.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(dir, "registry"));
            SPFarm farm = SPFarm.Local;
            // The value is encrypted with the farm's id in N format and prefixed with "farm:". The
            // fact expects it to read back as "farmuser" both through the registry and through a
            // farm property.
            string farmUser = "farm:" + new SymmetricEncryptionHelper().EncryptData(farm.Id.ToString("N"), "farmuser");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\BrineRia"))
            {
                // The Access section's password "registry:SOFTWARE\BrineRia,Password" reads this
                // value.
                key.SetValue("Password", farmUser);
            }
            farm.Properties["svc.user"] = farmUser;
            // The first six characters of Encrypt's result are dropped. The Properties section
            // reads svc.key with encryption "crypt", and the fact expects "k3y".
            farm.Properties["svc.key"] = SecureConfigurationUtility.Encrypt("k3y", "crypt").Substring(6);
            farm.Update();
            SecureString user = new SecureString();
            SecureString password = new SecureString();
            // Username and password for the secure store application "Payroll", which the
            // SecureStore section names.
            Array.ForEach("payroll".ToCharArray(), user.AppendChar);
            Array.ForEach("pay".ToCharArray(), password.AppendChar);
            ((SecureStoreProvider)SecureStoreProviderFactory.Create()).SetCredentials("Payroll", new SecureStoreCredentialCollection(new ISecureStoreCredential[]
                { new SecureStoreCredential(user, SecureStoreCredentialType.UserName), new SecureStoreCredential(password, SecureStoreCredentialType.Password) }));
            StringBuilder result = new StringBuilder();
            foreach (string name in new[] { "BrineRia.Access", "BrineRia.AccessProperty", "BrineRia.SecureStore" })
            {
                var access = AccessUtility.GetConfiguration(name);
                NetworkCredential credential = (NetworkCredential)AccessUtility.CreateCredentials(access);
                result.AppendLine(name + ": " + access + " " + access.Password + " " + access.Type + " " + credential.Domain + "\\" + credential.UserName);
            }
            // Endpoint falls back to its default because svc.endpoint is unset. Key is decrypted,
            // and Unset has neither value nor default. The fact expects a count of 2, so Unset is
            // left out.
            IDictionary properties = (IDictionary)ConfigurationManager.GetSection("BrineRia.Properties");
            result.AppendLine("properties: " + properties["Endpoint"] + " " + properties["Key"] + " " + properties.Count);
            SharePointListConfiguration list = (SharePointListConfiguration)ConfigurationManager.GetSection("BrineRia.List");
            // AccessCfg keeps the user attribute, which names another section. Field and view keys
            // map to their names.
            result.AppendLine("list: " + list.ListName + " " + list.AccessCfg + " " + ((SharePointFieldConfiguration)list.FieldNames["Due"]).FieldName + " " + list.ViewNames["all"]);
            SharePointMappingConfiguration mapping = (SharePointMappingConfiguration)ConfigurationManager.GetSection("BrineRia.Mapping");
            // An empty name returns the entry without a name attribute, and GetMappingNames lists
            // only the named one.
            result.AppendLine("mapping: " + mapping.GetMapping("tasks").ListName + " " + mapping.GetMapping(string.Empty).ListName + " " + string.Join(",", mapping.GetMappingNames()));
            // GetGallery(null) returns the gallery named by defaultGallery, not the first one
            // listed.
            result.AppendLine("galleries: " + GalleryUtility.GetSection("BrineRia.Galleries").GetGallery(null).Name);
            return result.ToString();
        }

        [Fact]
        public void SectionHandlersReadTheirSectionsAndDecryptTheValues()
        {
            // The Access attributes are encrypted with "crypt", "dpmachine" and "dpuser", and the
            // password is read from the registry. The AccessProperty password points at an unset
            // property, so passwordDefault is used.
            string sections = "<configSections>" + Section("BrineRia.Access", "AccessConfigurationHandler")
                + Section("BrineRia.AccessProperty", "AccessPropertyConfigurationSectionHandler") + Section("BrineRia.SecureStore", "SecureStoreAccessConfigurationSectionHandler")
                + Section("BrineRia.Properties", "PropertyConfigurationSectionHandler") + Section("BrineRia.List", "SharePointListConfigurationHandler")
                + Section("BrineRia.Mapping", "SharePointMappingConfigurationHandler") + Section("BrineRia.Galleries", "Galleries.GalleryConfigurationSection") + "</configSections>"
                + "<BrineRia.Access user=\"" + SecureConfigurationUtility.Encrypt("svc", "crypt") + "\" password=\"registry:SOFTWARE\\BrineRia,Password\" domain=\""
                + SecureConfigurationUtility.Encrypt("CORP", "dpmachine") + "\" type=\"" + SecureConfigurationUtility.Encrypt("windows", "dpuser") + "\"/>"
                + "<BrineRia.AccessProperty user=\"svc.user\" password=\"svc.none\" passwordDefault=\"" + SecureConfigurationUtility.Encrypt("pw", "dpuser") + "\"/>"
                + "<BrineRia.SecureStore application=\"Payroll\"/>"
                + "<BrineRia.Properties><Property name=\"Endpoint\" property=\"svc.endpoint\" default=\"http://default.example/\"/>"
                + "<Property name=\"Key\" property=\"svc.key\" encryption=\"crypt\"/><Property name=\"Unset\" property=\"svc.unset\"/></BrineRia.Properties>"
                + "<BrineRia.List list=\"Tasks\" user=\"BrineRia.Access\"><Field key=\"Due\" name=\"DueDate\"/><View key=\"all\" name=\"All Items\"/></BrineRia.List>"
                + "<BrineRia.Mapping><list name=\"tasks\" list=\"Tasks\"/><list list=\"Default\"/></BrineRia.Mapping>"
                + "<BrineRia.Galleries defaultGallery=\"definitions\"><add name=\"other\" type=\"Directory\" url=\"/tmp\"/><add name=\"definitions\" type=\"Directory\" url=\"/tmp\"/></BrineRia.Galleries>";
            string output = Call("ReadSections", sections);
            Assert.Contains("BrineRia.Access: CORP\\svc* farmuser windows CORP\\svc", output);
            Assert.Contains("BrineRia.AccessProperty: farmuser* pw  \\farmuser", output);
            Assert.Contains("BrineRia.SecureStore: payroll* pay  \\payroll", output);
            Assert.Contains("properties: http://default.example/ k3y 2", output);
            Assert.Contains("list: Tasks BrineRia.Access DueDate All Items", output);
            Assert.Contains("mapping: Tasks Default tasks", output);
            Assert.Contains("galleries: definitions", output);
        }

        /// <summary>
        /// The handlers' Create takes the section's XML node, so this parses the string and returns
        /// the root element.
        /// </summary>
        private static XmlNode Node(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            return document.DocumentElement;
        }

        [Fact]
        public void SectionsInheritFromTheirParentAndMalformedOnesEndAsTheHandlersSay()
        {
            var parent = (SharePointListConfiguration)new SharePointListConfigurationHandler().Create(null, null, Node("<s list=\"Tasks\" site=\"http://localhost/\" type=\"Key\"/>"));
            // Passing parent as the first argument makes the child inherit list, site and type and
            // add its own web and list references.
            var child = (SharePointListConfiguration)new SharePointListConfigurationHandler().Create(parent, null, Node("<s web=\"hr\"><List key=\"up\" name=\"Companies\"/></s>"));
            Assert.Equal("Tasks http://localhost/ hr Key Companies", child.ListName + " " + child.SiteUrl + " " + child.WebName + " " + child.ItemType + " " + child.ListReferences["up"]);
            // An unknown type value throws ArgumentException.
            Assert.Throws<ArgumentException>(() => new SharePointListConfigurationHandler().Create(null, null, Node("<s type=\"Bogus\"/>")));
            // A mapping uri to a file that does not exist yields null names rather than an
            // exception.
            Assert.Null(((SharePointMappingConfiguration)new SharePointMappingConfigurationHandler().Create(null, null, Node("<s uri=\"/nowhere/mapping.xml\"/>"))).GetMappingNames());
            var access = AccessUtility.GetConfiguration("<a user=\"" + SecureConfigurationUtility.Encrypt("svc", "crypt") + "\" domain=\"CORP\" password=\"plain\"/>");
            Assert.Equal("CORP\\svc plain", access.FullUser + " " + access.Password);
            // A password with a colon that is no known prefix is kept as written.
            Assert.Equal("pa:ss", AccessUtility.GetConfiguration("<a user=\"svc\" domain=\"CORP\" password=\"pa:ss\"/>").Password);
            // XML that fails to parse becomes ApplicationException with this text.
            Assert.Contains("Could not parse access configuration", Assert.Throws<ApplicationException>(() => AccessUtility.GetConfiguration("<a user=")).Message);
            // With encryption="false" and the user property missing, userDefault is taken
            // literally, colon and all, with no decryption.
            var defaults = (BrineRia.SharePointExtensions.AccessConfiguration)new AccessPropertyConfigurationSectionHandler().Create(null, null,
                Node("<s encryption=\"false\" user=\"svc.missing\" userDefault=\"crypt:kept\" domainDefault=\"CORP\"/>"));
            Assert.Equal("CORP\\crypt:kept", defaults.FullUser);
            Assert.Null(AccessUtility.CreateCredentials(null, false));
        }

        [Fact]
        public void UnknownProvidersAndBadProviderSettingsEndAsTheCodeSays()
        {
            // An unknown name throws ProviderException naming the provider.
            Assert.Contains("Unable to load MailProvider 'nothing", Assert.Throws<ProviderException>(() => MailService.Create("nothing")).Message);
            Assert.IsType<LogMailProvider>(MailService.Create(MailService.DefaultLogProviderName));
            Assert.Throws<ArgumentNullException>(() => MailService.Send(null));
            SmtpMailProvider provider = new SmtpMailProvider();
            // A maxrecipient that is not a number leaves MaxRecipientPerMail at 0. bodyformat is
            // parsed by name, so "Rtf" throws ArgumentException and a null configuration throws
            // ArgumentNullException.
            provider.Initialize("smtp", new NameValueCollection { { "server", "127.0.0.1" }, { "maxrecipient", "many" }, { "bodyformat", "Html" } });
            Assert.Equal(0, provider.MaxRecipientPerMail);
            Assert.Equal(MailFormat.Html, provider.BodyFormat);
            Assert.Throws<ArgumentException>(() => new SmtpMailProvider().Initialize("smtp", new NameValueCollection { { "server", "127.0.0.1" }, { "bodyformat", "Rtf" } }));
            Assert.Throws<ArgumentNullException>(() => new LogMailProvider().Initialize("log", null));
            Assert.False(new SharePointMailProvider().SupportsRequirement(SenderRequirement.Attachments));
        }

        /// <summary>
        /// The text output starts with source, so each result shows which stylesheet was applied.
        /// </summary>
        private static string Xslt(string source)
        {
            return "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:output method=\"text\"/>"
                + "<xsl:template match=\"/report\">" + source + ": <xsl:value-of select=\"line\"/></xsl:template></xsl:stylesheet>";
        }

        public static string UseUtilities(string dir)
        {
            SPWeb web = SharePointContext.GetCurrentWeb();
            // Sets SharePointUtility.CurrentWeb before the "wss:/" paths below are resolved.
            SharePointUtility.CurrentWeb = web;
            StringBuilder result = new StringBuilder();
            // The same file name exists on disk and in the web. A plain path reads the disk file
            // and "wss:/" reads the web file, as the "file" and "web" prefixes show.
            File.WriteAllText(Path.Combine(dir, "report.xslt"), Xslt("file"));
            web.Files.Add("report.xslt", Encoding.UTF8.GetBytes(Xslt("web")));
            XmlDocument report = new XmlDocument();
            report.LoadXml("<report><line>disk low</line></report>");
            result.AppendLine(TextMessage.CreateBodyFromXml(report, Path.Combine(dir, "report.xslt")) + " | " + TextMessage.CreateBodyFromXml(report, "wss:/report.xslt"));
            StringWriter transformed = new StringWriter();
            XsltManager.Instance.GetTransformation("wss:/report.xslt", false).Transform(report, null, transformed);
            result.AppendLine("XslTransform: " + transformed);
            web.Properties["svc.access"] = "<a user=\"" + SecureConfigurationUtility.Encrypt("websvc", "crypt") + "\" password=\"pw\"/>";
            web.Properties["department"] = "Sales";
            web.Properties.Update();
            // A fake request context. The fact expects the second read of "web:svc.access" in the
            // same request to return the first value even though the property changed, and a read
            // outside a request to see the new one.
            HttpContext context = new HttpContext(new HttpRequest("default.aspx", "http://localhost/default.aspx", string.Empty), new HttpResponse(new StringWriter()));
            HttpContext.Current = context;
            var access = AccessUtility.GetConfiguration("web:svc.access");
            web.Properties["svc.access"] = "<a user=\"changed\"/>";
            web.Properties.Update();
            // IsStandardConfiguration is false for a "web:" reference.
            result.AppendLine("access: " + access + " " + AccessUtility.GetConfiguration("web:svc.access") + " " + AccessUtility.IsStandardConfiguration("web:svc.access"));
            HttpContext.Current = null;
            result.AppendLine("outside a request: " + AccessUtility.GetConfiguration("web:svc.access"));
            HttpContext.Current = context;
            // A subweb without its own department property. With inheritance on, GetProperty
            // returns the parent's Sales, and with it off, an empty value.
            SPWeb team = web.Webs.Add("team", "Team", string.Empty, 1033, "STS#0", false, false);
            SPFarm.Local.Properties["region"] = "north";
            SPFarm.Local.Update();
            // region is set on the farm, and GetWebApplicationProperty with inheritance on finds
            // it from the web application.
            result.AppendLine("properties: " + PropertyUtility.GetProperty(team, "department", true) + " " + PropertyUtility.GetProperty(team, "department", false) + "|"
                + PropertyUtility.GetWebApplicationProperty(web.Site.WebApplication, "region", true));
            // Bracketed tokens resolve from the request and web (title, site url, server url, page
            // path), and a bare name reads a web property.
            result.AppendLine("tokens: " + string.Join(" ", new[] { "[title]", "[site.url]", "[serverurl]", "[page.path]", "department" }
                .Select(token => PropertyUtility.GetPropertyValue(context, token))));
            // Cleared before the web.config changes, so they run outside the fake request.
            HttpContext.Current = null;
            WebConfigModificator modifier = new WebConfigModificator();
            modifier.Init(SPFarm.Local, web.Site.WebApplication);
            XmlDocument patch = new XmlDocument();
            // The owner "u1" groups the change. The {0} in the value is expected to stay literal
            // in web.config.
            patch.LoadXml("<actions owner=\"u1\"><add path=\"/configuration/appSettings\" name=\"add[@key='u1']\"><add key=\"u1\" value=\"{0}\"/></add></actions>");
            int added = modifier.AddModifications(patch);
            // The web.config in the current application domain's path, where the fact expects the
            // change to appear.
            string webConfig = Path.Combine(HttpRuntime.AppDomainAppPath, "web.config");
            result.Append("web.config: " + added + " " + File.ReadAllText(webConfig).Contains("<add key=\"u1\" value=\"{0}\"") + " ");
            // RemoveConfiguration reports one removal, but "u1" only leaves web.config after
            // ApplyModificationsToService. The fact therefore expects "1 True 1 False".
            result.Append(modifier.RemoveConfiguration(web.Site.WebApplication, "u1") + " ");
            modifier.ApplyModificationsToService(SPFarm.Local);
            result.AppendLine(File.ReadAllText(webConfig).Contains("u1").ToString());
            return result.ToString();
        }

        [Fact]
        public void UtilitiesTransformReadPropertiesAndCacheConfigurations()
        {
            string output = Call("UseUtilities");
            Assert.Contains("file: disk low | web: disk low", output);
            Assert.Contains("XslTransform: web: disk low", output);
            Assert.Contains("access: websvc* websvc* False", output);
            Assert.Contains("outside a request: changed", output);
            Assert.Contains("properties: Sales |north", output);
            // Expected token values, in order, for title, site url, server url, page path and the
            // web's department.
            Assert.Contains("tokens: Team Site http://localhost / /default.aspx Sales", output);
            Assert.Contains("web.config: 1 True 1 False", output);
        }
    }
}
