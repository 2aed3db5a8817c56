/*
 * Runs PowerShell script actions and script values through provisioning and checks the text
 * output. A script's first output sets the action's result level, and all of its outputs together
 * form the value. A PlainUserProvisioningJob refuses scripts entirely.
 */
namespace BrineRia.SharePointExtensions.Tests
{
    using System.Linq;
    using System.Text.RegularExpressions;
    using Xunit;

    public class ScriptProvisioningTests
    {
        /// <summary>
        /// A list whose web property value is a script reading $setupobject and $setupctx, followed
        /// by a script action. The &amp;#10; entity is a newline, so that action's script has two
        /// lines: it assigns Warn and then emits it.
        /// </summary>
        private const string ListScripts = "<Actions><a:List Url=\"Projects\" ListType=\"100\" Title=\"Projects\">"
            + "<a:WebProperty Key=\"listtitle\"><Value><v:PSScript Script=\"&quot;list $($setupobject.Title) in $($setupctx.Web.Title)&quot;\"/></Value></a:WebProperty>"
            + "<a:PSScript Script=\"$level = 'Warn'&#10;$level\"/></a:List></Actions>";

        [Fact]
        public void ScriptsReadTheSetupObjectAndContextAndGiveTheActionsLevelAndTheValue()
        {
            string output = ProvisioningTests.Provision(ListScripts, false);
            // $setupobject is the list being provisioned, so its Title is Projects; $setupctx.Web
            // is the root web, titled Team Site.
            Assert.Contains("property listtitle = list Projects in Team Site", output);
            Assert.Contains("Result of action PSScript: [Warn]", output);
        }

        [Fact]
        public void WithoutFarmRightsScriptsAreRefused()
        {
            // The same markup under PlainUserProvisioningJob: the script action is skipped, and
            // the value script never runs, so no listtitle property is written.
            string output = ProvisioningTests.Provision<PlainUserProvisioningJob>(ListScripts, false);
            Assert.Contains("Executing powershell scripts without elevation condition not allowed.", output);
            Assert.Contains("Result of action PSScript: [Skipped]", output);
            Assert.DoesNotContain("property listtitle = list", output);
        }

        [Fact]
        public void TheFirstOutputOfAScriptGivesTheActionsLevelAndAllOutputsTheValue()
        {
            string output = ProvisioningTests.Provision("<Actions><a:PSScript Script=\"$false\"/><a:PSScript Script=\"''\"/><a:PSScript Script=\"'error'\"/>"
                + "<a:PSScript Script=\"'Created'; 'Error'\"/><a:PSScript Script=\"'done'\"/><a:PSScript Script=\"42\"/><a:PSScript Script=\"Get-Item x\"/>"
                + "<a:PSScript Script=\"\"/><a:PSScript Src=\"level.ps1\"/><a:PSScript Assembly=\"No.Such.Assembly\" Script=\"$true\"/>"
                + "<a:WebProperty Key=\"many\"><Value><v:PSScript Script=\"Write-Output 'a' 'b'\"/></Value></a:WebProperty>"
                + "<a:WebProperty Key=\"failed\"><Value><v:PSScript Script=\"Get-Item x\"/></Value></a:WebProperty></Actions>", false,
                "level.ps1", "# the level\nreturn 'Info'\n'Error'\n");
            // Keeps the trimmed text after each PSScript result line. Value scripts report under
            // WebProperty, so the array holds only the ten PSScript actions, in document order.
            string[] levels = Regex.Matches(output, "Result of action PSScript: (.*)").Cast<Match>().Select(m => m.Groups[1].Value.Trim()).ToArray();
            // Tracing the actions in order: $false gives NoChange and an empty string gives
            // Updated. 'error' gives Error. For 'Created'; 'Error' only the first output counts.
            // 'done' ends up Skipped with done as its message, and 42 gives an empty result.
            // level.ps1 returns Info before reaching 'Error'. The unloadable assembly skips the
            // last action.
            Assert.Equal(new[] { "[NoChange]", "[Updated]", "[Error]", "[Updated]", "[Skipped] done", "", "[Error] Failed to execute script: The term 'Get-Item' is not recognized"
                + " as the name of a cmdlet, function, script file, or operable program. (The PowerShell stand-in runs only the plainest scripts.)", "", "[Info]", "[Skipped]" }, levels);
            // The action with an empty Script and no Src produces the missing message. The
            // two-output value script yields a list that prints as its type name. The failing
            // value script is reported as a failed powershell value.
            Assert.Contains("Missing PSScript", output);
            Assert.Contains("Failed to load required assemblies", output);
            Assert.Contains("property many = System.Collections.ArrayList", output);
            Assert.Contains("Failed to run powershell value", output);
        }
    }
}
