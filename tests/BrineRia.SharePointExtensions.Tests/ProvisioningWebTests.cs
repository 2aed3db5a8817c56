/*
 * Covers the provisioning feature read through web properties and a gallery, each parameter kind,
 * global actions and conditions, prerequisites, verify, result combining, the web and site
 * actions, culture scopes and elevation. ProvisioningFeaturesJob adds two web features to the
 * hive. ProvisionerJob skips the feature and calls SetupProvisioner directly, formatting its
 * result together with the root web's property keys. The tests that use Provision read the host
 * dump; the others read ProvisionerJob's formatted line or call the provisioning types directly.
 */
namespace BrineRia.SharePointExtensions.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Threading;
    using BrineRia.Common.Tests;
    using BrineRia.SharePointExtensions.Provisioning;
    using BrineRia.SharePointExtensions.Provisioning.Actions;
    using BrineRia.SharePointExtensions.Provisioning.Conditions;
    using Microsoft.SharePoint;
    using Xunit;

    /// <summary>
    /// The hive of <see cref="ProvisioningJob"/> with two more web features joined to ProvisioningFeatureReceiver:
    /// ByProperty and NoDefinition (whose properties the host's activate sets).
    /// </summary>
    public sealed class ProvisioningFeaturesJob : HostJob
    {
        /// <summary>
        /// Both features get a new Id on each preparation and are bound to
        /// ProvisioningFeatureReceiver; they differ only in title, and the activate commands give
        /// them different properties.
        /// </summary>
        protected override void Prepare(string dir)
        {
            ProvisioningJob.CopyTemplates(dir);
            foreach (string name in new[] { "ByProperty", "NoDefinition" })
            {
                string folder = Path.Combine(dir, "TEMPLATE", "FEATURES", name);
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "feature.xml"), "<Feature xmlns=\"http://schemas.microsoft.com/sharepoint/\" Id=\"" + Guid.NewGuid()
                    + "\" Title=\"" + name + "\" Scope=\"Web\" ReceiverAssembly=\"BrineRia.SharePointExtensions, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null\""
                    + " ReceiverClass=\"BrineRia.SharePointExtensions.Provisioning.ProvisioningFeatureReceiver\"/>");
            }
        }
    }

    /// <summary>
    /// Makes the host's site, then verifies ("verify PATH") or runs ("elevated PATH", with elevation allowed) the definition
    /// through SetupProvisioner; returns the result's level and details and the root web's properties afterwards.
    /// </summary>
    public sealed class ProvisionerJob : MarshalByRefObject, IDomainJob
    {
        public string Run(string dir, string argument)
        {
            Directory.CreateDirectory(Path.Combine(dir, "LOGS"));
            ProvisioningJob.CopyTemplates(dir);
            new SharePointHost.HostRunner().Run(dir, "http://localhost/", new string[0]);
            string[] parts = argument.Split(' ');
            // Any first word other than "verify" runs the definition, with a TrueCondition that
            // allows every elevation.
            SetupResult result = parts[0] == "verify" ? SetupProvisioner.Verify("http://localhost/", parts[1])
                : SetupProvisioner.Execute("http://localhost/", SetupProvisioner.Read(parts[1]), new SetupOptions { AllowElevated = new TrueCondition() });
            StringBuilder output = new StringBuilder("level " + result.Level);
            // Details may be null; it is then treated as empty, so the output holds only the level
            // and the properties.
            foreach (SetupResultDetail detail in result.Details ?? new SetupResultDetail[0])
            {
                output.Append(" | ").Append(detail.ActionName).Append(' ').Append(detail.Level);
            }
            // The property keys are read from a new SPSite after the run, so they show what the
            // run stored.
            using (SPSite site = new SPSite("http://localhost/"))
            {
                output.Append(" | properties");
                foreach (System.Collections.DictionaryEntry property in site.RootWeb.Properties)
                {
                    output.Append(' ').Append(property.Key);
                }
            }
            return output.ToString();
        }
    }

    /// <summary>
    /// An action of an extension assembly (this one), found when a definition names the assembly in its Extensions.
    /// </summary>
    [Provisioning.Engine.SetupActionAttribute("Test-WebProperty")]
    public sealed class ExtensionWebPropertySetupAction : GenericWebPropertySetupAction
    {
    }

    public class ProvisioningWebTests
    {
        [Fact]
        public void TheFeatureReadsTheDefinitionNamedByAWebPropertyFromAGalleryAndReportsAMissingOne()
        {
            // The first activation writes setup.definition and setup.owner to the web. ByProperty
            // then reads site.xml, named by that property, from the Directory gallery at $DEF, and
            // its owner parameter takes the setup.owner value over its default. NoDefinition has
            // no definition and is reported as an error.
            string output = ProvisioningTests.Run<ProvisioningFeaturesJob>("activate BrineRia.Provisioning DefinitionPath=$DEF/pre.xml"
                + " activate ByProperty DefinitionProperty=setup.definition GalleryType=Directory GalleryUrl=$DEF DefinitionParameters=setup."
                + " activate NoDefinition dump",
                "pre.xml", ProvisioningTests.Head + "<Actions><a:WebProperty Key=\"setup.definition\" Value=\"site.xml\"/><a:WebProperty Key=\"setup.owner\" Value=\"Ann\"/></Actions></Setup>",
                "site.xml", ProvisioningTests.Head.Replace("Demo", "Site") + "<Parameters><p:String name=\"owner\" Value=\"nobody\"/></Parameters>"
                + "<Actions><a:WebProperty Key=\"owner\" Value=\"$SetupParameter:owner\"/></Actions></Setup>");
            Assert.Contains("Reading setup site.xml from gallery", output);
            Assert.Contains("property owner = Ann", output);
            // After the run the setup named Site is recorded as a web property holding its
            // version.
            Assert.Contains("property bbprovisioning.site = 1.0", output);
            Assert.Contains("error in 'activate NoDefinition': ", output);
            Assert.Contains("No valid definition in feature", output);
        }

        [Fact]
        public void ParametersOfEachKindTakeTheirDefaultsThenTheWebPropertiesOfTheFeature()
        {
            // Each entry reads kind, name, optional default and optional override.
            string[] kinds = { "String s str sover", "Text t text tover", "Integer i 5 9", "Double d 1.5 2.5", "Choice c b c", "Bool b True", "Url u http://localhost/sub",
                "Guid g 6f4c0a3e-2b7d-4e19-8a55-0c3d9e1f7b22", "Lists l Documents", "User us someone", "Empty e" };
            StringBuilder parameters = new StringBuilder("<Extensions><Extension assembly=\"BrineRia.SharePointExtensions.Tests\"/></Extensions><Parameters>");
            StringBuilder actions = new StringBuilder("<Actions>");
            foreach (string kind in kinds)
            {
                string[] parts = kind.Split(' ');
                // A Choice parameter gets the choices a;b;c, so its default b and its override c
                // are both valid.
                parameters.Append("<p:" + parts[0] + " name=\"" + parts[1] + "\"" + (parts.Length > 2 ? " Value=\"" + parts[2] + "\"" : "") + (parts[0] == "Choice" ? " Choices=\"a;b;c\"" : "") + "/>");
                // The extension action, found through the Extensions element, writes the
                // parameter's value to a web property of the same name.
                actions.Append("<a:Test-WebProperty Key=\"" + parts[1] + "\" Value=\"$SetupParameter:" + parts[1] + "\"/>");
                if (parts.Length > 3)
                {
                    // The override goes to the prefixed property, which only the second run reads.
                    actions.Append("<a:WebProperty Key=\"setup." + parts[1] + "\" Value=\"" + parts[3] + "\"/>");
                }
            }
            string output = ProvisioningTests.Provision(parameters + "</Parameters>" + actions + "</Actions>", true);
            foreach (string kind in kinds)
            {
                string[] parts = kind.Split(' ');
                // Expects the override, then the default, then an empty value. "Integer i 5 9"
                // expects i = 9, while "Empty e" expects "property e = " followed by a newline.
                Assert.Contains("property " + parts[1] + " = " + (parts.Length > 3 ? parts[3] : parts.Length > 2 ? parts[2] : "") + "\n", output.Replace("\r", ""));
            }
        }

        [Fact]
        public void GlobalActionsAndConditionsAreUsedByReferenceAndAMissingPrerequisiteStopsTheRun()
        {
            string globals = "<GlobalConditions><c:HasList refid=\"users\" List=\"User Information List\"/></GlobalConditions>"
                + "<GlobalActions><a:WebProperty refid=\"global\" Key=\"global\" Value=\"1\"/></GlobalActions><Prerequisites><c:HasList List=\"";
            string actions = "\"/></Prerequisites><Actions><a:WebProperty ref=\"global\"/><a:WebProperty Key=\"guarded\" Value=\"1\"><c:Not><c:HasList ref=\"users\"/></c:Not></a:WebProperty></Actions>";
            // The prerequisite list exists, so the referenced global action runs. The guarded
            // property is skipped because the referenced global condition finds the list.
            string output = ProvisioningTests.Provision(globals + "User Information List" + actions, false);
            Assert.Contains("property global = 1", output);
            Assert.DoesNotContain("property guarded", output);

            // With a missing prerequisite nothing runs, not even the global action.
            output = ProvisioningTests.Provision(globals + "Nothing" + actions, false);
            Assert.Contains("Prerequisites for Demo missing", output);
            Assert.DoesNotContain("property global", output);
        }

        [Fact]
        public void VerifyReportsTheActionsThatItWouldSkipAndChangesNothing()
        {
            string output = ProvisioningTests.Run<ProvisionerJob>("verify $DEF/setup.xml", "setup.xml", ProvisioningTests.Head + "<Actions><a:WebProperty Key=\"run\" Value=\"1\"/>"
                + "<a:WebProperty Key=\"skipped\" Value=\"1\"><c:HasList List=\"Nothing\"/></a:WebProperty></Actions></Setup>");
            // Only one WebProperty detail is listed, because the conditioned action is left out.
            // Once the trace marker is turned into a newline, "properties" followed directly by a
            // line end means the root web has no property keys, so verify wrote nothing.
            Assert.StartsWith("level NoChange | WebProperty NoChange | Actions NoChange | properties\n", output.Replace("trace.log:", "\n"));
        }

        [Fact]
        public void ResultsCombineToTheHighestLevelAndJoinTheirMessages()
        {
            SetupActionResult warning = SetupActionResult.CreateWarning("late");
            // Combining with null returns the other result itself, not a copy.
            Assert.Same(warning, SetupActionResult.Combine(null, warning));
            Assert.Same(warning, SetupActionResult.Combine(warning, null));
            SetupActionResult combined = SetupActionResult.Combine(SetupActionResult.CreateError("failed"), warning);
            Assert.Equal(SetupResultLevel.Error, combined.Level);
            // The higher level wins, and the messages are joined with "; " in order.
            Assert.Equal("[Error] failed; late", combined.ToString());
            // NoChange combined with a changed result gives Success.
            Assert.Equal(SetupResultLevel.Success, SetupActionResult.Combine(SetupActionResult.NoChange, SetupActionResult.Create(true)).Level);
        }

        [Fact]
        public void WebActionsSetTheSiteAndItsWebsAndASecondRunChangesNothing()
        {
            // The second ElevatedWeb has no Required="false" and no condition, so it is refused.
            // The docs site is created by the first Site action and only found by the second.
            // LoopSubWebs reaches the team web.
            string output = ProvisioningTests.Provision("<Actions><a:Site><a:Audit AuditMask=\"View;Update\"/></a:Site><a:RootWeb>"
                + "<a:WebInfo Title=\"Portal\" Description=\"The portal\"/><a:SearchCenterUrl Value=\"/search\"/><a:MinimalDownload Active=\"true\"/>"
                + "<a:WebCultures Cultures=\"en-US;de-DE\"/><a:WebRegionalSettings TimeZone=\"4\"/>"
                + "<a:Masterpage MasterUrl=\"/_catalogs/masterpage/oslo.master\"/><a:AlternateCssUrl CssUrl=\"/Style Library/site.css\"/><a:WebLogo Url=\"/logo.png\"/>"
                + "<a:RequestAccess Email=\"admin@example.com\"/><a:AnonymousAccess Allow=\"true\"/>"
                + "<a:WebInfo Cultures=\"de-DE\" Title=\"Portail\"/><a:ExistingList Url=\"SitePages\"><a:TextFile Name=\"Home.aspx\" Content=\"home\"><a:HomePage/></a:TextFile></a:ExistingList></a:RootWeb>"
                + "<a:Web Url=\"team\" Title=\"Team\" Template=\"BLOG#0\" Language=\"1031\" Description=\"Team web\"><a:WelcomePage Url=\"SitePages/Home.aspx\"/></a:Web>"
                + "<a:Site Url=\"http://localhost/sites/docs\" Title=\"Docs\" Template=\"STS#0\" Language=\"1036\"><a:WebProperty Key=\"insite\" Value=\"1\"/></a:Site>"
                + "<a:Site Url=\"http://localhost/sites/docs\"><a:WebProperty Key=\"again\" Value=\"1\"/></a:Site>"
                + "<a:LoopSubWebs><a:WebProperty Key=\"looped\" Value=\"1\"/></a:LoopSubWebs>"
                + "<a:ElevatedWeb Required=\"false\"><a:WebProperty Key=\"elevated\" Value=\"1\"/></a:ElevatedWeb><a:ElevatedWeb><a:WebProperty Key=\"refused\" Value=\"1\"/></a:ElevatedWeb></Actions>", true);
            string[] expected = { "site http://localhost audit View, Update", "web / \"Portal\" STS#0", "description \"The portal\"", "property srch_enh_ftr_url_web = /search",
                "minimal download on", "time zone 4 cultures en-US,de-DE multilingual", "master /_catalogs/masterpage/oslo.master custom", "alternate css /Style Library/site.css",
                "logo /logo.png", "request access admin@example.com", "title de-DE \"Portail\"", "welcome page SitePages/Home.aspx", "anonymous On", "web /team \"Team\" BLOG#0 lcid 1031", "description \"Team web\"",
                "welcome page /team/SitePages/Home.aspx", "property looped = 1", "property elevated = 1",
                "site http://localhost/sites/docs\n  web /sites/docs \"Docs\" STS#0 lcid 1036", "property insite = 1", "Elevating web without condition not allowed" };
            foreach (string line in expected)
            {
                Assert.Contains(line, output.Replace("\r", ""));
            }
            Assert.DoesNotContain("property refused", output);
            // The output from the first run's final "Actions" result onward is searched from the
            // next "Start provisioning" on, so only the second run is checked for [Updated].
            string secondRun = output.Substring(output.IndexOf("Result of action Actions"));
            Assert.DoesNotContain("[Updated]", secondRun.Substring(secondRun.IndexOf("Start provisioning")));
        }

        [Fact]
        public void CulturesAreReadFromNamesAndIdsAndACultureScopeIsUndoneAfterAnError()
        {
            // Ids and names are both accepted, separated by semicolons or commas: "1031;fr-FR,it"
            // gives de-DE, fr-FR and it.
            Assert.Equal(new[] { "de-DE", "fr-FR", "it" }, Array.ConvertAll(new List<CultureInfo>(CultureUtility.GetLanguages("1031;fr-FR,it")).ToArray(), c => c.Name));
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            CultureInfo uiCulture = Thread.CurrentThread.CurrentUICulture;
            string seen = null;
            // Inside the scope, formatting follows the German culture, so 1.5 prints as "1,5". The
            // thrown exception passes through, and both cultures are restored to the same
            // instances afterwards.
            Assert.Throws<InvalidOperationException>(() => CultureUtility.RunWithCultureScope(new CultureInfo("de-DE"), new CultureInfo("fr-FR"), delegate
            {
                seen = Thread.CurrentThread.CurrentCulture.Name + " " + Thread.CurrentThread.CurrentUICulture.Name + " " + 1.5.ToString();
                throw new InvalidOperationException();
            }));
            Assert.Equal("de-DE fr-FR 1,5", seen);
            Assert.Same(culture, Thread.CurrentThread.CurrentCulture);
            Assert.Same(uiCulture, Thread.CurrentThread.CurrentUICulture);
        }

        [Fact]
        public void ElevatedWebsAndSitesRunWhenTheOptionsAllowElevation()
        {
            // With elevation allowed, both wrappers run. Each detail lists the nested WebProperty
            // before its wrapper, and Actions last.
            string output = ProvisioningTests.Run<ProvisionerJob>("elevated $DEF/setup.xml", "setup.xml", ProvisioningTests.Head + "<Actions><a:ElevatedWeb><a:WebProperty Key=\"web\" Value=\"1\"/></a:ElevatedWeb>"
                + "<a:ElevatedSite><a:WebProperty Key=\"site\" Value=\"1\"/></a:ElevatedSite></Actions></Setup>");
            Assert.StartsWith("level Updated | WebProperty Updated | ElevatedWeb Updated | WebProperty Updated | ElevatedSite Updated | Actions Updated | properties", output);
            // The keys are cut off before the trace, and a space is appended so that the last key
            // also matches with spaces on both sides.
            string properties = output.Substring(0, output.IndexOf("trace.log:")) + " ";
            Assert.Contains(" web ", properties);
            Assert.Contains(" site ", properties);
        }
    }
}
