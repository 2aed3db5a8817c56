/*
 * Tests farm and web application actions in three ways. One run as the default user checks that
 * the settings are applied and that a second run changes nothing. Another runs as a plain user and
 * expects every farm and web application save to be refused. The last checks how extension lists,
 * managed path kinds and limits are read. Output is compared with carriage returns removed, so
 * "\n" in the expected text matches whatever line endings the host writes.
 */
namespace BrineRia.SharePointExtensions.Tests
{
    using System;
    using System.IO;
    using System.Security.Principal;
    using System.Text.RegularExpressions;
    using System.Web;
    using BrineRia.Common.Tests;
    using Xunit;

    /// <summary>
    /// Runs the host's commands in an ASP.NET application domain (as <see cref="HostedProvisioningJob"/> does) inside the
    /// HTTP context of a request by BRINE\ann, a plain user: the current user is not a farm administrator.
    /// </summary>
    public sealed class PlainUserProvisioningJob : MarshalByRefObject, IDomainJob
    {
        /// <summary>
        /// Hands PlainUserJob to HostedProvisioningJob.RunHosted in place of the usual host job and
        /// returns the host's output.
        /// </summary>
        public string Run(string dir, string commands)
        {
            return HostedProvisioningJob.RunHosted(typeof(PlainUserJob), dir, commands);
        }

        public sealed class PlainUserJob : HostJob
        {
            /// <summary>
            /// The request context is set before the host's commands run, so provisioning sees
            /// BRINE\ann as the current user. The empty role array gives that principal no roles.
            /// </summary>
            protected override void Prepare(string dir)
            {
                HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null))
                {
                    User = new GenericPrincipal(new GenericIdentity("BRINE\\ann"), new string[0])
                };
            }
        }
    }

    public class AdminProvisioningTests
    {
        [Fact]
        public void FarmAndWebApplicationActionsSetTheSettingsAndASecondRunChangesNothing()
        {
            string output = ProvisioningTests.Provision("<Actions><a:Farm><a:FarmProperties region=\"north\"/>"
                + "<a:Enable-DocumentParsers Extensions=\"abc;xyz\" ProgId=\"Demo.Parser\"/><a:Disable-DocumentParsers Extensions=\"xyz\"/></a:Farm>"
                + "<a:WebApplication><a:WebApplicationProperties tenant=\"brine\"/><a:WebApplication-Anonmyous/>"
                + "<a:WebApplication-Designer><AllowDesigner><c:False/></AllowDesigner><AllowMasterPageEditing><c:False/></AllowMasterPageEditing></a:WebApplication-Designer>"
                + "<a:WebApplication-Extensions Blocked=\"exe;bat\"/><a:WebApplication-Limits MaximumFileSize=\"500\" MaxQueryLookupFields=\"20\"/>"
                + "<a:ManagedPath Path=\"teams\"/><a:ManagedPath Path=\"apps\" Type=\"ExplicitInclusion\"/></a:WebApplication></Actions>", true);
            // Disabling xyz after enabling abc;xyz leaves only abc. Settings the definition leaves
            // out keep their values (declarative workflow True, 5000 items per throttled
            // operation). A managed path with no Type is WildcardInclusion, and the blocked
            // extensions "exe;bat" are printed comma-separated.
            string[] expected = { "  property region = north\n  document parser abc Demo.Parser\nweb application", "property tenant = brine", "anonymous Default",
                "designer False master page editing False declarative workflow True", "maximum file size 500 items per throttled operation 5000 query lookup fields 20",
                "blocked file extensions exe,bat", "managed path /teams WildcardInclusion", "managed path /apps ExplicitInclusion",
                "Result of action Farm: [Updated]", "Result of action WebApplication: [Updated]" };
            foreach (string line in expected)
            {
                Assert.Contains(line, output.Replace("\r", ""));
            }
            // The second run's output begins after the first run's "Result of action Actions".
            // From its "Start provisioning" on, no action may report [Updated].
            string secondRun = output.Substring(output.IndexOf("Result of action Actions"));
            Assert.DoesNotContain("[Updated]", secondRun.Substring(secondRun.IndexOf("Start provisioning")));
        }

        [Fact]
        public void WithoutFarmRightsSavingTheFarmAndWebApplicationIsRefused()
        {
            string output = ProvisioningTests.Provision<PlainUserProvisioningJob>("<Actions><a:FarmProperties region=\"north\"/><a:WebApplication><a:WebApplication-Limits MaximumFileSize=\"500\"/></a:WebApplication>"
                + "<a:ManagedPath Path=\"teams\"/><a:Enable-DocumentParsers Extensions=\"abc\" ProgId=\"Demo.Parser\"/></Actions>", false);
            Assert.Contains("Unhandled error in action FarmProperties. Access denied.", output);
            Assert.Contains("Unhandled error in action WebApplication. Access denied.", output);
            Assert.Contains("Unhandled error in action Enable-DocumentParsers. Access denied.", output);
            // The Actions result joins each child's error with "; " in order. The managed path
            // reports its own failure text rather than Access denied, and the next assert shows
            // the path was not created.
            Assert.Contains("Result of action Actions: [Error] Access denied.; Access denied.; Failed to set managed path teams; Access denied.", output);
            Assert.DoesNotContain("managed path /teams", output);
        }

        [Fact]
        public void ExtensionListsManagedPathKindsAndLimitsFollowTheirRules()
        {
            string output = ProvisioningTests.Provision("<Actions><a:Enable-DocumentParsers Extensions=\"OFFICE\" ProgId=\"Office.Parser\"/>"
                + "<a:Disable-DocumentParsers Extensions=\"docx,xlsx;;pptx\"/><a:WebApplication-Extensions Blocked=\"exe;bat\"/><a:WebApplication-Extensions Allowed=\"bat\"/>"
                + "<a:ManagedPath Path=\"apps\" Type=\"explicitinclusion\"/><a:ManagedPath Path=\"sites\"/><a:ManagedPath Path=\"bad\" Type=\"Nested\"/>"
                + "<a:WebApplication-Limits MaximumFileSize=\"100\"/></Actions>", false);
            // Extensions may be split by ";" or ",", and the empty entry is skipped. A later
            // Allowed="bat" takes bat off the blocked list. A Type is matched whatever its case,
            // and an unknown Type fails with the enum parse message. MaximumFileSize 100 leaves
            // the size at 250 and reports NoChange.
            string[] expected = { "document parser docm Office.Parser", "document parser xltm Office.Parser", "blocked file extensions exe\n", "managed path /apps ExplicitInclusion",
                "Managed Path sites already exists", "Unhandled error in action ManagedPath. Requested value 'Nested' was not found.", "maximum file size 250 ", "Result of action WebApplication-Limits: [NoChange]" };
            foreach (string line in expected)
            {
                Assert.Contains(line, output.Replace("\r", ""));
            }
            // After the three disables, exactly 12 lines name Office.Parser, including docm and
            // xltm.
            Assert.Equal(12, Regex.Matches(output, "document parser \\w+ Office.Parser").Count);
            Assert.DoesNotContain("managed path /bad", output);
        }
    }
}
