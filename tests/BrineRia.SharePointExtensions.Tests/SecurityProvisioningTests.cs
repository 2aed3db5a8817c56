/*
 * Provisions groups, users, claims, role definitions, role assignments and app principals, then
 * matches exact lines of the returned dump. Carriage returns are stripped so the expected text can
 * use plain \n. The first test passes true and expects NoChange results for User-Ensure,
 * ContextRoleAssignment and AppPrincipal. The other tests pass false and check both the resulting
 * state and the error or warning messages.
 */
namespace BrineRia.SharePointExtensions.Tests
{
    using Xunit;

    /// <summary>
    /// Groups, users, permission levels, role assignments and app principals, run through the provisioning feature as the host joins it.
    /// </summary>
    public class SecurityProvisioningTests
    {
        [Fact]
        public void GroupsUsersRolesAndAppPrincipalsAreSetAndASecondRunChangesNothing()
        {
            // Inside Auditors, members are added in order: current user, two logins, Everyone. The
            // second login is then removed. Temp is created and then removed, so it must not
            // appear.
            string output = ProvisioningTests.Provision("<Actions><a:Groups>"
                + "<a:Group Name=\"Auditors\" Description=\"Audit\" EditMembership=\"true\" AddToQuicklaunch=\"true\"><a:GroupMember-CurrentUser/><a:GroupMember Login=\"CONTOSO\\ann;CONTOSO\\bob\"/>"
                + "<a:GroupMember-Everyone/><a:GroupMember-Remove Login=\"CONTOSO\\bob\"/><a:GroupRoleAssignment Roles=\"Read\"/></a:Group>"
                + "<a:Group-Rename Name=\"Sales Old\" NewName=\"Sales\"/><a:PrefixGroup GroupPrefix=\"Sales\" Name=\"Old\"/><a:Group Name=\"Temp\"/><a:Group-Remove Name=\"Temp\"/>"
                + "</a:Groups><a:User-Ensure Name=\"CONTOSO\\carl\" ClaimType=\"User\" ContextKey=\"carl\"/><a:User-Hide Name=\"CONTOSO\\bob\"/>"
                + "<a:RoleDefinitions><a:RoleDefinition Role=\"Reviewer\" Permissions=\"ViewListItems;ApproveItems\"/></a:RoleDefinitions>"
                + "<a:Web Url=\"sub\" Title=\"Sub\" Template=\"STS#0\"><a:RoleAssignments Inherit=\"false\" Copy=\"false\">"
                + "<a:ContextRoleAssignment Key=\"carl\" Roles=\"Reviewer\"/><a:EveryoneRoleAssignment Roles=\"Read\"/></a:RoleAssignments></a:Web>"
                + "<a:List Url=\"Projects\" ListType=\"100\" Title=\"Projects\"><a:ListItem Title=\"One\"><a:RoleAssignments Inherit=\"false\" Copy=\"false\">"
                + "<a:RoleAssignment Member=\"Auditors\" Roles=\"Contribute\"/></a:RoleAssignments></a:ListItem></a:List>"
                + "<a:AppPrincipal AppId=\"a1b2\" AppTitle=\"Reports\" AppRealm=\"https://apps.example.com\" RedirectUri=\"https://apps.example.com/back\">"
                + "<a:AppPrincipal-AppOnlyPolicy><Enabled><c:True/></Enabled></a:AppPrincipal-AppOnlyPolicy><a:AppPrincipal-WebPermissions Role=\"write\"/>"
                + "<a:AppPrincipal-SitePermissions Role=\"Read\"/></a:AppPrincipal>"
                + "<a:ElevatedWeb><a:Group Name=\"Elevated\"/></a:ElevatedWeb></Actions>", true).Replace("\r", "");
            // A new group is appended to the web's associated groups after the three default ones.
            Assert.Contains("    associated groups \"Team Site Owners\", \"Team Site Members\", \"Team Site Visitors\", \"Auditors\"\n", output);
            // The group owner defaults to the owners group, and members-edit comes from
            // EditMembership. Members are listed in the order they were added. The removed login
            // is absent, and Everyone appears as its claim c:0(.s|true.
            Assert.Contains("\"Auditors\" owner \"Team Site Owners\" description \"Audit\" members-edit\n      member " + System.Environment.UserDomainName + "\\" + System.Environment.UserName
                + "\n      member CONTOSO\\ann\n      member c:0(.s|true\n", output);
            Assert.Contains("\"Sales\" owner \"Team Site Owners\"\n", output);
            Assert.DoesNotContain("\"Temp\"", output);
            // User-Hide marks the user hidden. The display name shown is the part of the login
            // after the backslash.
            Assert.Contains(" CONTOSO\\bob \"bob\" hidden\n", output);
            // A new role definition has base type None, and its permissions are listed in the
            // order given.
            Assert.Contains("    role definition \"Reviewer\" None: ViewListItems, ApproveItems\n", output);
            Assert.Contains("    permission \"Auditors\": Read\n", output);
            Assert.Contains("web /sub \"Sub\"", output);
            // Inheritance is broken and nothing is copied, so the sub web holds only these two
            // assignments. The context key resolves to the user ensured with ClaimType User, so it
            // appears with the i:0#.w| prefix.
            Assert.Contains("    permission \"i:0#.w|CONTOSO\\carl\": Reviewer\n    permission \"c:0(.s|true\": Read\n  ", output);
            Assert.Contains("      item 1\n        permission \"Auditors\": Contribute\n", output);
            // Site permission Read is shown on the principal line together with app-only. The web
            // permission role write is listed as Write on web /.
            Assert.Contains("  app principal a1b2 \"Reports\" site Read app-only redirect https://apps.example.com/back\n    web / Write\n", output);
            // ElevatedWeb without a condition is refused, so the group inside it is never created.
            Assert.Contains("Elevating web without condition not allowed.", output);
            Assert.DoesNotContain("\"Elevated\"", output);
            Assert.Contains("Result of action User-Ensure: [NoChange]", output);
            Assert.Contains("Result of action ContextRoleAssignment: [NoChange]", output);
            Assert.Contains("Result of action AppPrincipal: [NoChange]", output);
        }

        [Fact]
        public void ClaimTypeTurnsTheNameIntoTheClaimThatUsersAreEnsuredFoundAndRemovedBy()
        {
            string output = ProvisioningTests.Provision("<Actions>"
                + "<a:User-Ensure Name=\"CONTOSO\\ann\" ClaimType=\"User\"/><a:User-Ensure Name=\"CONTOSO\\sales\" ClaimType=\"SecurityGroup\"/>"
                + "<a:User-Ensure Name=\"S-1-5-21-7\" ClaimType=\"GroupSid\"/><a:User-Ensure Name=\"S-1-5-21-8\" ClaimType=\"windowsSecurityGroupSid\"/>"
                + "<a:User-Ensure Name=\"fba:carl\" ClaimType=\"FormsUser\"/><a:User-Ensure Name=\"fba:admins\" ClaimType=\"FormsRole\"/>"
                + "<a:User-Ensure Name=\"i:0#.w|CONTOSO\\eve\" ClaimType=\"Group\"/><a:User-Ensure Name=\"CONTOSO\\bob\"/>"
                + "<a:User-Hide Name=\"CONTOSO\\ann\" ClaimType=\"AccountName\"/><a:User-Remove Name=\"CONTOSO\\sales\"/>"
                + "<a:User-Remove Name=\"CONTOSO\\bob\" ClaimType=\"User\"/><a:User-Ensure Name=\"CONTOSO\\dan\" ClaimType=\"Robot\"/></Actions>", false).Replace("\r", "");
            // Claim types map to prefixes: User gives i:0#.w| and SecurityGroup gives c:0-.w|.
            // GroupSid and windowsSecurityGroupSid both give c:0+.w|, and FormsUser and FormsRole
            // use .f in place of .w. A name that already is a claim stays unchanged even with
            // ClaimType Group. Without ClaimType the plain name is kept.
            foreach (string login in new[] { "i:0#.w|CONTOSO\\ann \"ann\" hidden\n", "c:0-.w|CONTOSO\\sales ", "c:0+.w|S-1-5-21-7 ", "c:0+.w|S-1-5-21-8 ",
                "i:0#.f|fba:carl ", "c:0-.f|fba:admins ", "i:0#.w|CONTOSO\\eve ", "CONTOSO\\bob " })
            {
                Assert.Contains(login, output);
            }
            // Removal looks users up by the claim built from its own ClaimType. Without ClaimType
            // the plain name is searched, but that group was ensured under a claim. With ClaimType
            // User the claim is searched, but that user was ensured by the plain name. Both
            // removals therefore report not found.
            Assert.Contains("User not found CONTOSO\\sales", output);
            Assert.Contains("User not found i:0#.w|CONTOSO\\bob", output);
            // An unknown claim type fails the action, so that user is never ensured.
            Assert.Contains("Unhandled error in action User-Ensure", output);
            Assert.DoesNotContain("CONTOSO\\dan ", output);
        }

        [Fact]
        public void PermissionsAndRolesAreReadAsNamesNumbersOrRoleTypesAndRemoveAdditionalKeepsLimitedAccess()
        {
            string output = ProvisioningTests.Provision("<Actions><a:RoleDefinitions>"
                + "<a:RoleDefinition Role=\"Names\" Permissions=\"ViewListItems, AddListItems;Open\"/><a:RoleDefinition Role=\"Hex\" Permissions=\"0x21\"/>"
                + "<a:RoleDefinition Role=\"Decimal\" Permissions=\"65536\"/><a:RoleDefinition Role=\"Hex\" Permissions=\"ManageLists\"/>"
                + "<a:RoleDefinition Role=\"Read\" Permissions=\"ViewListItems\"/></a:RoleDefinitions>"
                + "<a:RoleAssignment Member=\"Team Site Visitors\" Roles=\"Reader;Administrator;Nothing\"/>"
                + "<a:RoleAssignment Member=\"Team Site Members\" Roles=\"Guest\"/><a:RoleAssignment Member=\"Team Site Members\" Roles=\"Contribute\" RemoveAdditional=\"true\"/>"
                + "<a:RoleAssignment Member=\"Team Site Owners\" Roles=\"Nothing\"/></Actions>", false).Replace("\r", "");
            // Permission names may be separated by commas or semicolons, with spaces allowed.
            Assert.Contains("role definition \"Names\" None: ViewListItems, AddListItems, Open\n", output);
            // The second Hex definition replaces the first one's mask, and that replacement is
            // reported as Updated.
            Assert.Contains("role definition \"Hex\" None: ManageLists\n", output);
            // A decimal number is read as a permission mask, just like the hex form.
            Assert.Contains("role definition \"Decimal\" None: Open\n", output);
            Assert.Contains("Result of action RoleDefinition: [Updated] Updated role Hex with permissions ManageLists", output);
            // Redefining the built-in Read keeps its Reader base type and replaces its
            // permissions.
            Assert.Contains("role definition \"Read\" Reader: ViewListItems\n", output);
            // Role names are also accepted as role types: Reader becomes Read and Administrator
            // becomes Full Control. Nothing resolves to no role and is dropped.
            Assert.Contains("permission \"Team Site Visitors\": Read, Full Control\n", output);
            // Guest resolves to Limited Access. RemoveAdditional then removes other roles but
            // keeps Limited Access beside Contribute.
            Assert.Contains("permission \"Team Site Members\": Limited Access, Contribute\n", output);
            // With only Nothing given, no role resolves, so the owners keep Full Control and the
            // action warns.
            Assert.Contains("permission \"Team Site Owners\": Full Control\n", output);
            Assert.Contains("Result of action RoleAssignment: [Warn] No roles defined", output);
        }
    }
}
