/*
 * Drives the product's pages through the external host program. Host lays out a temporary data
 * folder holding a hive of files, prefixes the commands with --hive and the hive path, and returns
 * everything the host printed. Each test then searches that text for HTML fragments, HTTP status
 * lines and the dump of properties, lists and jobs. ProjectsList is a complete definition of one
 * custom list, Projects, with a Number field Budget; the query builder, field value and setup job
 * tests all use it.
 */
namespace BrineRia.SharePointExtensions.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using BrineRia.Common.Security;
    using Xunit;

    public class PageTests
    {
        private const string ProjectsList = "<Setup xmlns=\"urn:brineria-provisioning\" xmlns:a=\"urn:brineria-provisioning:actions\" name=\"Lists\" version=\"1.0\"><Actions>"
            + "<a:List Url=\"Projects\" ListType=\"100\" Title=\"Projects\"><a:List-Field Name=\"Budget\" Title=\"Budget\" Type=\"Number\"/></a:List></Actions></Setup>";

        /// <summary>
        /// Runs the host program (mono SharePointHost.exe) with a data folder of its own, a hive of the files
        /// (path under the hive, content, ...) and the commands ("$HIVE" stands for the hive's folder), for example
        /// "get", URL, "post", URL, "Name=Value", "dump"; returns what it printed.
        /// </summary>
        internal static string Host(string[] files, params string[] commands)
        {
            // A new GUID in "N" format gives each call its own folder under the temp path, so
            // calls never share a data folder or a hive.
            string data = Path.Combine(Path.GetTempPath(), "brineria-host-" + Guid.NewGuid().ToString("N"));
            string hive = Path.Combine(data, "hive");
            // files is read in pairs, path then content, so it must hold an even number of
            // entries.
            for (int i = 0; i < files.Length; i += 2)
            {
                string file = Path.Combine(hive, files[i]);
                // Nested hive paths such as TEMPLATE/LAYOUTS/t/page.aspx need their parent folders
                // created first, because File.WriteAllText does not create them.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, files[i + 1]);
            }
            // The first two slots carry --hive and the hive path, so command i goes into slot i +
            // 2.
            string[] arguments = new string[commands.Length + 2];
            arguments[0] = "--hive";
            arguments[1] = hive;
            for (int i = 0; i < commands.Length; i++)
            {
                // "$HIVE" in any command, for example "DefinitionPath=$HIVE/lists.xml", becomes
                // the absolute hive folder of this call.
                arguments[i + 2] = commands[i].Replace("$HIVE", hive);
            }
            return BrineRia.Common.Tests.HostProcess.Run(data, arguments);
        }

        [Fact]
        public void SetupOperationPageRunsTheChosenDefinitionAndShowsEachActionsResult()
        {
            // The definition is placed under the Setup folder of LAYOUTS, where the page finds the
            // operation Demo. Its first action sets a web property. Its second is titled as
            // activating a missing feature and is expected to fail.
            string output = Host(new[] { "TEMPLATE/LAYOUTS/BrineRia/Setup/Demo/setup.xml", "<Setup xmlns=\"urn:brineria-provisioning\" xmlns:a=\"urn:brineria-provisioning:actions\" name=\"Demo\" version=\"1.0\"><Actions>"
                + "<a:WebProperty ActionTitle=\"Set the department\" Key=\"department\" Value=\"Sales\"/>"
                + "<a:Feature ActionTitle=\"Activate a missing feature\" Id=\"11111111-2222-3333-4444-555555555555\"/></Actions></Setup>" },
                "get", "/_layouts/15/BrineRia/Setup/default.aspx", "post", "/_layouts/15/BrineRia/Setup/default.aspx", "LstOperation=Demo", "BtnRun=Run", "dump");
            Assert.Contains("<option value=\"Demo\">Demo</option>", output);
            Assert.Contains("\\u003cspan style=\\\"\\\"\\u003eSet the department", output);
            Assert.Contains("\\u003cspan style=\\\"color:red;\\\"\\u003eActivate a missing feature", output);
            Assert.Contains("window.location.replace(\"default.aspx?lvl=Error&msg=\")", output);
            Assert.Contains("property department = Sales", output);
        }

        [Fact]
        public void SetupRunPageInstallsTheSetupJobAndRunsItNow()
        {
            string page = "/_layouts/15/BrineRia/SetupRunPage.aspx";
            string output = Host(new string[0], "get", page, "post", page, "BtnInstall=Install", "post", page, "BtnRunNow=Run", "get", page);
            // Splitting on "HTTP 200" leaves the text before the first answer plus one piece per
            // answer, so four answers give five pieces. Piece 1 is the first GET, 2 follows
            // Install, 3 follows Run, and 4 is the final GET.
            string[] answers = output.Split(new[] { "HTTP 200" }, StringSplitOptions.None);
            Assert.Equal(5, answers.Length);
            Assert.Contains("<td>Job installed</td><td>False</td>", answers[1]);
            Assert.Contains("<td>Job installed</td><td>True</td>", answers[2]);
            Assert.Contains("<span id=\"LblMessage\">Job started</span>", answers[3]);
            // A last run shown as 01/01/0001 is the default DateTime and would mean the job never
            // ran.
            Assert.DoesNotContain("<td>Last run</td><td>01/01/0001", answers[4]);
        }

        [Fact]
        public void SetupRunPageQueuesTheChosenDefinitionForTheSetupJob()
        {
            string page = "/_layouts/15/BrineRia/SetupRunPage.aspx";
            // Two definitions lie in the hive's definitions folder, and AddSetupGallery registers
            // it as gallery Setup. First is listed by its setup name, Lists. Only Second is queued
            // and then run by the "job" command, so its property appears (the dump prints the key
            // in lower case), while First's Projects list does not.
            string output = Host(new[] { "definitions/First/setup.xml", ProjectsList, "definitions/Second/setup.xml", ProvisioningTests.Head
                + "<Actions><a:WebProperty Key=\"fromJob\" Value=\"yes\"/></Actions></Setup>" }, PropertyPageTests.AddSetupGallery.Concat(new[] {
                "activate", "BrineRia.SetupJob", "post", page, "LstOperation=Second", "BtnRun=Run", "job", "BrineRia.SetupJob", "get", page, "dump" }).ToArray());
            Assert.Contains("<option value=\"First\">Lists</option>", output);
            Assert.Contains("<span id=\"LblMessage\">Successfully created a job entry.</span>", output);
            Assert.Contains("<td>Queued work items</td><td>1</td>", output);
            // One work item is queued right after BtnRun; the last answer, after the job command
            // has run, shows zero.
            Assert.Contains("<td>Queued work items</td><td>0</td>", output.Substring(output.LastIndexOf("HTTP 200")));
            Assert.Contains("job BrineRia.SetupJob \"BrineRia Setup Job\"", output);
            Assert.Contains("property fromjob = yes", output);
            Assert.DoesNotContain("list \"Projects\"", output);
        }

        [Fact]
        public void QueryBuilderPageBuildsAQueryAndHandsItBack()
        {
            // The starting query, URL-escaped, is Title equals First, and the page is expected to
            // show it in red in its condition tree.
            string page = "/_layouts/15/BrineRia/QueryBuilderPage.aspx?List={ListId:Projects}&isquery=true&query="
                + Uri.EscapeDataString("<Where><Eq><FieldRef Name='Title'/><Value Type='Text'>First</Value></Eq></Where>");
            // The three edit posts do the following: the first adds an order by Budget with
            // direction false, the second selects tree node 0_0 through a postback event, and the
            // third saves Budget greater than 100 into that node. The last post presses OK. So the
            // result is Gt Budget 100 with Ascending='False', and the Title condition is gone.
            string output = Host(new[] { "lists.xml", ProjectsList }, "activate", "BrineRia.Provisioning", "DefinitionPath=$HIVE/lists.xml",
                "post", page, "ddlOrderByColumns=Budget", "ddlOrderByDirection=false", "ibtnOrderByAdd=1",
                "post", page, "__EVENTTARGET=ctl00$PlaceHolderMain$tvWhere", "__EVENTARGUMENT=sel|0_0",
                "post", page, "ddlQueryColumns=Budget", "ddlQueryComparer=Gt", "tboxColumnValue=100", "btnSaveQuery=Save",
                "post", page, "BtnOK=OK");
            Assert.Contains("(Title == <span style=\"color:red;\">'First'</span>)", output);
            // The built query is read from the qbQuery field value, HTML-decoded, and its
            // whitespace collapsed to single spaces before comparing.
            string query = Regex.Match(output, "name=\"ctl00\\$PlaceHolderMain\\$qbQuery\" value=\"([^\"]*)\"").Groups[1].Value;
            Assert.Equal("<Where> <Gt> <FieldRef Name='Budget' /> <Value Type='Number' >100</Value> </Gt> </Where>"
                + " <OrderBy> <FieldRef Name='Budget' Ascending='False' /> </OrderBy>", Regex.Replace(System.Net.WebUtility.HtmlDecode(query), @"\s+", " ").Trim());
            Assert.Contains("HandleOkClicked();", output);
        }

        [Fact]
        public void FieldValueDialogPageEditsAValueOfTheListsFieldAndAsksForItsList()
        {
            // Value 12 fills the editor of the Number field Budget, and posting 42.5 hands it back
            // through HandleOkClicked. The request without List answers HTTP 500 with "List not
            // found.". LinkTitle is a field not made by the definition, and its value 3 is
            // expected in a textarea.
            string page = "/_layouts/15/BrineRia/FieldValueDialogPage.aspx?List={ListId:Projects}&field=Budget&value=12";
            string output = Host(new[] { "lists.xml", ProjectsList }, "activate", "BrineRia.Provisioning", "DefinitionPath=$HIVE/lists.xml",
                "get", page, "post", page, "TextField=42.5", "BtnOK=OK", "get", "/_layouts/15/BrineRia/FieldValueDialogPage.aspx?field=Budget",
                "get", page.Replace("field=Budget&value=12", "field=LinkTitle&value=3"));
            Assert.Contains("<span id=\"ctl00_PlaceHolderMain_lblColumnName\">Budget</span> (<span id=\"ctl00_PlaceHolderMain_lblColumnType\">Number</span>)", output);
            Assert.Contains("value=\"12\" name=\"ctl00$PlaceHolderMain$spRenderControl$TextField\"", output);
            Assert.Contains("HandleOkClicked('42.5');", output);
            Assert.Matches("_tbox\"[^>]*>\\s*3</textarea>", output);
            Assert.Contains("HTTP 500", output);
            Assert.Contains("List not found.", output);
        }

        [Fact]
        public void VersionInfoPageShowsTheAssemblyVersions()
        {
            string output = Host(new string[0], "get", "http://localhost/_layouts/15/BrineRia/VersionInfoPage.aspx");
            Assert.Contains("HTTP 200", output);
            Assert.Contains("<td>BrineRia.SharePointExtensions 1.0.0.0 (file version 1.0.0.0)</td>", output);
        }

        [Fact]
        public void CryptPageEncryptsWhatIsTyped()
        {
            string output = Host(new string[0], "post", "/_layouts/15/BrineRia/CryptPage.aspx", "value=secret", "encrypt=Encrypt");
            string result = Regex.Match(output, "value=\"([^\"]*)\" readonly=\"ReadOnly\" name=\"crypt\\$result\"").Groups[1].Value;
            // The result carries the crypt: prefix, and SecureConfigurationUtility.Decrypt must
            // turn it back into the typed value.
            Assert.StartsWith("crypt:", result);
            Assert.Equal("secret", SecureConfigurationUtility.Decrypt(result));
        }

        [Fact]
        public void SystemInfoPageShowsTheProxySettings()
        {
            // The old value is kept and restored in finally, even when it is null, because
            // environment variables are process-wide and this test sets its own value for the host
            // run.
            string proxy = Environment.GetEnvironmentVariable("http_proxy");
            Environment.SetEnvironmentVariable("http_proxy", "http://proxy.example:3128");
            try
            {
                string output = Host(new string[0], "get", "/_layouts/15/BrineRia/SystemInfoPage.aspx");
                Assert.Contains("<tr><td>Proxy enabled</td><td>True</td></tr>", output);
                // The expected address ends in a slash that the variable's value lacks.
                Assert.Contains("<tr><td>Proxy address</td><td>http://proxy.example:3128/</td></tr>", output);
            }
            finally
            {
                Environment.SetEnvironmentVariable("http_proxy", proxy);
            }
        }
    }
}
