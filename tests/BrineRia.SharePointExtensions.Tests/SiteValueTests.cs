/*
 * Feeds WebProperty, WebInfo and field choices from value elements, then reads the results back
 * from the provisioning dump. ResourceHiveJob seeds the hive with the templates and a brine
 * resource file in two cultures, giving SPResource a hive file to find. Resx builds one-entry
 * resource files, Property wraps a value element in a WebProperty action, and MappedWeb shows a
 * value as a web title. The name and content pairs passed after the markup supply the files that
 * paths such as map.txt, rows.csv and setup.resx refer to.
 */
namespace BrineRia.SharePointExtensions.Tests
{
    using System;
    using System.IO;
    using BrineRia.Common.Tests;
    using Xunit;

    /// <summary>
    /// The hive of <see cref="ProvisioningJob"/> with SharePoint resource files (Resources/brine.resx and brine.de-DE.resx).
    /// </summary>
    public sealed class ResourceHiveJob : HostJob
    {
        /// <summary>
        /// Copies the templates first, then adds a neutral and a de-DE resx holding the same key,
        /// so culture selection can be seen in the value.
        /// </summary>
        protected override void Prepare(string dir)
        {
            ProvisioningJob.CopyTemplates(dir);
            Directory.CreateDirectory(Path.Combine(dir, "Resources"));
            File.WriteAllText(Path.Combine(dir, "Resources", "brine.resx"), SiteValueTests.Resx("Hello", "Hello farm"));
            File.WriteAllText(Path.Combine(dir, "Resources", "brine.de-DE.resx"), SiteValueTests.Resx("Hello", "Hallo Farm"));
        }
    }

    /// <summary>
    /// Values of the site, users, groups, properties, files, resources and the context, each shown through the
    /// web property (or web title, field choices) that it feeds.
    /// </summary>
    public class SiteValueTests
    {
        internal static string Resx(string name, string value)
        {
            // Name and value are concatenated without escaping, so both must be plain XML text.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><root><data name=\"" + name + "\" xml:space=\"preserve\"><value>" + value + "</value></data></root>";
        }

        /// <summary>
        /// A WebProperty action whose Value element holds the value.
        /// </summary>
        internal static string Property(string key, string value)
        {
            // Key and value go in unescaped; value is raw markup, usually a v: element.
            return "<a:WebProperty Key=\"" + key + "\"><Value>" + value + "</Value></a:WebProperty>";
        }

        [Fact]
        public void PropertiesAtEachScopeWebsListsAndFieldChoices()
        {
            // A CAML Where clause, escaped for use in an attribute, that selects items whose Title
            // is not East.
            string neqEast = "&lt;Where&gt;&lt;Neq&gt;&lt;FieldRef Name='Title'/&gt;&lt;Value Type='Text'&gt;East&lt;/Value&gt;&lt;/Neq&gt;&lt;/Where&gt;";
            // Farm and web application properties are set first so that later FarmProperty and
            // WebApplicationProperty values can read them.
            string output = ProvisioningTests.Provision(
                "<Actions><a:Farm><a:FarmProperties region=\"north\"/></a:Farm><a:WebApplication><a:WebApplicationProperties tenant=\"brine\"/></a:WebApplication>"
                + "<a:WebProperty Key=\"rootonly\" Value=\"r1\"/><a:WebInfo Description=\"Salt flats\"/>"
                + Property("farm", "<v:FarmProperty Property=\"region\"/>") + Property("farmnone", "<v:FarmProperty Property=\"nope\"/>")
                + Property("webapp", "<v:WebApplicationProperty Property=\"tenant\"/>") + Property("rootid", "<v:WebId Format=\"N\"/>")
                + Property("desc", "<v:WebDescription/>") + Property("lang", "<v:WebLanguage/>") + Property("rootname", "<v:WebName/>")
                + Property("rootparent", "<v:ParentWeb><v:WebTitle/></v:ParentWeb>")
                + Property("fragment", "<v:WebPartFragment>g_6e0ac4e2_8a4b_4a3c_9d5f_1a2b3c4d5e6f</v:WebPartFragment>")
                + Property("nofragment", "<v:WebPartFragment Id=\"bad\"/>")
                + "<a:List Url=\"Lists/Regions\" ListType=\"100\" Title=\"Regions\"><a:ListItem Title=\"North\"/><a:ListItem Title=\"South\"/><a:ListItem Title=\"East\"/>"
                + Property("listid", "<v:ListId Format=\"N\"/>") + Property("listtitle", "<v:ObjectProperty Property=\"Title\"/>")
                + Property("noprop", "<v:ObjectProperty Property=\"Nope\"/>") + "</a:List>"
                + Property("listbyurl", "<v:ListId Url=\"Lists/Regions\" Format=\"N\"/>") + Property("nolist", "<v:ListId Url=\"Lists/Nope\"/>")
                + "<a:List Url=\"Lists/Projects\" ListType=\"100\" Title=\"Projects\"><a:List-Field Name=\"Region\" Title=\"Region\" Type=\"Text\"/>"
                + "<a:ListItem Title=\"P1\"><a:ItemValue Field=\"Region\" Value=\"North\"/></a:ListItem><a:ListItem Title=\"P2\"><a:ItemValue Field=\"Region\" Value=\"North\"/></a:ListItem>"
                + "<a:ListItem Title=\"P3\"/><a:ListItem Title=\"P4\"><a:ItemValue Field=\"Region\" Value=\"West\"/></a:ListItem>"
                + "<a:List-Field Name=\"Used\" Title=\"Used\" Type=\"Choice\"><a:Field-Choices><Choices><v:ListItems Field=\"Region\" Unique=\"true\" IgnoreEmpty=\"true\"/></Choices></a:Field-Choices></a:List-Field>"
                + "<a:List-Field Name=\"Queried\" Title=\"Queried\" Type=\"Choice\"><a:Field-Choices><Choices><v:ListItems List=\"Lists/Regions\" Query=\"" + neqEast + "\"/></Choices></a:Field-Choices></a:List-Field>"
                + "<a:List-Field Name=\"Copied\" Title=\"Copied\" Type=\"Choice\"><a:Field-Choices><Choices><v:FieldChoices Field=\"Queried\"/></Choices></a:Field-Choices></a:List-Field>"
                + "<a:List-Field Name=\"Missing\" Title=\"Missing\" Type=\"Choice\"><a:Field-Choices><Choices><v:ListItems List=\"Lists/Nope\"/></Choices></a:Field-Choices></a:List-Field>"
                + "<a:List-Field Name=\"NoChoice\" Title=\"NoChoice\" Type=\"Choice\"><a:Field-Choices><Choices><v:FieldChoices Field=\"Region\"/></Choices></a:Field-Choices></a:List-Field></a:List>"
                + "<a:Web Url=\"sub\" Title=\"Sub\" Template=\"STS#0\">" + Property("subroot", "<v:RootWebProperty Property=\"rootonly\"/>")
                + Property("subinherit", "<v:WebProperty PropertyName=\"rootonly\" Inherit=\"true\"/>") + Property("subown", "<v:WebProperty>rootonly</v:WebProperty>")
                + Property("subrootid", "<v:RootWeb><v:WebId Format=\"N\"/></v:RootWeb>") + Property("subname", "<v:WebName/>")
                + "<a:Web Url=\"deep\" Title=\"Deep\" Template=\"STS#0\">" + Property("deepparent", "<v:ParentWeb><v:WebTitle/></v:ParentWeb>")
                + Property("deeproot", "<v:RootWeb><v:WebTitle/></v:RootWeb>") + Property("deepname", "<v:WebName/>") + "</a:Web></a:Web></Actions>", false);

            // Sources that find nothing give an empty property rather than an error: a missing
            // farm property, a bad fragment id, a list URL that does not exist, or a root-only
            // property read on the sub web without Inherit. WebName is empty on the root web.
            // Inherit=true finds rootonly on the root.
            foreach (string expected in new[] { "farm = north", "farmnone = \n", "webapp = brine", "desc = Salt flats", "lang = 1033", "rootname = \n",
                "rootparent = Team Site", "nofragment = \n", "listtitle = Regions", "nolist = \n", "subroot = r1", "subinherit = r1", "subown = \n",
                "subname = sub", "deepparent = Sub", "deeproot = Team Site", "deepname = deep" })
            {
                Assert.Contains("property " + expected, output);
            }
            // The fragment's g_ prefix is dropped and its underscores become hyphens inside the
            // rich-text wrapper markup.
            Assert.Contains("property fragment = <span><span><div class=\"ms-rtestate-read ms-rte-wpbox\"><div class=\"ms-rtestate-notify ms-rtestate-read 6e0ac4e2-8a4b-4a3c-9d5f-1a2b3c4d5e6f\"", output);
            Assert.Contains("The specified webpart's ID (bad) was not in the proper format", output);
            // Format N gives 32 lowercase hex digits. RootWeb read from the sub web gives the
            // root's own id, and ListId by URL equals the id read inside the list.
            string rootId = ValueTests.Property(output, "rootid");
            Assert.Matches("^[0-9a-f]{32}$", rootId);
            Assert.Equal(rootId, ValueTests.Property(output, "subrootid"));
            Assert.Equal(ValueTests.Property(output, "listid"), ValueTests.Property(output, "listbyurl"));
            // ObjectProperty with an unknown property reports the object's type and writes no
            // property.
            Assert.Contains("Microsoft.SharePoint.SPList has no property 'Nope'.", output);
            Assert.DoesNotContain("property noprop", output);
            // Region values North, North, empty and West become North;West, because Unique removes
            // the duplicate and IgnoreEmpty drops the blank.
            Assert.Contains("field Used \"Used\" Choice choices North;West\n", output);
            // The query leaves North and South from Regions. Copied then takes Queried's choices
            // as they stand.
            Assert.Contains("field Queried \"Queried\" Choice choices North;South\n", output);
            Assert.Contains("field Copied \"Copied\" Choice choices North;South\n", output);
            // A missing list, and a source field that is not a choice field, both leave the field
            // without choices.
            Assert.Contains("field Missing \"Missing\" Choice\n", output);
            Assert.Contains("field NoChoice \"NoChoice\" Choice\n", output);
        }

        [Fact]
        public void UsersAndGroupsOfTheSiteAndTheWeb()
        {
            string output = ProvisioningTests.Provision("<Actions>" + Property("user", "<v:CurrentUser/>") + Property("userid", "<v:CurrentUser Format=\"Id\"/>")
                + Property("owner", "<v:SiteOwner Format=\"LoginOnly\"/>") + Property("coowner", "<v:SiteCoOwner/>")
                + Property("everyone", "<v:Everyone/>") + Property("everyoneensured", "<v:Everyone EnsureUser=\"true\" Format=\"LoginOnly\"/>")
                + Property("everyoneafter", "<v:Everyone Format=\"Id\"/>") + Property("owners", "<v:AssociatedOwnerGroup/>")
                + Property("members", "<v:AssociatedMemberGroup Format=\"NameOnly\"/>") + Property("visitors", "<v:AssociatedVisitorGroup Format=\"Name\"/>")
                + "<a:Web Url=\"sub\" Title=\"Sub\" Template=\"STS#0\">" + Property("subowners", "<v:AssociatedOwnerGroup/>") + "</a:Web></Actions>", false);

            // The current user's login as domain\name, which is how the dump prints Windows
            // logins.
            string login = Environment.UserDomainName + "\\" + Environment.UserName;
            // The site has no co-owner. Everyone is empty until EnsureUser adds it, after which it
            // prints as its claim. The sub web has no associated owners group of its own.
            foreach (string expected in new[] { "user = " + login + "\n", "owner = " + login + "\n", "coowner = \n", "everyone = \n",
                "everyoneensured = c:0(.s|true\n", "owners = Team Site Owners\n", "members = Team Site Members\n", "subowners = \n" })
            {
                Assert.Contains("property " + expected, output);
            }
            // Format Id gives id;#id for a user, with the same number twice. Format Name on a
            // group gives id;#name.
            Assert.Matches("^([0-9]+);#\\1$", ValueTests.Property(output, "userid"));
            Assert.Matches("^([0-9]+);#\\1$", ValueTests.Property(output, "everyoneafter"));
            Assert.Matches("^[0-9]+;#Team Site Visitors$", ValueTests.Property(output, "visitors"));
        }

        [Fact]
        public void FileAndCsvMapsMapTheOriginalValue()
        {
            string output = ProvisioningTests.Provision("<Actions>"
                + MappedWeb("f1", "Alpha", "<v:FileMap Path=\"map.txt\"/>") + MappedWeb("f2", "BETA", "<v:FileMap Path=\"map.txt\" IgnoreCase=\"true\"/>")
                + MappedWeb("f3", "BETA", "<v:FileMap Path=\"map.txt\"/>") + MappedWeb("f4", "Gamma", "<v:FileMap Path=\"*.map\" Separator=\":\"/>")
                + MappedWeb("f5", "Alpha", "<v:FileMap Path=\"missing.txt\"/>")
                + MappedWeb("c1", "A1", "<v:CsvFileMap Path=\"map.csv\" KeyColumn=\"Code\" ValueColumn=\"Name\" Delimiter=\";\"/>")
                + MappedWeb("c2", "b2", "<v:CsvFileMap Path=\"map.csv\" KeyColumn=\"1\" ValueColumn=\"3\" Delimiter=\";\"/>")
                + MappedWeb("c3", "B2", "<v:CsvFileMap Path=\"map.csv\" Delimiter=\";\" IgnoreCase=\"true\"/>")
                + MappedWeb("c4", "A1", "<v:CsvFileMap Path=\"plain.csv\" Headers=\"Code,Name\" ValueColumn=\"Name\"/>")
                + MappedWeb("c5", "Zed", "<v:CsvFileMap Path=\"map.csv\" Delimiter=\";\"/>")
                + MappedWeb("c6", "A1", "<v:CsvFileMap Path=\"map.csv\" KeyColumn=\"Nope\" Delimiter=\";\"/>")
                + MappedWeb("c7", "A1", "<v:CsvFileMap Path=\"missing.csv\"/>") + MappedWeb("c8", "A1", "<v:CsvFileMap Path=\"empty.csv\"/>")
                + MappedWeb("o1", "Old", "<v:Format Format=\"{0} (was)\"><v:Original/></v:Format>") + "</Actions>", false,
                "map.txt", "# Alpha=Commented\nAlpha = First\nbeta=Second=More\n",
                "a.map", "Gamma:Third\n", "b.map", "Delta:Fourth\n",
                "map.csv", "Code;Name;Region\nA1;\"Anchor; Bay\";North\nb2;Bridge;South\n", "plain.csv", "A1,Plain\n", "empty.csv", "");

            // map.txt skips the # line and trims around the first =, so Alpha maps to First and
            // beta to Second=More. BETA without IgnoreCase misses and falls back to none. *.map
            // reads every matching file, with : as the separator.
            foreach (string expected in new[] { "f1 \"First\"", "f2 \"Second=More\"", "f3 \"none\"", "f4 \"Third\"", "f5 \"none\"",
                "c1 \"Anchor; Bay\"", "c2 \"South\"", "c3 \"Bridge\"", "c4 \"Plain\"", "c5 \"none\"", "c6 \"A1\"", "c7 \"A1\"", "c8 \"none\"", "o1 \"Old (was)\"" })
            {
                Assert.Contains("web /" + expected + " STS#0", output);
            }
            Assert.Contains("Policies in '", output);
            // Reported for the unknown KeyColumn Nope; the missing CSV path appears in the output
            // as well.
            Assert.Contains("CSV Mapping has no Key or Value Column", output);
            Assert.Contains("missing.csv", output);
        }

        /// <summary>
        /// A web titled <paramref name="title"/> whose title becomes the value, or "none" where the value is null.
        /// </summary>
        private static string MappedWeb(string url, string title, string value)
        {
            // The mapped value and the String fallback sit together inside Title, so the fallback
            // only shows when the first one yields null.
            return "<a:Web Url=\"" + url + "\" Title=\"" + title + "\" Template=\"STS#0\"><a:WebInfo Cultures=\".\"><Title>" + value
                + "<v:String Value=\"none\"/></Title></a:WebInfo></a:Web>";
        }

        [Fact]
        public void ExternalFilesAndResources()
        {
            string output = ProvisioningTests.Provision<ResourceHiveJob>("<Actions>" + Property("text", "<v:ExternalText Url=\"text.txt\"/>")
                + Property("content", "<v:ExternalContent>text.txt</v:ExternalContent>") + Property("notext", "<v:ExternalText Url=\"missing.txt\"/>")
                + Property("res", "<v:SetupResource ResourceKey=\"Greeting\"/>") + Property("resde", "<v:SetupResource ResourceKey=\"Greeting\" Culture=\"de-DE\"/>")
                + "<a:WebProperty Key=\"resattr\" Value=\"$SetupResources:Greeting\"/>" + Property("resnone", "<v:SetupResource ResourceKey=\"Nope\"/>")
                + Property("sp", "<v:SPResource ResourceKey=\"InvalidUIVersionString\"/>") + Property("spfile", "<v:SPResource ResourceKey=\"brine,Hello\"/>")
                + Property("spfilede", "<v:SPResource ResourceFile=\"brine\" ResourceKey=\"Hello\" Culture=\"de-DE\"/>")
                + "<a:WebProperty Key=\"spattr\" Value=\"$SPResources:brine,Hello\"/>" + Property("spnone", "<v:SPResource ResourceKey=\"nofile,Hello\"/>")
                + "</Actions>", false,
                "text.txt", "Brine and salt", "setup.resx", Resx("Greeting", "Hello"), "setup.de.resx", Resx("Greeting", "Hallo"));

            // ExternalText reads the file as text, while ExternalContent gives bytes that print as
            // their type. SetupResource reads setup.resx, and de-DE falls back to setup.de.resx.
            // The $SetupResources: attribute form resolves the same way, and an unknown key is
            // empty.
            foreach (string expected in new[] { "text = Brine and salt", "content = System.Byte[]", "res = Hello\n", "resde = Hallo\n", "resattr = Hello\n",
                "resnone = \n", "sp = The UI version string is not valid.", "spfile = Hello farm", "spfilede = Hallo Farm", "spattr = Hello farm", "spnone = $Resources:Hello" })
            {
                Assert.Contains("property " + expected, output);
            }
            // A missing external text file fails the whole action, so that property is never
            // written.
            Assert.DoesNotContain("property notext", output);
            Assert.Contains("Unhandled error in action WebProperty. Could not find file", output);
        }

        [Fact]
        public void ParametersContextCacheAndDataColumns()
        {
            string output = ProvisioningTests.Provision("<Parameters><p:String name=\"Department\" Value=\"Sales\"/></Parameters><Actions>"
                + Property("param", "<v:Parameter Key=\"Department\"/>") + "<a:WebProperty Key=\"paramattr\" Value=\"$SetupParameter:Department\"/>"
                + Property("paramnone", "<v:Parameter Key=\"Nope\"/>") + "<a:Context-Store Key=\"stored\" Value=\"kept\"/>"
                + Property("ctx", "<v:Context Key=\"stored\"/>") + "<a:WebProperty Key=\"ctxattr\" Value=\"$SetupContext:stored\"/>"
                + Property("ctxnone", "<v:Context>nope</v:Context>") + Property("cache1", "<v:Cache Key=\"title\"><v:WebTitle/></v:Cache>")
                + "<a:WebInfo Title=\"Changed\"/>" + Property("cache2", "<v:Cache Key=\"title\"><v:WebTitle/></v:Cache>") + Property("title", "<v:WebTitle/>")
                + "<a:ForeachDataRow Path=\"rows.csv\" ContextKey=\"row\"><a:WebProperty><Key><v:DataColumn Key=\"row\" Column=\"name\"/></Key>"
                + "<Value><v:DataColumn Key=\"row\" Column=\"value\"/></Value></a:WebProperty>"
                + Property("otherrow", "<v:DataColumn Key=\"other\" Column=\"value\"/>")
                + Property("nocolumn", "<v:DataColumn Key=\"row\" Column=\"nope\"/>") + "</a:ForeachDataRow></Actions>", false,
                "rows.csv", "name,value\nalpha,1\nbeta,2\n");

            // Parameters and context entries resolve the same in element form and in $Setup...
            // attribute form, and unknown keys are empty. Cache keeps the first title under its
            // key, so cache2 still gives Team Site after the rename while plain WebTitle gives
            // Changed. Each CSV row writes one property named by its name column. A DataColumn
            // whose key holds no row is empty.
            foreach (string expected in new[] { "param = Sales", "paramattr = Sales", "paramnone = \n", "ctx = kept", "ctxattr = kept", "ctxnone = \n",
                "cache1 = Team Site", "cache2 = Team Site", "title = Changed", "alpha = 1", "beta = 2", "otherrow = \n" })
            {
                Assert.Contains("property " + expected, output);
            }
            // An unknown column throws from the data table, so nocolumn is never written.
            Assert.DoesNotContain("property nocolumn", output);
            Assert.Contains("Column 'nope' does not belong to table", output);
        }
    }
}
