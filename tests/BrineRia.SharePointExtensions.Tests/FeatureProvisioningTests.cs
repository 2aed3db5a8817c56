/*
 * Provisions SharePoint features, event receivers, custom actions, navigation and a portal
 * connection from definition XML against a prepared hive, then checks the host's action log and
 * text dump. FeatureProvisioningJob prepares that hive: feature.xml files for a farm feature and a
 * web feature, plus a higher-versioned copy of the web feature under upgrade/ that the upgrade
 * test installs later. The tests pass definitions through ProvisioningTests helpers and match the
 * dump, where indentation marks how deep an item sits.
 */
namespace BrineRia.SharePointExtensions.Tests
{
    using System;
    using System.IO;
    using System.Text.RegularExpressions;
    using BrineRia.Common.Tests;
    using Xunit;

    /// <summary>
    /// The hive of <see cref="ProvisioningJob"/> with a farm feature Farm and a web feature Nested joined to
    /// ProvisioningFeatureReceiver (its nested.xml sets the web property nested to v1); upgrade/ holds Nested at version 2.0,
    /// whose upgrade action setup (for versions below 2.0) sets it to v2.
    /// </summary>
    public sealed class FeatureProvisioningJob : HostJob
    {
        /// <summary>
        /// Each Write creates TEMPLATE/FEATURES/&lt;name&gt;/feature.xml under the root it is
        /// given; the upgrade/ root is a separate tree, added only when a test runs install
        /// $DIR/upgrade.
        /// </summary>
        protected override void Prepare(string dir)
        {
            ProvisioningJob.CopyTemplates(dir);
            Write(dir, "Farm", "Farm", "1.0.0.0", "", null);
            Write(dir, "Nested", "Web", "1.0.0.0", "", "v1");
            Write(Path.Combine(dir, "upgrade"), "Nested", "Web", "2.0.0.0", "<UpgradeActions><VersionRange EndVersion=\"2.0.0.0\"><CustomUpgradeAction Name=\"setup\"/></VersionRange></UpgradeActions>", "v2");
        }

        private static void Write(string dir, string name, string scope, string version, string upgrade, string nested)
        {
            string folder = Path.Combine(dir, "TEMPLATE", "FEATURES", name);
            Directory.CreateDirectory(folder);
            // A null nested value means no receiver and no nested.xml, as for Farm; every feature
            // still gets the DefinitionPath property, which the dump lists under Nested.
            string receiver = nested == null ? "" : " ReceiverAssembly=\"BrineRia.SharePointExtensions, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null\""
                + " ReceiverClass=\"BrineRia.SharePointExtensions.Provisioning.ProvisioningFeatureReceiver\"";
            // The Id depends only on scope, so both copies of Nested share one Id, which lets the
            // upgrade/ copy count as a newer version of the same feature.
            File.WriteAllText(Path.Combine(folder, "feature.xml"), "<Feature xmlns=\"http://schemas.microsoft.com/sharepoint/\" Id=\"" + (scope == "Farm" ? "6b1d7f8e-2c3d-4d4e-8f50-223344556677" : "5a0c6f7e-1b2d-4c3e-9f40-112233445566")
                + "\" Scope=\"" + scope + "\" Version=\"" + version + "\"" + receiver + "><Properties><Property Key=\"DefinitionPath\" Value=\"nested.xml\"/></Properties>" + upgrade + "</Feature>");
            if (nested != null)
            {
                File.WriteAllText(Path.Combine(folder, "nested.xml"), ProvisioningTests.Head + "<Actions><a:WebProperty Key=\"nested\" Value=\"" + nested + "\"/></Actions></Setup>");
            }
        }
    }

    public class FeatureProvisioningTests
    {
        /// <summary>
        /// Shared attributes for item receivers; the tests expect the dump to show them as the type
        /// name, then Microsoft.SharePoint and further assembly name parts.
        /// </summary>
        private const string ItemReceiver = " Type=\"Microsoft.SharePoint.SPItemEventReceiver\" Assembly=\", Microsoft.SharePoint\"";

        [Fact]
        public void FeaturesReceiversCustomActionsNavigationAndPortalAreProvisionedAndASecondRunChangesNothing()
        {
            // One definition touches farm, web application, site, web and list scopes.
            // ScriptExtensions is activated and then disabled by the next action, so it must be
            // missing from the dump.
            string output = ProvisioningTests.Provision<FeatureProvisioningJob>("<Actions>"
                + "<a:WebFeatures><a:Feature Name=\"Nested\"/></a:WebFeatures><a:FeatureProperties Name=\"Nested\" owner=\"sales\"/>"
                + "<a:FarmFeatures><a:Feature Name=\"Farm\"/></a:FarmFeatures>"
                + "<a:WebApplicationFeatures><a:Feature Name=\"BrineRia.SetupJob\"/></a:WebApplicationFeatures>"
                + "<a:SiteFeatures><a:Feature Name=\"BrineRia.ScriptExtensions\"/></a:SiteFeatures><a:Feature-Disabled Name=\"BrineRia.ScriptExtensions\"/>"
                + "<a:List Url=\"Projects\" ListType=\"100\" Title=\"Projects\"><a:EventReceivers><a:EventReceiver" + ItemReceiver + " EventTypes=\"ItemAdding;ItemAdded\"/>"
                + "<a:RemoteEventReceiver Name=\"Remote\" Url=\"https://remote.example.com/r.svc\" EventTypes=\"ItemUpdated\"/>"
                + "<a:EventReceiver" + ItemReceiver + " EventTypes=\"ItemDeleted\"/><a:RemoteEventReceiver Url=\"https://remote.example.com/d.svc\" EventTypes=\"ItemDeleted\"/></a:EventReceivers>"
                + "<a:UserActions><a:UserAction Name=\"Open\" Location=\"EditControlBlock\" Group=\"Actions\" Url=\"/open.aspx\"/></a:UserActions></a:List>"
                + "<a:EventReceivers Scope=\"site\"><a:RemoteEventReceiver Name=\"Audit\" Url=\"https://remote.example.com/audit.svc\" EventTypes=\"WebDeleting\"/></a:EventReceivers>"
                + "<a:UserActions><a:RibbonUserAction Name=\"Ribbon\" CommandUI=\"&lt;CommandUIExtension/&gt;\"/><a:ScriptLinkUserAction Name=\"Script\" ScriptSrc=\"/x.js\"/></a:UserActions>"
                + "<a:QuicklaunchNavigation><a:NavigationNode Title=\"Home\" Url=\"/\"><a:NavigationNode Title=\"Child\" Url=\"/child.aspx\"/></a:NavigationNode></a:QuicklaunchNavigation>"
                + "<a:TopbarNavigation><a:NavigationNode Title=\"Top\" Url=\"/top.aspx\"/></a:TopbarNavigation>"
                + "<a:SearchNavigation><a:NavigationNode Title=\"People\" Url=\"/people.aspx\"/></a:SearchNavigation>"
                + "<a:PortalConnection Url=\"http://portal.example.com/\" Name=\"Portal\"/></Actions>", true);
            Assert.Contains("farm ", output);
            Assert.Contains("\n  feature Farm 6b1d7f8e-2c3d-4d4e-8f50-223344556677", output);
            Assert.Contains("\n  job BrineRia.SetupJob ", output);
            Assert.Contains("property nested = v1", output);
            // FeatureProperties adds owner=sales next to the DefinitionPath from feature.xml, and
            // activating Nested set the web property to v1.
            Assert.Contains("feature Nested 5a0c6f7e-1b2d-4c3e-9f40-112233445566 version 1.0.0.0\n      property DefinitionPath = nested.xml\n      property owner = sales\n", output);
            Assert.Contains("Result of action Feature-Disabled: [Updated] Deactivated feature 'BrineRia.ScriptExtensions'", output);
            Assert.DoesNotContain("\n  feature BrineRia.ScriptExtensions", output);
            Assert.Contains("      event receiver ItemAdding Microsoft.SharePoint.SPItemEventReceiver, Microsoft.SharePoint, ", output);
            Assert.Contains("      event receiver ItemUpdated remote https://remote.example.com/r.svc name \"Remote\"", output);
            Assert.Contains("      event receiver ItemDeleted Microsoft.SharePoint.SPItemEventReceiver, Microsoft.SharePoint, ", output);
            Assert.Contains("      event receiver ItemDeleted remote https://remote.example.com/d.svc", output);
            Assert.Contains("\n  event receiver WebDeleting remote https://remote.example.com/audit.svc name \"Audit\"", output);
            Assert.Contains("      custom action Open at EditControlBlock group \"Actions\" url \"/open.aspx\"", output);
            // These two actions give no Location; the expected text shows CommandUI.Ribbon and
            // ScriptLink as the locations their action types supply, with the escaped CommandUI
            // decoded.
            Assert.Contains("    custom action Ribbon at CommandUI.Ribbon command UI \"<CommandUIExtension/>\"", output);
            Assert.Contains("    custom action Script at ScriptLink script \"/x.js\"", output);
            Assert.Contains("    quick launch\n      node \"Home\" /\n        node \"Child\" /child.aspx\n    top bar\n      node \"Top\" /top.aspx\n    search\n      node \"People\" /people.aspx\n", output);
            Assert.Contains("  portal \"Portal\" http://portal.example.com/", output);
            // The NoChange results and the counts below show that the repeated provisioning found
            // the existing receivers and actions instead of adding duplicates; "event receiver
            // ItemA" matches just the ItemAdding and the ItemAdded receiver.
            Assert.Contains("Result of action EventReceivers: [NoChange]", output);
            Assert.Contains("Result of action UserActions: [NoChange]", output);
            Assert.Equal(2, Regex.Matches(output, "event receiver ItemA").Count);
            Assert.Single(Regex.Matches(output, "custom action Open"));
        }

        [Fact]
        public void AFeatureTakesTheScopeOfItsContainerElseOfTheDefinitionItsNameFinds()
        {
            // Features has no scope, so each feature's own definition decides, and
            // ScriptExtensions lands at site scope. The same web feature Id appears twice, once
            // Mandatory; its failure is logged as Warn without Mandatory and as Error with it.
            string output = ProvisioningTests.Provision<FeatureProvisioningJob>("<Actions>"
                + "<a:Features><a:Feature Name=\"BrineRia.ScriptExtensions\"/><a:Feature Id=\"83847404-3324-49f8-a962-4107b0369dad\"/></a:Features>"
                + "<a:WebFeatures><a:Feature Id=\"0e5ffc31-cbab-4305-98ba-cf1824c4d7dd\"/><a:Feature Id=\"0e5ffc31-cbab-4305-98ba-cf1824c4d7dd\" Mandatory=\"true\"/></a:WebFeatures>"
                + "<a:Feature-Disabled Name=\"Missing\"/></Actions>", false);
            Assert.Contains("site http://localhost\n  feature BrineRia.ScriptExtensions 43c8c480-a708-4247-b442-0e74199a6f85", output);
            // One of the activations fails with a wrong-scope error that the action logs, and the
            // run still reaches the later actions.
            Assert.Contains("Unhandled error in action Feature. Wrong feature scope", output);
            Assert.Contains("Result of action Feature: [Warn] Failed to activate feature '0e5ffc31-cbab-4305-98ba-cf1824c4d7dd'", output);
            Assert.Contains("Result of action Feature: [Error] Failed to activate feature '0e5ffc31-cbab-4305-98ba-cf1824c4d7dd'", output);
            // The pattern allows any indentation, so no level of the dump may show a
            // SiteProvisioning feature.
            Assert.DoesNotMatch("\n +feature BrineRia.SiteProvisioning", output);
            // Disabling an unknown feature name counts as NoChange, not as an error.
            Assert.Contains("Result of action Feature-Disabled: [NoChange] Feature Missing not found", output);
        }

        [Fact]
        public void AFeatureInstalledAgainWithAHigherVersionIsUpgradedOnceThroughItsReceiver()
        {
            // Commands run in order: setup.xml activates Nested 1.0, install adds the 2.0
            // definition from upgrade/, and re-activating Provisioning with upgrade.xml requests
            // the upgrade twice, once by Upgrade="true" and once by Feature-Upgrade.
            string output = ProvisioningTests.Run<FeatureProvisioningJob>("activate BrineRia.Provisioning DefinitionPath=$DEF/setup.xml install $DIR/upgrade"
                + " deactivate BrineRia.Provisioning activate BrineRia.Provisioning DefinitionPath=$DEF/upgrade.xml dump",
                "setup.xml", ProvisioningTests.Head + "<Actions><a:WebFeatures><a:Feature Name=\"Nested\"/></a:WebFeatures></Actions></Setup>",
                "upgrade.xml", ProvisioningTests.Head + "<Actions><a:Feature Name=\"Nested\" Upgrade=\"true\"/><a:Feature-Upgrade Name=\"Nested\"/></Actions></Setup>");
            Assert.Contains("Result of action Feature: [Info] Feature Nested update to latest version", output);
            Assert.Contains("property nested = v2", output);
            Assert.Contains("feature Nested 5a0c6f7e-1b2d-4c3e-9f40-112233445566 version 2.0.0.0", output);
            // nested.xml is read once on activation and once by the upgrade; a third read would
            // mean the second request ran the receiver again although Nested was already at
            // 2.0.0.0.
            Assert.Equal(2, Regex.Matches(output, "Reading setup from path [^\\n]*/Nested/nested.xml").Count);
        }

        [Fact]
        public void AnEventReceiverIsFoundAgainByClassTypeAndSynchronizationAndARemoteOneByName()
        {
            string list = "<a:List Url=\"Projects\" ListType=\"100\" Title=\"Projects\"><a:EventReceivers>";
            // again.xml repeats the first receiver with a new sequence and adds one that differs
            // only by Synchronisation; the remote receiver's name differs only in case, and its
            // Url changes.
            string output = ProvisioningTests.Run<FeatureProvisioningJob>("activate BrineRia.Provisioning DefinitionPath=$DEF/setup.xml"
                + " deactivate BrineRia.Provisioning activate BrineRia.Provisioning DefinitionPath=$DEF/again.xml dump",
                "setup.xml", ProvisioningTests.Head + "<Actions>" + list + "<a:EventReceiver" + ItemReceiver + " EventTypes=\"ItemAdded\" Sequence=\"100\"/>"
                + "<a:RemoteEventReceiver Name=\"Remote\" Url=\"https://a.example.com/r.svc\" EventTypes=\"ItemUpdated\"/></a:EventReceivers></a:List></Actions></Setup>",
                "again.xml", ProvisioningTests.Head + "<Actions>" + list + "<a:EventReceiver" + ItemReceiver + " EventTypes=\"ItemAdded\" Sequence=\"200\"/>"
                + "<a:EventReceiver" + ItemReceiver + " EventTypes=\"ItemAdded\" Sequence=\"300\" Synchronisation=\"Synchronous\"/>"
                + "<a:RemoteEventReceiver Name=\"remote\" Url=\"https://b.example.com/r.svc\" EventTypes=\"ItemUpdated\"/></a:EventReceivers></a:List></Actions></Setup>");
            // Same type and default synchronization matched the sequence 100 receiver, so it was
            // updated to 200 rather than duplicated; the Synchronous one is a separate receiver.
            Assert.Matches("event receiver ItemAdded Microsoft.SharePoint.SPItemEventReceiver, [^\n]* sequence 200\n", output);
            Assert.Matches("event receiver ItemAdded Microsoft.SharePoint.SPItemEventReceiver, [^\n]* sequence 300 Synchronous\n", output);
            Assert.DoesNotContain("sequence 100", output);
            // The remote receiver was matched by name ignoring case: it keeps the stored name
            // Remote, takes the new Url and stays single.
            Assert.Contains("event receiver ItemUpdated remote https://b.example.com/r.svc name \"Remote\"", output);
            Assert.Single(Regex.Matches(output, "event receiver ItemUpdated"));
            // Assembly names match on simple name and public key token, with the token compared
            // ignoring case and the version ignored; a different token or a different name fails.
            Assert.True(EventReceiverUtility.IsAssemblyMatch("Receivers, Version=1.0.0.0, Culture=neutral, PublicKeyToken=0123456789abcdef", "Receivers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=0123456789ABCDEF"));
            Assert.False(EventReceiverUtility.IsAssemblyMatch("Receivers, Version=1.0.0.0, Culture=neutral, PublicKeyToken=0123456789abcdef", "Receivers, Version=1.0.0.0, Culture=neutral, PublicKeyToken=fedcba9876543210"));
            Assert.False(EventReceiverUtility.IsAssemblyMatch("Receivers, Version=1.0.0.0, Culture=neutral, PublicKeyToken=0123456789abcdef", "Receivers.Old, Version=1.0.0.0, Culture=neutral, PublicKeyToken=0123456789abcdef"));
        }
    }
}
