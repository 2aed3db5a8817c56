/*
 * Checks that a MailMessageObject wrapping an empty MailMessage reports exactly the MimeFormats
 * and Attachments requirements, and that none of the From, Html, Cc or Bcc flags is set.
 */
namespace BrineRia.SharePointExtensions.Tests
{
    using System.Net.Mail;
    using BrineRia.SharePointExtensions.Mail;
    using Xunit;

    public class MailTests
    {
        [Fact]
        public void SenderRequirementsAreFlagsThatDoNotOverlap()
        {
            SenderRequirement requires = new MailMessageObject(new MailMessage()).Requires;
            Assert.Equal(SenderRequirement.MimeFormats | SenderRequirement.Attachments, requires);
            Assert.False((requires & (SenderRequirement.From | SenderRequirement.Html | SenderRequirement.Cc | SenderRequirement.Bcc)) != SenderRequirement.None);
        }
    }
}
