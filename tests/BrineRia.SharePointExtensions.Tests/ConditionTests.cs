/*
 * Tests provisioning conditions. Each test builds a definition whose WebProperty actions, made by
 * Set, carry conditions, and runs it through ProvisioningTests.Provision with a host job. Check
 * then reads the printed properties: keys starting "t-" must be set and keys starting "f-" must
 * not, so each key states the outcome its condition should have. Conditions expected to raise an
 * error sit in their own a:Actions, so each error is reported separately. ReadOnlySiteJob provides
 * the one case with a read-only site and elevation allowed.
 */
namespace BrineRia.SharePointExtensions.Tests
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;
    using BrineRia.Common.Tests;
    using BrineRia.SharePointExtensions.Provisioning;
    using BrineRia.SharePointExtensions.Provisioning.Conditions;
    using Microsoft.SharePoint;
    using Xunit;

    /// <summary>
    /// Makes the host's site read-only, then runs the definition (the path given) through SetupProvisioner with elevation
    /// allowed; returns the root web's properties afterwards.
    /// </summary>
    public sealed class ReadOnlySiteJob : MarshalByRefObject, IDomainJob
    {
        /// <summary>
        /// Creates the site by running the host with no commands, locks it, then runs the
        /// definition directly with AllowElevated set to TrueCondition. Returns the root web's
        /// properties as "property key = value" lines, the form Check and the asserts look for.
        /// </summary>
        public string Run(string dir, string path)
        {
            Directory.CreateDirectory(Path.Combine(dir, "LOGS"));
            ProvisioningJob.CopyTemplates(dir);
            new SharePointHost.HostRunner().Run(dir, "http://localhost/", new string[0]);
            StringBuilder output = new StringBuilder();
            using (SPSite site = new SPSite("http://localhost/"))
            {
                // ReadOnly is set before Execute, so the definition's conditions see a locked
                // site.
                site.ReadOnly = true;
                SetupProvisioner.Execute("http://localhost/", SetupProvisioner.Read(path), new SetupOptions { AllowElevated = new TrueCondition() });
                // The properties are read through the same SPSite after the run, one line each,
                // ending in '\n'.
                foreach (DictionaryEntry property in site.RootWeb.Properties)
                {
                    output.Append("property ").Append(property.Key).Append(" = ").Append(property.Value).Append('\n');
                }
            }
            return output.ToString();
        }
    }

    /// <summary>
    /// Conditions of the definition, the context, the site, the web, features, properties, users and groups. Each
    /// WebProperty (or ListProperty) with a key "t-..." must be set by the run, each with a key "f-..." must not.
    /// </summary>
    public class ConditionTests
    {
        /// <summary>
        /// Every property built here has the value "1", so a property that is set prints as
        /// "property key = 1".
        /// </summary>
        internal static string Set(string key, string conditions)
        {
            return "<a:WebProperty Key=\"" + key + "\" Value=\"1\">" + conditions + "</a:WebProperty>";
        }

        internal static string Check(string definition, string output)
        {
            // Any Key attribute with a t- or f- prefix counts, ListProperty keys included. A
            // definition with no such key fails, so a misspelt key list cannot pass by checking
            // nothing.
            MatchCollection keys = Regex.Matches(definition, "Key=\"([tf]-[^\"]+)\"");
            Assert.NotEqual(0, keys.Count);
            foreach (Match key in keys)
            {
                string name = key.Groups[1].Value;
                // The trailing " = " keeps keys that share a prefix apart: "property f-web = "
                // does not match "property f-web-case = 1". The failure message names the key and
                // says whether it was wrongly set or missed.
                Assert.True(output.Contains("property " + name + " = ") == (name[0] == 't'), name + (name[0] == 't' ? " not set" : " set"));
            }
            return output;
        }

        private static string Provision<TJob>(string actions, bool twice, params string[] files) where TJob : MarshalByRefObject, IDomainJob
        {
            // Wraps the actions in a single Actions element. twice and files go unchanged to
            // ProvisioningTests.Provision, and Check then checks its output.
            return Check(actions, ProvisioningTests.Provision<TJob>("<Actions>" + actions + "</Actions>", twice, files));
        }

        [Fact]
        public void ConditionsOfTheSiteAndTheDefinitionDecideWhichPropertiesAreSet()
        {
            // Calls Provision directly because these keys lack the t-/f- prefix. Every condition
            // on an action must hold. So "north" is set on the root web, while "subnorth" fails
            // IsRootWeb inside the sub web. A bare Condition is false, so "default" stays unset.
            string output = ProvisioningTests.Provision("<Parameters><p:String name=\"Region\" Value=\"north\"/></Parameters><Actions>"
                + "<a:WebCultures Cultures=\"en-US;de-DE\"/>"
                + Set("german", "<c:HasCulture Culture=\"de-DE\"/>") + Set("french", "<c:HasCulture Culture=\"fr-FR\"/>")
                + Set("north", "<c:Parameter Key=\"Region\" Value=\"north\"/><c:IsRootWeb/>")
                + "<a:Web Url=\"sub\" Title=\"Sub\" Template=\"STS#0\">" + Set("subnorth", "<c:Parameter Key=\"Region\" Value=\"north\"/><c:IsRootWeb/>") + "</a:Web>"
                + Set("default", "<c:Condition/>") + "</Actions>", false);
            Assert.Contains("property german = 1", output);
            Assert.Contains("property north = 1", output);
            Assert.DoesNotContain("property french", output);
            Assert.DoesNotContain("property subnorth", output);
            Assert.DoesNotContain("property default", output);
        }

        [Fact]
        public void CombinatorsFollowTheirTruthTables()
        {
            // Empty And, Not, Nand and Nor hold, while an empty Or does not. Two conditions side
            // by side must both hold. t-or-failing holds even though its first child, a
            // HasSiteFeature with no Feature, raises an error on its own (see f-has-site-missing).
            // Random at 100 is always set and at 0 never.
            Provision<ProvisioningJob>(Set("t-and", "<c:And><c:True/><c:True/></c:And>") + Set("f-and", "<c:And><c:True/><c:False/></c:And>")
                + Set("t-and-empty", "<c:And/>") + Set("t-two", "<c:True/><c:True/>") + Set("f-two", "<c:True/><c:false/>")
                + Set("t-or", "<c:Or><c:False/><c:True/></c:Or>") + Set("f-or", "<c:OneOf><c:False/><c:False/></c:OneOf>") + Set("f-or-empty", "<c:Or/>")
                + Set("t-or-failing", "<c:Or><c:HasSiteFeature/><c:True/></c:Or>")
                + Set("t-not", "<c:Not><c:False/></c:Not>") + Set("f-not", "<c:Not><c:True/></c:Not>") + Set("t-not-empty", "<c:Not/>")
                + Set("t-nand", "<c:Nand><c:True/><c:False/></c:Nand>") + Set("f-nand", "<c:Nand><c:True/><c:True/></c:Nand>") + Set("t-nand-empty", "<c:Nand/>")
                + Set("t-nor", "<c:Nor><c:False/><c:False/></c:Nor>") + Set("f-nor", "<c:Nor><c:False/><c:True/></c:Nor>") + Set("t-nor-empty", "<c:Nor/>")
                + Set("t-nested", "<c:Nor><c:And><c:True/><c:False/></c:And><c:Not><c:True/></c:Not></c:Nor>")
                + Set("f-condition", "<c:Condition/>") + Set("t-not-condition", "<c:Not><c:Condition/></c:Not>")
                + Set("t-dynamic", "<c:Dynamic><Value><v:Bool Value=\"true\"/></Value></c:Dynamic>") + Set("f-dynamic", "<c:Dynamic><Value><v:Bool Value=\"false\"/></Value></c:Dynamic>")
                + Set("t-random", "<c:Random Percentage=\"100\"/>") + Set("f-random", "<c:Random Percentage=\"0\"/>"), false);
        }

        [Fact]
        public void PropertyContextAndVersionComparisonsAndRejectedInputs()
        {
            // Runs twice. IsWebProperty with no Value holds only when the property is absent.
            // WebPropertyEquals is case-sensitive unless IgnoreCase is set. Context-Store and
            // User-Ensure's ContextKey store values that Context then reads, and a Context with
            // only a Key holds when anything is stored under it. Version values take a ";" list or
            // a comparison prefix ("<", ">=", "<=", escaped in the XML). In this host, "15" holds
            // and "<15" does not.
            string output = Provision<ProvisioningJob>("<a:FarmProperties region=\"north\"/><a:WebApplicationProperties tenant=\"brine\"/><a:WebProperty Key=\"color\" Value=\"Blue\"/>"
                + Set("t-web", "<c:IsWebProperty Property=\"color\" Value=\"Blue\"/>") + Set("f-web-case", "<c:WebPropertyEquals Property=\"color\" Value=\"blue\"/>")
                + Set("t-web-ignorecase", "<c:WebPropertyEquals Property=\"color\" Value=\"blue\" IgnoreCase=\"true\"/>")
                + Set("t-web-null", "<c:IsWebProperty Property=\"nothing\"/>") + Set("f-web-null", "<c:IsWebProperty Property=\"color\"/>")
                + Set("t-web-exists", "<c:WebPropertyExists Property=\"color\"/>") + Set("f-web-exists", "<c:WebPropertyExists Property=\"nothing\"/>")
                + Set("t-farm", "<c:FarmPropertyEquals Property=\"region\" Value=\"north\"/>") + Set("f-farm", "<c:FarmPropertyEquals Property=\"region\" Value=\"south\"/>")
                + Set("t-farm-exists", "<c:FarmPropertyExists Property=\"region\"/>") + Set("f-farm-exists", "<c:FarmPropertyExists Property=\"nothing\"/>")
                + Set("t-webapp", "<c:WebApplicationPropertyEquals Property=\"tenant\" Value=\"brine\"/>") + Set("f-webapp", "<c:WebApplicationPropertyEquals Property=\"tenant\" Value=\"other\"/>")
                + Set("t-webapp-exists", "<c:WebApplicationPropertyExists Property=\"tenant\"/>") + Set("f-webapp-exists", "<c:WebApplicationPropertyExists Property=\"nothing\"/>")
                + "<a:Context-Store Key=\"color\" Value=\"red\"/><a:User-Ensure Name=\"CONTOSO\\carl\" ContextKey=\"carl\"/>"
                + Set("t-context", "<c:Context Key=\"color\" Value=\"RED\" IgnoreCase=\"true\"/>") + Set("f-context", "<c:Context Key=\"color\" Value=\"RED\"/>")
                + Set("t-context-set", "<c:Context Key=\"carl\"/>") + Set("f-context-set", "<c:Context Key=\"nothing\"/>")
                + Set("t-sp", "<c:IsSPVersion Version=\"15\"/>") + Set("t-sp-list", "<c:IsSPVersion Version=\"14;15\"/>") + Set("f-sp", "<c:IsSPVersion Version=\"&lt;15\"/>")
                + Set("t-definition", "<c:DefinitionVersion Version=\"1.0\"/>") + Set("f-definition", "<c:DefinitionVersion Version=\"1.1\"/>")
                + Set("t-ui", "<c:IsUIVersion UIVersion=\"15\"/>") + Set("t-ui-ge", "<c:IsUIVersion UIVersion=\"&gt;=4\"/>") + Set("f-ui-lt", "<c:IsUIVersion UIVersion=\"&lt;15\"/>")
                + Set("t-level-gt", "<c:IsCompatibilityLevel Level=\"&gt;14\"/>") + Set("f-level-le", "<c:IsCompatibilityLevel Level=\"&lt;=14\"/>")
                + Set("f-ui-upgrade", "<c:AllowUIVersionUpgrade/>") + Set("f-ui-upgrade-site", "<c:AllowUIVersionUpgradeInSite/>")
                + Set("f-readonly", "<c:IsSiteReadOnly/>") + Set("f-elevation", "<c:IsElevationAllowed/>")
                + "<a:Actions>" + Set("f-ui-bad", "<c:IsUIVersion UIVersion=\"x\"/>") + "</a:Actions><a:Actions>" + Set("f-level-missing", "<c:IsCompatibilityLevel/>")
                + "</a:Actions><a:Actions>" + Set("f-sp-bad", "<c:IsSPVersion Version=\"abc\"/>") + "</a:Actions>", true);
            // Each bad input sits in its own a:Actions, so each of these messages is reported
            // separately.
            Assert.Contains("Failed to set property 'UIVersion'", output);
            Assert.Contains("Unhandled error in action Actions. Missing version number for compare", output);
            Assert.Contains("Unhandled error in action Actions. Missing level for compare", output);
            Assert.Contains("Unhandled error in action Actions. The UI version string is not valid.", output);

            // Head plus the actions, closed by </Setup>, is run by ReadOnlySiteJob. There, both
            // conditions that were false in the normal run above must hold.
            string lockedSite = ProvisioningTests.Run<ReadOnlySiteJob>("$DEF/setup.xml", "setup.xml", ProvisioningTests.Head + "<Actions>"
                + Set("t-readonly", "<c:IsSiteReadOnly/>") + Set("t-elevation", "<c:IsElevationAllowed/>") + "</Actions></Setup>");
            Assert.Contains("property t-readonly = 1", lockedSite);
            Assert.Contains("property t-elevation = 1", lockedSite);
        }

        [Fact]
        public void UrlWebAndMasterPageConditions()
        {
            // IsWebTemplate matches the full name "STS#0", the name "STS" or TemplateId.
            // IsMasterUrl matches a file name or the whole URL. The uppercase IsSiteUrl pattern
            // still matches. UseRegex applies "^/$" to the root web's relative URL. urls.txt
            // starts with a "#" line and lists /sub and /lists/tasks, so the sub web and the Tasks
            // list are known but the root web is not. The Tasks list also matches the lowercase
            // entry and regex. A missing file makes IsKnownUrl false, and LIST scope outside a
            // list is an error.
            string output = Provision<ProvisioningJob>(Set("t-root", "<c:IsRootWeb/>") + Set("f-sub", "<c:IsSubWeb/>") + Set("t-standard", "<c:IsStandardWeb/>") + Set("f-app", "<c:IsAppWeb/>")
                + Set("t-template", "<c:IsWebTemplate Template=\"STS#0\"/>") + Set("t-template-name", "<c:IsWebTemplate Template=\"STS\"/>")
                + Set("f-template", "<c:IsWebTemplate Template=\"BLOG#0\"/>") + Set("t-template-id", "<c:IsWebTemplate TemplateId=\"1\"/>") + Set("f-template-id", "<c:IsWebTemplate TemplateId=\"9\"/>")
                + "<a:Masterpage MasterUrl=\"/_catalogs/masterpage/oslo.master\"/>"
                + Set("t-master", "<c:IsMasterUrl Master=\"oslo.master\"/>") + Set("t-master-url", "<c:IsMasterUrl Master=\"/_catalogs/masterpage/oslo.master\"/>")
                + Set("f-master", "<c:IsMasterUrl Master=\"seattle.master\"/>") + Set("t-custom-master", "<c:IsCustomMasterUrl Master=\"seattle.master\"/>")
                + Set("t-url", "<c:IsUrl Pattern=\"/\"/>") + Set("t-web-url", "<c:IsWebUrl Pattern=\"http://localhost\"/>") + Set("f-web-url", "<c:IsWebUrl Pattern=\"http://other\"/>")
                + Set("t-web-url-regex", "<c:IsWebUrl Relative=\"true\" UseRegex=\"true\" Pattern=\"^/$\"/>") + Set("t-site-url", "<c:IsSiteUrl Pattern=\"HTTP://LOCALHOST\"/>")
                + Set("f-site-url", "<c:IsSiteUrl Relative=\"true\" Pattern=\"/sites\"/>")
                + Set("f-known", "<c:IsKnownUrl Scope=\"WEB\" Path=\"urls.txt\"/>") + Set("f-known-missing", "<c:IsKnownUrl Path=\"missing.txt\"/>")
                + "<a:List Url=\"Lists/Tasks\" ListType=\"100\" Title=\"Tasks\">"
                + "<a:ListProperty Key=\"t-list-url\" Value=\"1\"><c:IsUrl WebRelative=\"true\" Pattern=\"Lists/Tas\"/></a:ListProperty>"
                + "<a:ListProperty Key=\"f-list-url\" Value=\"1\"><c:IsUrl Pattern=\"Lists/Tas\"/></a:ListProperty>"
                + "<a:ListProperty Key=\"t-list-known\" Value=\"1\"><c:IsKnownUrl Scope=\"LIST\" Path=\"urls.txt\"/></a:ListProperty>"
                + "<a:ListProperty Key=\"t-list-known-regex\" Value=\"1\"><c:IsKnownUrl UrlKind=\"RELATIVE\" UseRegex=\"true\" Path=\"regex.txt\"/></a:ListProperty>"
                + "<a:ListProperty Key=\"t-list-type\" Value=\"1\"><c:ContextType Type=\"LIST\" DirectOnly=\"true\"/></a:ListProperty>"
                + "<a:ListProperty Key=\"f-item-type\" Value=\"1\"><c:ContextType Type=\"ITEM\"/></a:ListProperty></a:List>"
                + "<a:Web Url=\"sub\" Title=\"Sub\" Template=\"STS#0\">" + Set("f-sub-root", "<c:IsRootWeb/>") + Set("t-sub-sub", "<c:IsSubWeb/>")
                + Set("t-sub-known", "<c:IsKnownUrl Scope=\"WEB\" Path=\"urls.txt\"/>") + Set("t-sub-url", "<c:IsWebUrl Relative=\"true\" Pattern=\"/sub\"/>") + "</a:Web>"
                + "<a:Web Url=\"app\" Title=\"App\" Template=\"APP#0\">" + Set("t-app-app", "<c:IsAppWeb/>") + Set("f-app-standard", "<c:IsStandardWeb/>") + "</a:Web>"
                + "<a:Actions>" + Set("f-known-list", "<c:IsKnownUrl Scope=\"LIST\" Path=\"urls.txt\"/>") + "</a:Actions>", false,
                "urls.txt", "# known urls\n/sub\n/lists/tasks\n", "regex.txt", "^lists/t.*s$\n");
            Assert.Contains("Failed to read policies from '", output);
            Assert.Contains("Unhandled error in action Actions. Missing list in scope context", output);
        }

        [Fact]
        public void FeatureConditionsAtEachScope()
        {
            // Conditions are checked where they stand in the definition. IsPublishingSite is false
            // before PublishingSite is activated and true after, and IsPublishingWeb behaves the
            // same. IsFeatureEnabled without a Scope fails, and IsFeatureAvailable fails for the
            // wrong scope. Between 15.0 and 15.1 the site feature version holds, while Max 14.0,
            // Min 16.0 and Min 16 all fail.
            string output = Provision<FeatureProvisioningJob>("<a:FarmFeatures><a:Feature Name=\"Farm\"/></a:FarmFeatures>"
                + "<a:WebApplicationFeatures><a:Feature Name=\"BrineRia.SetupJob\"/></a:WebApplicationFeatures><a:WebFeatures><a:Feature Name=\"Nested\"/></a:WebFeatures>"
                + Set("f-publishing-site", "<c:IsPublishingSite/>") + "<a:SiteFeatures><a:Feature Name=\"PublishingSite\"/></a:SiteFeatures>"
                + Set("t-web", "<c:IsWebFeatureEnabled Name=\"Nested\"/>") + Set("t-web-id", "<c:IsWebFeatureEnabled Id=\"5a0c6f7e-1b2d-4c3e-9f40-112233445566\"/>")
                + Set("f-web", "<c:IsWebFeatureEnabled Name=\"PublishingWeb\"/>") + Set("f-web-unknown", "<c:IsWebFeatureEnabled Name=\"Unknown\"/>")
                + Set("f-web-missing", "<c:IsWebFeatureEnabled/>")
                + Set("t-site", "<c:IsSiteFeatureEnabled Name=\"PublishingSite\"/>") + Set("f-site", "<c:IsSiteFeatureEnabled Name=\"BrineRia.ScriptExtensions\"/>")
                + Set("t-webapp", "<c:IsWebApplicationFeatureEnabled Name=\"BrineRia.SetupJob\"/>") + Set("f-webapp", "<c:IsWebApplicationFeatureEnabled Name=\"BrineRia.WebConfigMod\"/>")
                + Set("t-farm", "<c:IsFarmFeatureEnabled Name=\"Farm\"/>") + Set("f-farm", "<c:IsFarmFeatureEnabled Name=\"BrineRia.SetupJob\"/>")
                + Set("t-any", "<c:IsFeatureEnabled Name=\"PublishingSite\" Scope=\"Site\"/>") + Set("f-any-web", "<c:IsFeatureEnabled Name=\"PublishingSite\" Scope=\"Web\"/>")
                + Set("f-any-noscope", "<c:IsFeatureEnabled Name=\"PublishingSite\"/>")
                + Set("t-has-site", "<c:HasSiteFeature Feature=\"PublishingSite\"/>") + Set("t-has-site-id", "<c:HasSiteFeature Feature=\"f6924d36-2fa8-4f0b-b16d-06b7250180fa\"/>")
                + Set("f-has-site", "<c:HasSiteFeature Feature=\"BrineRia.ScriptExtensions\"/>") + Set("t-has-web", "<c:HasWebFeature Feature=\"Nested\"/>")
                + Set("f-has-web", "<c:HasWebFeature Feature=\"PublishingWeb\"/>")
                + Set("t-available", "<c:IsFeatureAvailable Feature=\"PublishingWeb\" Scope=\"Web\"/>") + Set("f-available-scope", "<c:IsFeatureAvailable Feature=\"PublishingWeb\" Scope=\"Site\"/>")
                + Set("f-available", "<c:IsFeatureAvailable Feature=\"Unknown\"/>")
                + Set("f-feature-scope", "<c:IsFeatureScope Scope=\"Web\"/>") + Set("f-feature-definition-scope", "<c:IsFeatureDefinitionScope/>")
                + Set("t-site-version", "<c:HasSiteFeatureVersion FeatureId=\"f6924d36-2fa8-4f0b-b16d-06b7250180fa\" Min=\"15.0\" Max=\"15.1\"/>")
                + Set("f-site-version-max", "<c:HasSiteFeatureVersion FeatureId=\"f6924d36-2fa8-4f0b-b16d-06b7250180fa\" Max=\"14.0\"/>")
                + Set("f-site-version-min", "<c:HasSiteFeatureVersion FeatureId=\"f6924d36-2fa8-4f0b-b16d-06b7250180fa\" Min=\"16.0\"/>")
                + Set("f-site-version-major", "<c:HasSiteFeatureVersion FeatureId=\"f6924d36-2fa8-4f0b-b16d-06b7250180fa\" Min=\"16\"/>")
                + Set("t-web-version", "<c:HasWebFeatureVersion FeatureId=\"5a0c6f7e-1b2d-4c3e-9f40-112233445566\" Max=\"1.0.0.0\"/>")
                + Set("f-web-version", "<c:HasWebFeatureVersion FeatureId=\"94c94ca6-b32f-4da9-a9e3-1f3d343d7ecb\"/>")
                + Set("t-publishing-site", "<c:IsPublishingSite/>") + Set("f-publishing-web", "<c:IsPublishingWeb/>")
                + "<a:WebFeatures><a:Feature Name=\"PublishingWeb\"/></a:WebFeatures>" + Set("t-publishing-web", "<c:IsPublishingWeb/>")
                + "<a:Actions>" + Set("f-has-site-missing", "<c:HasSiteFeature/>") + "</a:Actions><a:Actions>" + Set("f-available-missing", "<c:IsFeatureAvailable/>")
                + "</a:Actions><a:Actions>" + Set("f-version-missing", "<c:HasWebFeatureVersion Min=\"1.0\"/>") + "</a:Actions>", false);
            Assert.Contains("Failed to check feature installation 00000000-0000-0000-0000-000000000000", output);
            // One "Missing feature ID" error for each of the three final a:Actions groups.
            Assert.Equal(3, Regex.Matches(output, "Unhandled error in action Actions. Missing feature ID for compare").Count);
        }

        [Fact]
        public void UserGroupAndPermissionConditionsForTheOwnerAndForAPlainUser()
        {
            // Ensures one user and a Readers group with the Read role, shared by both runs.
            const string Users = "<a:User-Ensure Name=\"CONTOSO\\carl\"/>" + "<a:Group Name=\"Readers\"><a:GroupRoleAssignment Roles=\"Read\"/></a:Group>";
            // Runs as the host's default user. The t- keys show that user in Team Site Owners,
            // also reached through "#OWNER" with Explicit. An unparseable permission is reported
            // and the condition still holds. An unknown role is reported and is false. The user
            // conditions are all false here.
            string owner = Provision<ProvisioningJob>(Users
                + Set("t-owner", "<c:IsGroupMember Group=\"Team Site Owners\"/>") + Set("t-owner-association", "<c:IsGroupMember Group=\"#OWNER\" Explicit=\"true\"/>")
                + Set("f-visitor", "<c:IsGroupMember Group=\"Team Site Visitors\"/>") + Set("f-unknown-group", "<c:IsGroupMember Group=\"Nobody\"/>")
                + Set("t-permission", "<c:HasPermission Permissions=\"ManageWeb;ManageLists\"/>") + Set("t-permission-unknown", "<c:HasPermission Permissions=\"Bogus\"/>")
                + Set("t-role", "<c:HasRole Role=\"Full Control\"/>") + Set("f-role", "<c:HasRole Role=\"Read\"/>") + Set("f-role-unknown", "<c:HasRole Role=\"Nothing\"/>")
                + Set("f-user", "<c:IsUser/>") + Set("f-user-group", "<c:IsUserGroup/>") + Set("f-user-groups", "<c:HasUserGroups/>")
                + Set("f-app-principal", "<c:IsUserAppPrincipal/>") + Set("f-user-visible", "<c:IsUserVisible/>") + Set("f-user-guest", "<c:IsUserGuest/>"), false);
            Assert.Contains("Could not parse permission Bogus.", owner);
            Assert.Contains("RoleDefinition Nothing not found.", owner);

            // For BRINE\ann, the owner, ManageWeb and Full Control checks fail, and so does Read,
            // since ann is not added to Readers.
            string actions = Users + Set("f-ann-owner", "<c:IsGroupMember Group=\"#OWNER\"/>") + Set("f-ann-permission", "<c:HasPermission Permissions=\"ManageWeb\"/>")
                + Set("f-ann-role", "<c:HasRole Role=\"Full Control\"/>") + Set("t-ann-no-role", "<c:Not><c:HasRole Role=\"Read\"/></c:Not>");
            // The returned output is not used; Check inside Provision has already asserted every
            // key.
            Provision<PlainUserProvisioningJob>(actions, false);
        }
    }
}
