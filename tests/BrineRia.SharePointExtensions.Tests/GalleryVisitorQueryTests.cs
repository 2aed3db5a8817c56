/*
 * Tests CAML query building, site and item visitors and galleries against a SharePoint host
 * started inside a domain job, plus checks that need no host. Each SiteJob subclass starts the
 * host, seeds a Tasks list with five items sized 10 to 50, and returns a string from Work;
 * segments are joined with '|' and items with ','. Each test compares that string with a fixed
 * expected value. GalleryJob only writes files into the job directory, and its test passes the
 * activation commands as the run's argument. RecordingProcessor is handed to the visitors so that
 * the order of what they visit can be read back.
 */
namespace BrineRia.SharePointExtensions.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using BrineRia.Common.Tests;
    using BrineRia.SharePointExtensions.Galleries;
    using BrineRia.SharePointExtensions.Provisioning;
    using BrineRia.SharePointExtensions.Visitors;
    using Microsoft.SharePoint;
    using Xunit;

    /// <summary>
    /// Starts the host's farm and site (no commands) in the job's domain, adds a list "Tasks" with a Number field Size,
    /// a MultiChoice field Tags and five items, and runs <see cref="Work"/> on the root web.
    /// </summary>
    public abstract class SiteJob : MarshalByRefObject, IDomainJob
    {
        public string Run(string dir, string argument)
        {
            Directory.CreateDirectory(Path.Combine(dir, "LOGS"));
            // The host's console output during startup goes to a discarded StringWriter. The
            // finally restores the original writer even when startup throws, so writes made after
            // it reach the original console again.
            TextWriter console = Console.Out;
            Console.SetOut(new StringWriter());
            try
            {
                new SharePointHost.HostRunner().Run(dir, "http://localhost/", new string[0]);
            }
            finally
            {
                Console.SetOut(console);
            }
            using (SPSite site = new SPSite("http://localhost/"))
            {
                SPWeb web = site.RootWeb;
                // Lists.Add returns the new list's id, which the indexer then resolves to the
                // SPList.
                SPList list = web.Lists[web.Lists.Add("Tasks", "", SPListTemplateType.GenericList)];
                list.Fields.Add("Size", SPFieldType.Number, false);
                list.Fields.Add("Tags", SPFieldType.MultiChoice, false);
                string[] titles = { "alpha", "beta", "gamma", "delta", "epsilon" };
                // Multi-choice values use the ';#' delimited form, and gamma gets null, so it has
                // no tags. These sets decide QueryJob's choice query: blue or green selects beta,
                // delta and epsilon.
                string[] tags = { ";#red;#", ";#red;#blue;#", null, ";#blue;#", ";#green;#" };
                for (int i = 0; i < titles.Length; i++)
                {
                    SPListItem item = list.Items.Add();
                    item["Title"] = titles[i];
                    // Sizes run 10, 20, 30, 40 and 50 for alpha to epsilon. The queries and the
                    // Site gallery's titles depend on these values.
                    item["Size"] = (double)(i + 1) * 10;
                    item["Tags"] = tags[i];
                    item.Update();
                }
                return Work(dir, argument, web, list);
            }
        }

        protected abstract string Work(string dir, string argument, SPWeb web, SPList list);

        /// <summary>
        /// The titles of the items that the CAML selects, in order, joined by commas.
        /// </summary>
        protected static string Titles(SPList list, string caml, uint rowLimit)
        {
            SPQuery query = new SPQuery();
            query.Query = caml;
            // RowLimit caps the rows returned; QueryJob passes 2 to keep only the first two in the
            // query's order. An empty result gives an empty string.
            query.RowLimit = rowLimit;
            List<string> titles = new List<string>();
            foreach (SPListItem item in list.GetItems(query))
            {
                titles.Add(item.Title);
            }
            return string.Join(",", titles);
        }
    }

    /// <summary>
    /// Q1: queries built with CamlQuery (on the list's fields) and QueryBuilder (from a template with parameters) run on the list.
    /// </summary>
    public sealed class QueryJob : SiteJob
    {
        protected override string Work(string dir, string argument, SPWeb web, SPList list)
        {
            CamlQuery caml = CamlQuery.NewQuery(list);
            // Ors collects any number of operands, and the cast below lets it serve as a single
            // operand of And.
            CamlQuery.ICamlNestedExpression ors = caml.Ors();
            ors.Add(caml.Lt(caml.FieldRef("Size"), 25));
            ors.Add(caml.BeginsWith(caml.FieldRef("Title"), "ep"));
            ors.Add(caml.Eq("Title", "delta"));
            // Traced for the built query, the Or matches alpha (10 < 25), epsilon (begins with
            // 'ep') and delta. The Neq removes beta, which Size < 25 alone would let in.
            // Descending Size orders epsilon 50, delta 40, alpha 10, and the row limit of 2 yields
            // 'epsilon,delta'.
            caml.Where(caml.And((CamlQuery.CamlExpression)ors, caml.Neq("Title", "beta")));
            caml.OrderBy("Size", false);
            string built = Titles(list, caml.Xml, 2);

            // Build replaces the parameter $op in the operator attribute with Leq, so the
            // condition becomes Size <= 30. The empty Or is dropped and the And collapses to that
            // single condition; sorted by Title, this yields 'alpha,beta,gamma'.
            string template = "<Query><Where><And><Eq operator=\"$op\"><FieldRef Name=\"Size\"/><Value Type=\"Number\">30</Value></Eq>"
                + "<Or/></And></Where><OrderBy><FieldRef Name=\"Title\"/></OrderBy></Query>";
            string fromTemplate = Titles(list, QueryBuilderTests.Build(template, "$op", "Leq"), 0);
            // multiplechoice='or' splits 'blue;#green' into one Eq per choice joined by Or. Beta
            // (red, blue), delta (blue) and epsilon (green) match; alpha (red) and gamma (no tags)
            // do not.
            string choices = Titles(list, QueryBuilderTests.Build("<Query><Where><Eq multiplechoice=\"or\"><FieldRef Name=\"Tags\"/>"
                + "<Value Type=\"MultiChoice\">blue;#green</Value></Eq></Where></Query>"), 0);
            return built + "|" + fromTemplate + "|" + choices;
        }
    }

    public class QueryBuilderTests
    {
        /// <summary>
        /// Runs the project's (internal) QueryBuilder on the query with the parameters given as name, value pairs.
        /// </summary>
        internal static string Build(string query, params object[] parameters)
        {
            // QueryBuilder is looked up by name in CamlQuery's assembly. With throwOnError true, a
            // missing type throws instead of giving a null type.
            Type type = typeof(CamlQuery).Assembly.GetType("BrineRia.SharePointExtensions.QueryBuilder", true);
            object builder = Activator.CreateInstance(type);
            // Parameters must come in name, value pairs: i steps by two and parameters[i + 1] is
            // read, so an odd count throws IndexOutOfRangeException on the last name.
            for (int i = 0; i < parameters.Length; i += 2)
            {
                type.GetMethod("AddQueryParameter").Invoke(builder, new object[] { parameters[i], parameters[i + 1] });
            }
            // The Type[] argument picks the BuildQuery overload that takes one string. The result
            // can be null, as the builder tests expect for empty or malformed queries.
            return (string)type.GetMethod("BuildQuery", new Type[] { typeof(string) }).Invoke(builder, new object[] { query });
        }

        [Fact]
        public void CamlQueryAndQueryBuilderSelectTheExpectedItems()
        {
            string output = ConfiguredDomain.Run<QueryJob>("", "", "", "");
            // The three segments are QueryJob's built, fromTemplate and choices results, in that
            // order.
            Assert.Equal("epsilon,delta|alpha,beta,gamma|beta,delta,epsilon", output);
        }

        [Fact]
        public void ThreeOperandsNestAndTheFilterOfAQueryStringBecomesWhereAndOrderBy()
        {
            CamlQuery caml = CamlQuery.NewQuery();
            // Three operands nest to the right as And(Eq A, And(IsNull B, X)), and the literal's
            // XML is inserted unchanged.
            caml.Where(caml.And(new List<CamlQuery.ICamlExpression> { caml.Eq("A", 1), caml.IsNull(caml.FieldRef("B")), caml.Literal("<X/>") }));
            Assert.Equal("<Where><And><Eq><FieldRef Name=\"A\"/><Value>1</Value></Eq><And><IsNull><FieldRef Name=\"B\"/></IsNull><X/></And></And></Where>", caml.Xml);

            // Two filters on the same field Title become an Or of two Eq. The '&' in a value is
            // escaped as &amp;, and SortDir DESC gives Ascending="FALSE".
            NameValueCollection request = new NameValueCollection();
            request["FilterField1"] = "Title";
            request["FilterValue1"] = "a&b";
            request["FilterField2"] = "Title";
            request["FilterValue2"] = "c";
            request["SortField"] = "Size";
            request["SortDir"] = "DESC";
            Assert.Equal("<Where><Or><Eq><FieldRef Name=\"Title\"/><Value>a&amp;b</Value></Eq><Eq><FieldRef Name=\"Title\"/><Value>c</Value></Eq></Or></Where>"
                + "<OrderBy><FieldRef Name=\"Size\" Ascending=\"FALSE\"/></OrderBy>", CamlQuery.ParseQueryString(request).Xml);
        }

        [Fact]
        public void AViewQueryIsAndedWithTheBuiltWhere()
        {
            CamlQuery caml = CamlQuery.NewQuery();
            caml.Where(caml.Eq("A", 1));
            // The view query's Where comes first inside the And and the built Eq second, while the
            // view's OrderBy is kept. The view's FieldRef keeps its own spacing before '/>',
            // whereas the built one has none.
            caml.CombineWithQueryXml("<Query><Where><Gt><FieldRef Name=\"B\"/><Value Type=\"Number\">2</Value></Gt></Where><OrderBy><FieldRef Name=\"C\"/></OrderBy></Query>");
            Assert.Equal("<Where><And><Gt><FieldRef Name=\"B\" /><Value Type=\"Number\">2</Value></Gt><Eq><FieldRef Name=\"A\"/><Value>1</Value></Eq></And></Where>"
                + "<OrderBy><FieldRef Name=\"C\"/></OrderBy>", caml.Xml);
        }

        [Fact]
        public void QueryBuilderReplacesOperatorsSplitsChoicesAndDropsEmptyOperations()
        {
            // The empty Or is dropped, which leaves the And with one operand, so the And
            // disappears too. The operator attribute then renames Eq to Geq.
            Assert.Equal("<Where><Geq><FieldRef Name=\"A\" /><Value>1</Value></Geq></Where>",
                Build("<Query><Where><And><Or></Or><Eq operator=\"Geq\"><FieldRef Name=\"A\" /><Value>1</Value></Eq></And></Where></Query>"));
            // andeq splits 'x;#y' into one Eq per value, joined by And.
            Assert.Equal("<Where><And><Eq><FieldRef Name=\"T\" /><Value>x</Value></Eq><Eq><FieldRef Name=\"T\" /><Value>y</Value></Eq></And></Where>",
                Build("<Query><Where><Eq multiplechoice=\"andeq\"><FieldRef Name=\"T\" /><Value>x;#y</Value></Eq></Where></Query>"));
            // When every operation is empty, no Where remains and Build returns null. A query
            // without a Where comes back unchanged with its View wrapper, and unclosed XML gives
            // null.
            Assert.Null(Build("<Query><Where><Or><And /></Or></Where></Query>"));
            Assert.Equal("<View><Query /></View>", Build("<View><Query /></View>"));
            Assert.Null(Build("<Query><Where>"));
        }
    }

    /// <summary>
    /// Writes the url of each site, web and the title of each item that it is called on.
    /// </summary>
    public sealed class RecordingProcessor : ISiteProcessor, IWebProcessor, IItemProcessor
    {
        /// <summary>
        /// Filled in call order; the tests join it with commas to compare the visiting order.
        /// </summary>
        public readonly List<string> Visited = new List<string>();

        /// <summary>
        /// Server-relative url of the site at which Process(SPSite) throws. Left unset, it matches
        /// no site url, so the processor does not abort.
        /// </summary>
        public string AbortAt;

        public int Process(SPSite site)
        {
            // The site is recorded before the abort check, so the aborting site still appears in
            // Visited. The file run aborted at /sites/b records just '/sites/b'.
            Visited.Add(site.ServerRelativeUrl);
            if (site.ServerRelativeUrl == AbortAt)
            {
                throw new AbortVisitorException();
            }
            // Returning 1 per site matches the UpdatedSites counts that VisitorTests expects: 2
            // when both site collections are visited and 1 for the single-site run.
            return 1;
        }

        public int Process(SPWeb web)
        {
            Visited.Add(web.ServerRelativeUrl);
            return 1;
        }

        public int Process(SPListItem item)
        {
            Visited.Add(item.Title);
            return 1;
        }
    }

    /// <summary>
    /// V1: a second site collection /sites/b with a web; an index list "Sites" and a URL file naming both; then each
    /// visitor that the argument (a mode) names runs with a processor that records what it is called on; one that aborts at /sites/b stops the file visitor.
    /// </summary>
    public sealed class VisitorJob : SiteJob
    {
        protected override string Work(string dir, string argument, SPWeb web, SPList list)
        {
            // A second site collection with a sub web gives the visitors two site collections and
            // one sub web to walk.
            SPSite second = web.Site.WebApplication.Sites.Add("/sites/b", "B", "", 1033, "STS#0", "owner", "owner", "");
            second.RootWeb.Webs.Add("sub");
            SPList index = web.Lists[web.Lists.Add("Sites", "", SPListTemplateType.GenericList)];
            index.Fields.Add("SiteUrl", SPFieldType.Text, false);
            // The comment line and the blank line are not visited. The file visitor records
            // '/sites/b,/', in the file's order, for two sites.
            File.WriteAllText(Path.Combine(dir, "sites.txt"), "# sites\nhttp://localhost/sites/b\n\nhttp://localhost/\n");
            foreach (string url in new string[] { "http://localhost/sites/b", "http://localhost/nothing" })
            {
                SPListItem item = index.Items.Add();
                item["SiteUrl"] = url;
                item.Update();
            }
            // The name of the first content database is passed to the database run through
            // --database.
            string database = web.Site.WebApplication.ContentDatabases[0].Name;

            List<string> results = new List<string>();
            // Each args set yields one segment of the form 'visited urls UpdatedSites'. Runs a,
            // all and d each give '/,/sites/b 2', f gives '/sites/b,/ 2' and s gives '/sites/b 1'.
            foreach (string[] args in new string[][] {
                new string[] { "-o", "a" },
                new string[] { "-o", "all", "-u", "http://localhost/", "-w" },
                new string[] { "-o", "d", "-u", "SharePoint - 80", "--database", database, "-i" },
                new string[] { "-o", "f", "-f", Path.Combine(dir, "sites.txt") },
                new string[] { "-o", "s", "-u", "http://localhost/sites/b/" } })
            {
                // A fresh processor per run keeps each segment's Visited list separate.
                RecordingProcessor processor = new RecordingProcessor();
                VisitorStatus status = SiteVisitorFactory.CreateFromArgs(processor, args).Run();
                results.Add(string.Join(",", processor.Visited) + " " + status.UpdatedSites);
            }

            RecordingProcessor aborting = new RecordingProcessor { AbortAt = "/sites/b" };
            // Because /sites/b comes first in sites.txt, the abort stops the file visitor before
            // it reaches '/', giving the segment '/sites/b'.
            SiteVisitorFactory.CreateFromArgs(aborting, new string[] { "-o", "f", "-f", Path.Combine(dir, "sites.txt") }).Run();
            results.Add(string.Join(",", aborting.Visited));

            // One recorder collects three runs in sequence. The last segment therefore holds the
            // index run's sites ('/sites/b,/'), then the webs of /sites/b
            // ('/sites/b,/sites/b/sub'), then the items with Size > 30 ('delta,epsilon').
            RecordingProcessor recorder = new RecordingProcessor();
            // The dictionary uses the option names op, url, list and c. Here they select the index
            // run on the Sites list, reading site urls from the SiteUrl column.
            System.Collections.Hashtable options = new System.Collections.Hashtable();
            options["op"] = "index";
            options["url"] = "http://localhost/";
            options["list"] = "Sites";
            options["c"] = "SiteUrl";
            SiteVisitorFactory.CreateFromDictionary(recorder, options).Run();
            WebVisitorFactory.Create(recorder, second).Run();
            ItemVisitorFactory.CreateFromArgs(recorder, new string[] { "-u", "http://localhost/", "-l", "Tasks",
                "-q", "<Where><Gt><FieldRef Name='Size'/><Value Type='Number'>30</Value></Gt></Where>" }).Run();
            results.Add(string.Join(",", recorder.Visited));
            return string.Join("|", results);
        }
    }

    public class VisitorTests
    {
        [Fact]
        public void VisitorsWalkTheFarmAWebApplicationADatabaseAFileASiteAnIndexListWebsAndItems()
        {
            string output = ProvisioningTests.Run<VisitorJob>(string.Empty);
            // The '|' separated segments follow the order of VisitorJob's results list.
            Assert.StartsWith("/,/sites/b 2|/,/sites/b 2|/,/sites/b 2|/sites/b,/ 2|/sites/b 1|/sites/b|/sites/b,/,/sites/b,/sites/b/sub,delta,epsilon", output);
            Assert.Contains("*** TEST MODE (no updates!) ***", output);
            Assert.Contains("=== start site 'http://localhost/sites/b' (Incremental)", output);
        }

        [Theory]
        [InlineData("-o a", "AllContentServer")]
        [InlineData("-o all -u http://server:8080/", "web_server")]
        [InlineData("-o db -u http://server/ -db WSS_1", "db_WSS_1")]
        [InlineData("--operation=file --file /tmp/sites.txt", "file_sites")]
        [InlineData("-o s -u http://server/sites/b", "site_sites_b")]
        [InlineData("-o index -u http://server/ -l Index -c Url -v All", "list_Index")]
        public void TheOperationArgumentChoosesTheVisitorAndItsOptions(string args, string name)
        {
            Assert.Equal(name, SiteVisitorFactory.CreateFromArgs(new RecordingProcessor(), args.Split(' ')).Name);
        }

        [Fact]
        public void ADictionaryTakesShortOrLongKeysAndUnknownOperationsOrOptionsFail()
        {
            System.Collections.Hashtable options = new System.Collections.Hashtable();
            // The long key 'operation' and the short key 'db' are both accepted.
            options["operation"] = "d";
            options["db"] = "WSS_2";
            options["url"] = "http://server/";
            Assert.Equal("db_WSS_2", SiteVisitorFactory.CreateFromDictionary(new RecordingProcessor(), options).Name);
            // With both 'operation' and 'op' present, the test expects the 'op' value x to be read
            // and rejected.
            options["op"] = "x";
            Assert.Contains("Operation mode 'x' unknown", Assert.Throws<VisitorException>(() => SiteVisitorFactory.CreateFromDictionary(new RecordingProcessor(), options)).Message);
            Assert.Contains("Operation mode 'x' unknown", Assert.Throws<VisitorException>(() => SiteVisitorFactory.CreateFromArgs(new RecordingProcessor(), new string[] { "-o", "x" })).Message);
            Assert.Contains("Unknown option '-z'", Assert.Throws<VisitorException>(() => ItemVisitorFactory.CreateFromArgs(new RecordingProcessor(), new string[] { "-z" })).Message);
            // A missing web url is reported by Run, not while the visitor is created.
            Assert.Equal("No web or Web Url defined.", Assert.Throws<VisitorException>(() => ItemVisitorFactory.CreateFromArgs(new RecordingProcessor(), new string[] { "-l", "Tasks" }).Run()).Message);
        }
    }

    /// <summary>
    /// The hive of BrineRia.SharePointExtensions, a second feature "BrineRia.Gallery" with the same receiver, and a folder gallery "list" whose
    /// definition "prep" makes a library Setups with the definition demo.xml and a web application property
    /// ServerGallery that configures the library as a Server gallery.
    /// </summary>
    public sealed class GalleryJob : HostJob
    {
        /// <summary>
        /// {0} is the setup name, also used in the title '{0} setup', and {1} holds the action
        /// elements. For example, Format(Setup, "Demo", "") is the action-less definition whose
        /// title 'Demo setup' GalleryItemsJob reads back.
        /// </summary>
        internal const string Setup = "<Setup xmlns=\"urn:brineria-provisioning\" xmlns:a=\"urn:brineria-provisioning:actions\" name=\"{0}\" version=\"1.0\" title=\"{0} setup\"><Actions>{1}</Actions></Setup>";

        protected override void Prepare(string dir)
        {
            // After the templates are copied, the BrineRia.Provisioning feature.xml is cloned as
            // BrineRia.Gallery. The copy differs from its source only where the two Replace calls
            // change its text.
            ProvisioningJob.CopyTemplates(dir);
            string features = Path.Combine(dir, "TEMPLATE", "FEATURES");
            Directory.CreateDirectory(Path.Combine(features, "BrineRia.Gallery"));
            File.WriteAllText(Path.Combine(features, "BrineRia.Gallery", "feature.xml"), File.ReadAllText(Path.Combine(features, "BrineRia.Provisioning", "feature.xml"))
                .Replace("5a2f4d6e8b10", "5a2f4d6e8b11").Replace("BrineRia Provisioning", "BrineRia Gallery"));
            Directory.CreateDirectory(Path.Combine(dir, "list", "prep"));
            // The prep definition creates the Setups library holding demo.xml and stores an
            // escaped add element in the ServerGallery property. The feature test names that
            // property as GalleryConfiguration to read demo.xml from the library.
            File.WriteAllText(Path.Combine(dir, "list", "prep", "setup.xml"), string.Format(Setup, "Prep",
                "<a:DocumentLibrary Url=\"Setups\" Title=\"Setups\"><a:File Name=\"demo.xml\" SourcePath=\"demo.xml\"/></a:DocumentLibrary>"
                + "<a:WebApplicationProperties ServerGallery=\"&lt;add name='g' type='Server' url='http://localhost/' list='Setups' /&gt;\"/>"));
            // demo.xml sets the web property fromGallery to server, which the feature test finds
            // in the dump as 'property fromgallery = server'.
            File.WriteAllText(Path.Combine(dir, "list", "prep", "demo.xml"), string.Format(Setup, "Demo", "<a:WebProperty Key=\"fromGallery\" Value=\"server\"/>"));
        }
    }

    /// <summary>
    /// Lists the items of a gallery of each kind through GalleryService (and a folder gallery through SetupGallery,
    /// which reads the titles of the definitions) on files that it writes and on the list Tasks; reads a definition from a server
    /// gallery with an environment that adds this assembly's actions.
    /// </summary>
    public sealed class GalleryItemsJob : SiteJob
    {
        protected override string Work(string dir, string argument, SPWeb web, SPList list)
        {
            // Under g, a.xml and b.txt serve the Directory gallery, where only a.xml matches
            // *.xml. list/demo (with setup.xml) and list/empty (without one) serve the
            // DirectoryList gallery, where only demo is listed. items.xml gives the File gallery
            // one item, k, titled T.
            string root = Path.Combine(dir, "g");
            Directory.CreateDirectory(Path.Combine(root, "list", "demo"));
            Directory.CreateDirectory(Path.Combine(root, "list", "empty"));
            File.WriteAllText(Path.Combine(root, "list", "demo", "setup.xml"), string.Format(GalleryJob.Setup, "Demo", ""));
            File.WriteAllText(Path.Combine(root, "a.xml"), "");
            File.WriteAllText(Path.Combine(root, "b.txt"), "");
            File.WriteAllText(Path.Combine(root, "list", "items.xml"), "<GalleryItems><GalleryItem><Key>k</Key><Title>T</Title><Url>~/a.xml</Url></GalleryItem></GalleryItems>");

            GalleryContext context = GalleryContext.GetContext(SharePointContext.CreateContext(web));
            // The Resource gallery lists embedded resources of this assembly, whose keys start
            // with 'BrineRia.SharePointExtensions.'.
            context.Assembly = typeof(GalleryItem).Assembly;
            List<string> results = new List<string>();
            // Expected segments, in order: Directory 'a.xml=a@$/a.xml', DirectoryList
            // 'demo=demo@$/list/demo', File 'k=T@~/a.xml', Resource the GalleryManager resources,
            // and Site the item ids 1 to 5 titled by Size 10 to 50.
            foreach (GalleryConfiguration configuration in new GalleryConfiguration[] {
                GalleryConfiguration.Create(GalleryType.Directory, root, null, "*.xml"),
                GalleryConfiguration.Create(GalleryType.DirectoryList, root + "/list", null, "setup.xml"),
                GalleryConfiguration.Create(GalleryType.File, Path.Combine(root, "list", "items.xml")),
                GalleryConfiguration.Create(GalleryType.Resource, null),
                GalleryConfiguration.Parse("<add type='Site' url='.' list='Tasks' view='All Items' titleColumn='Size' />") })
            {
                List<string> items = new List<string>();
                foreach (GalleryItem item in GalleryService.GetItems(context, configuration))
                {
                    if (item.Key.StartsWith("BrineRia.SharePointExtensions.") && !item.Key.EndsWith("GalleryManager.resources"))
                    {
                        continue; // the assembly's other embedded resources (images, strings of the pages)
                    }
                    // Replacing the job's root folder with '$' keeps the expected urls independent
                    // of where the job runs.
                    items.Add(item.Key + "=" + item.Title + "@" + item.Url.Replace(root, "$"));
                }
                results.Add(string.Join(",", items));
            }
            GalleryItem download = GalleryService.Create(context, GalleryConfiguration.Create(GalleryType.Download, "http://127.0.0.1:8080/setups", null, "{0}.zip")).GetItemByKey(context, "demo");
            results.Add(download.Url);
            // SetupGallery titles an item from its definition. The demo setup.xml was written with
            // the name Demo, so the title is 'Demo setup'.
            results.Add(SetupGallery.GetGalleryItems(context, GalleryConfiguration.Create(GalleryType.DirectoryList, root + "/list", null, "setup.xml"))[0].Title);
            SPList setups = web.Lists[web.Lists.Add("Setups", "", SPListTemplateType.DocumentLibrary)];
            // ext.xml uses the a:Test-WebProperty action, which the environment below can read
            // because it adds this test assembly's extension. With it, the definition has 1
            // action.
            setups.RootFolder.Files.Add("ext.xml", System.Text.Encoding.UTF8.GetBytes(string.Format(GalleryJob.Setup, "Ext", "<a:Test-WebProperty Key=\"k\" Value=\"v\"/>")));
            Provisioning.Engine.SetupEnvironment withTestActions = new Provisioning.Engine.SetupEnvironment();
            withTestActions.AddExtension(typeof(ExtensionWebPropertySetupAction).Assembly);
            // GetSetupReader reads ext.xml from the Setups library configured for the Server
            // gallery, and the using block disposes the reader.
            using (Provisioning.Engine.SetupDefinitionReader reader = SetupGallery.Create(context, GalleryConfiguration.Parse("<add type='Server' url='http://localhost/' list='Setups' />"), withTestActions).GetSetupReader("ext.xml"))
            {
                results.Add(reader.Read().Actions.ActionCount + " action");
            }
            return string.Join("|", results);
        }
    }

    public class GalleryTests
    {
        [Fact]
        public void EachKindOfGalleryListsItsItems()
        {
            Assert.Equal("a.xml=a@$/a.xml|demo=demo@$/list/demo|k=T@~/a.xml|BrineRia.SharePointExtensions.Galleries.GalleryManager.resources="
                + "BrineRia.SharePointExtensions.Galleries.GalleryManager@BrineRia.SharePointExtensions.Galleries.GalleryManager.resources|"
                + "1=10@http://localhost/Lists/Tasks/1_.000,2=20@http://localhost/Lists/Tasks/2_.000,3=30@http://localhost/Lists/Tasks/3_.000,"
                + "4=40@http://localhost/Lists/Tasks/4_.000,5=50@http://localhost/Lists/Tasks/5_.000|http://127.0.0.1:8080/setups/demo.zip|Demo setup|1 action",
                ConfiguredDomain.Run<GalleryItemsJob>("", "", "", ""));
        }

        [Fact]
        public void TheFeatureReadsDefinitionsFromAFolderGalleryAndFromAConfiguredServerGallery()
        {
            // The first activation reads prep from the DirectoryList gallery in the job's list
            // folder, creating Setups and the ServerGallery property. The second activates the
            // copied feature, which reads demo.xml through the gallery that ServerGallery
            // configures.
            string output = ConfiguredDomain.Run<GalleryJob>("", "", "", "activate BrineRia.Provisioning Definition=prep GalleryType=DirectoryList GalleryUrl=$DIR/list"
                + " activate BrineRia.Gallery Definition=demo.xml GalleryConfiguration=ServerGallery dump");
            Assert.Contains("file /Setups/demo.xml", output);
            Assert.Contains("property fromgallery = server", output);
        }

        [Fact]
        public void AFeatureActivatedOnAPageReadsItsDefinitionFromASiteGalleryRelativeToTheWeb()
        {
            // Requesting the page adds the Web-scoped feature, whose properties name demo.xml and
            // SiteGallery. That gallery's url '.' resolves against the page's web, where prep.xml
            // created the Setups library.
            string output = PageTests.Host(new[] {
                "prep.xml", string.Format(GalleryJob.Setup, "Prep", "<a:DocumentLibrary Url=\"Setups\" Title=\"Setups\"><a:File Name=\"demo.xml\"/></a:DocumentLibrary>"
                    + "<a:WebApplicationProperties SiteGallery=\"&lt;add name='s' type='Site' url='.' list='Setups' /&gt;\"/>"),
                "demo.xml", string.Format(GalleryJob.Setup, "Demo", "<a:WebProperty Key=\"fromGallery\" Value=\"site\"/>"),
                "TEMPLATE/FEATURES/BrineRia.SiteGallery/feature.xml", "<Feature xmlns=\"http://schemas.microsoft.com/sharepoint/\" Id=\"3c1f7e52-8d0a-4c61-9b7e-5a2f4d6e8b12\" Scope=\"Web\""
                    + " ReceiverAssembly=\"BrineRia.SharePointExtensions\" ReceiverClass=\"BrineRia.SharePointExtensions.Provisioning.ProvisioningFeatureReceiver\"><Properties>"
                    + "<Property Key=\"Definition\" Value=\"demo.xml\"/><Property Key=\"GalleryConfiguration\" Value=\"SiteGallery\"/></Properties></Feature>",
                "TEMPLATE/LAYOUTS/t/activate.aspx", "<%@ Page Language=\"C#\" %><% Microsoft.SharePoint.SPContext.Current.Web.Features.Add(new Guid(\"3c1f7e52-8d0a-4c61-9b7e-5a2f4d6e8b12\")); %>" },
                "activate", "BrineRia.Provisioning", "DefinitionPath=$HIVE/prep.xml", "get", "/_layouts/15/t/activate.aspx", "dump");
            Assert.Contains("HTTP 200", output);
            Assert.Contains("property fromgallery = site", output);
        }

        [Fact]
        public void ARemoteGalleryListsTheItemsThatTheHostsWebServicesGive()
        {
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // for the host to serve on.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string folder = Path.Combine(Path.GetTempPath(), "brineria-remote-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "setup.xml"), string.Format(GalleryJob.Setup, "Prep",
                "<a:DocumentLibrary Url=\"Setups\" Title=\"Setups\"><a:File Name=\"demo.xml\" SourcePath=\"setup.xml\"/></a:DocumentLibrary>"));
            using (Process host = HostProcess.Start(Path.Combine(folder, "data"), "activate", "BrineRia.Provisioning", "DefinitionPath=" + folder + "/setup.xml", "serve", port.ToString()))
            {
                try
                {
                    string line;
                    // The loop reads the host's output until a line starts with 'serving' or the
                    // stream ends, so requests are sent only after that point.
                    while ((line = host.StandardOutput.ReadLine()) != null && !line.StartsWith("serving"))
                    {
                    }
                    GalleryContext context = GalleryContext.GetContext();
                    string url = "http://127.0.0.1:" + port + "/";
                    IGalleryManager manager = GalleryService.Create(context, GalleryConfiguration.Parse("<add type='Remote' url='" + url + "' list='Setups' view='All Documents' titleColumn='FileRef' />"));
                    GalleryItem item = manager.GetItems(context)[0];
                    // titleColumn FileRef makes the title the server-relative path, and the url
                    // joins the base url with the library path.
                    Assert.Equal("demo.xml /Setups/demo.xml " + url + "Setups/demo.xml", item.Key + " " + item.Title + " " + item.Url);
                    // Called with false, GetItemByKey returns the url in its relative '~/demo.xml'
                    // form.
                    Assert.Equal("~/demo.xml", manager.GetItemByKey(context, "demo.xml", false).Url);
                    // A missing list surfaces as the web service's SoapException, not as a
                    // GalleryException.
                    Exception error = Assert.ThrowsAny<Exception>(() => GalleryService.GetItems(context, GalleryConfiguration.Parse("<add type='Remote' url='" + url + "' list='Nothing' />")));
                    Assert.Equal("SoapException", error.GetType().Name);
                    Assert.Contains("List does not exist.", error.Message);
                }
                finally
                {
                    // The host is killed and awaited before the folder holding its data directory
                    // is deleted.
                    host.Kill();
                    host.WaitForExit();
                    Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public void AGalleryIsReadFromItsElementAndBuildsTheUrlsOfItsItems()
        {
            // The type 'server' is accepted in lower case and normalised to Server. ToString
            // quotes name, type, url, list and an empty last value, and the description column
            // defaults to empty.
            GalleryConfiguration server = GalleryConfiguration.Parse("<add name='g' type='server' url='http://s/' list='Setups' keyColumn='K' titleColumn='T' accessConfiguration='A' />");
            Assert.Equal("'g' 'Server' 'http://s/' 'Setups' ''", server.ToString());
            Assert.Equal("K|T|A|", server.KeyColumnName + "|" + server.TitleColumnName + "|" + server.AccessConfiguration + "|" + server.DescriptionColumnName);
            Assert.Equal("http://s/Setups/a.xml", server.BuildUrl("~/a.xml"));
            Assert.Equal("http://t/a.xml", server.BuildUrl("http://t/a.xml"));
            // A File gallery resolves '~/' against the folder of its items file. A Download url
            // without a trailing slash still gets one before a.zip.
            Assert.Equal("/x/a.xml", GalleryConfiguration.Create(GalleryType.File, "/x/items.xml").BuildUrl("~/a.xml"));
            Assert.Equal("http://d/a.zip", GalleryConfiguration.Create(GalleryType.Download, "http://d").BuildUrl("~/a.zip"));
            // GetType reads the gallery type from a 'type:' prefix; a configuration name without
            // one gives Undefined.
            Assert.Equal(GalleryType.DirectoryList, GalleryUtility.GetType("directorylist:/x"));
            Assert.Equal(GalleryType.Undefined, GalleryUtility.GetType("BrineRia.Provisioning/Galleries"));
        }

        [Fact]
        public void AMissingSourceFailsWithTheGallerysMessage()
        {
            GalleryContext context = GalleryContext.GetContext();
            // Directory and File galleries wrap the missing-source error in a GalleryException
            // whose inner message names the path. An unknown resource 'x' nests another
            // GalleryException, and a Download gallery cannot list items at all.
            Assert.Equal("The gallery directory /nothing does not exist.", Assert.Throws<GalleryException>(
                () => GalleryService.GetItems(context, GalleryConfiguration.Create(GalleryType.Directory, "/nothing"))).InnerException.Message);
            Assert.Equal("The gallery file /nothing.xml does not exist.", Assert.Throws<GalleryException>(
                () => GalleryService.GetItems(context, GalleryConfiguration.Create(GalleryType.File, "/nothing.xml"))).InnerException.Message);
            Assert.IsType<GalleryException>(Assert.Throws<GalleryException>(
                () => GalleryService.GetItems(context, GalleryConfiguration.Create(GalleryType.Resource, "x"))).InnerException);
            Assert.Throws<NotSupportedException>(() => GalleryService.GetItems(context, GalleryConfiguration.Create(GalleryType.Download, "http://d/")));
        }

        [Fact]
        public void WithoutAGalleryTheFeatureFailsAndAMalformedGalleryIsNotRead()
        {
            string output = ConfiguredDomain.Run<ProvisioningJob>("", "", "", "activate BrineRia.Provisioning Definition=prep");
            // Activating with only a definition name and no gallery settings puts a SetupException
            // 'Missing gallery' into the output.
            Assert.Contains("SetupException: Missing gallery", output);
            // Parse rejects both an unknown type value and an unknown attribute with
            // ConfigurationErrorsException.
            Assert.Throws<System.Configuration.ConfigurationErrorsException>(() => GalleryConfiguration.Parse("<add name='g' type='Nowhere' />"));
            Assert.Throws<System.Configuration.ConfigurationErrorsException>(() => GalleryConfiguration.Parse("<add name='g' size='1' />"));
            // Creating a gallery from an unknown configuration name fails with a GalleryException
            // that names it, even with a null context.
            Assert.Contains("No gallery configuration 'BrineRia.None/Galleries'", Assert.Throws<GalleryException>(() => GalleryService.Create(null, "BrineRia.None/Galleries", "x")).Message);
        }
    }
}
