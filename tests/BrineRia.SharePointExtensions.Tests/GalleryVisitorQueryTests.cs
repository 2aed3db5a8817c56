namespace BrineRia.SharePointExtensions.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Reflection;
    using BrineRia.Common.Tests;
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
                SPList list = web.Lists[web.Lists.Add("Tasks", "", SPListTemplateType.GenericList)];
                list.Fields.Add("Size", SPFieldType.Number, false);
                list.Fields.Add("Tags", SPFieldType.MultiChoice, false);
                string[] titles = { "alpha", "beta", "gamma", "delta", "epsilon" };
                string[] tags = { ";#red;#", ";#red;#blue;#", null, ";#blue;#", ";#green;#" };
                for (int i = 0; i < titles.Length; i++)
                {
                    SPListItem item = list.Items.Add();
                    item["Title"] = titles[i];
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
            CamlQuery.ICamlNestedExpression ors = caml.Ors();
            ors.Add(caml.Lt(caml.FieldRef("Size"), 25));
            ors.Add(caml.BeginsWith(caml.FieldRef("Title"), "ep"));
            ors.Add(caml.Eq("Title", "delta"));
            caml.Where(caml.And((CamlQuery.CamlExpression)ors, caml.Neq("Title", "beta")));
            caml.OrderBy("Size", false);
            string built = Titles(list, caml.Xml, 2);

            string template = "<Query><Where><And><Eq operator=\"$op\"><FieldRef Name=\"Size\"/><Value Type=\"Number\">30</Value></Eq>"
                + "<Or/></And></Where><OrderBy><FieldRef Name=\"Title\"/></OrderBy></Query>";
            string fromTemplate = Titles(list, QueryBuilderTests.Build(template, "$op", "Leq"), 0);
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
            Type type = typeof(CamlQuery).Assembly.GetType("BrineRia.SharePointExtensions.QueryBuilder", true);
            object builder = Activator.CreateInstance(type);
            for (int i = 0; i < parameters.Length; i += 2)
            {
                type.GetMethod("AddQueryParameter").Invoke(builder, new object[] { parameters[i], parameters[i + 1] });
            }
            return (string)type.GetMethod("BuildQuery", new Type[] { typeof(string) }).Invoke(builder, new object[] { query });
        }

        [Fact]
        public void CamlQueryAndQueryBuilderSelectTheExpectedItems()
        {
            string output = ConfiguredDomain.Run<QueryJob>("", "", "", "");
            Assert.Equal("epsilon,delta|alpha,beta,gamma|beta,delta,epsilon", output);
        }

        [Fact]
        public void ThreeOperandsNestAndTheFilterOfAQueryStringBecomesWhereAndOrderBy()
        {
            CamlQuery caml = CamlQuery.NewQuery();
            caml.Where(caml.And(new List<CamlQuery.ICamlExpression> { caml.Eq("A", 1), caml.IsNull(caml.FieldRef("B")), caml.Literal("<X/>") }));
            Assert.Equal("<Where><And><Eq><FieldRef Name=\"A\"/><Value>1</Value></Eq><And><IsNull><FieldRef Name=\"B\"/></IsNull><X/></And></And></Where>", caml.Xml);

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
            caml.CombineWithQueryXml("<Query><Where><Gt><FieldRef Name=\"B\"/><Value Type=\"Number\">2</Value></Gt></Where><OrderBy><FieldRef Name=\"C\"/></OrderBy></Query>");
            Assert.Equal("<Where><And><Gt><FieldRef Name=\"B\" /><Value Type=\"Number\">2</Value></Gt><Eq><FieldRef Name=\"A\"/><Value>1</Value></Eq></And></Where>"
                + "<OrderBy><FieldRef Name=\"C\"/></OrderBy>", caml.Xml);
        }

        [Fact]
        public void QueryBuilderReplacesOperatorsSplitsChoicesAndDropsEmptyOperations()
        {
            Assert.Equal("<Where><Geq><FieldRef Name=\"A\" /><Value>1</Value></Geq></Where>",
                Build("<Query><Where><And><Or></Or><Eq operator=\"Geq\"><FieldRef Name=\"A\" /><Value>1</Value></Eq></And></Where></Query>"));
            Assert.Equal("<Where><And><Eq><FieldRef Name=\"T\" /><Value>x</Value></Eq><Eq><FieldRef Name=\"T\" /><Value>y</Value></Eq></And></Where>",
                Build("<Query><Where><Eq multiplechoice=\"andeq\"><FieldRef Name=\"T\" /><Value>x;#y</Value></Eq></Where></Query>"));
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
        public readonly List<string> Visited = new List<string>();

        public int Process(SPSite site)
        {
            Visited.Add(site.ServerRelativeUrl);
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
    /// visitor that the argument (a mode) names runs with a processor that records what it is called on.
    /// </summary>
    public sealed class VisitorJob : SiteJob
    {
        protected override string Work(string dir, string argument, SPWeb web, SPList list)
        {
            SPSite second = web.Site.WebApplication.Sites.Add("/sites/b", "B", "", 1033, "STS#0", "owner", "owner", "");
            second.RootWeb.Webs.Add("sub");
            SPList index = web.Lists[web.Lists.Add("Sites", "", SPListTemplateType.GenericList)];
            index.Fields.Add("SiteUrl", SPFieldType.Text, false);
            File.WriteAllText(Path.Combine(dir, "sites.txt"), "# sites\nhttp://localhost/sites/b\n\nhttp://localhost/\n");
            foreach (string url in new string[] { "http://localhost/sites/b", "http://localhost/nothing" })
            {
                SPListItem item = index.Items.Add();
                item["SiteUrl"] = url;
                item.Update();
            }
            string database = web.Site.WebApplication.ContentDatabases[0].Name;

            List<string> results = new List<string>();
            foreach (string[] args in new string[][] {
                new string[] { "-o", "a" },
                new string[] { "-o", "all", "-u", "http://localhost/", "-w" },
                new string[] { "-o", "d", "-u", "SharePoint - 80", "--database", database, "-i" },
                new string[] { "-o", "f", "-f", Path.Combine(dir, "sites.txt") },
                new string[] { "-o", "s", "-u", "http://localhost/sites/b/" } })
            {
                RecordingProcessor processor = new RecordingProcessor();
                VisitorStatus status = SiteVisitorFactory.CreateFromArgs(processor, args).Run();
                results.Add(string.Join(",", processor.Visited) + " " + status.UpdatedSites);
            }

            RecordingProcessor recorder = new RecordingProcessor();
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
            string output = ConfiguredDomain.Run<VisitorJob>(
                "<add key=\"BrineRia.Logging.Factory\" value=\"default\"/><add key=\"BrineRia.Logging.Simple.Format\" value=\"{3}\"/>",
                "<add name=\"BrineRia.Logging.Simple\" value=\"3\"/>",
                "<add name=\"trace\" type=\"System.Diagnostics.TextWriterTraceListener\" initializeData=\"$DIR/trace.log\"/>", "");
            Assert.StartsWith("/,/sites/b 2|/,/sites/b 2|/,/sites/b 2|/sites/b,/ 2|/sites/b 1|/sites/b,/,/sites/b,/sites/b/sub,delta,epsilon", output);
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
            options["operation"] = "d";
            options["db"] = "WSS_2";
            options["url"] = "http://server/";
            Assert.Equal("db_WSS_2", SiteVisitorFactory.CreateFromDictionary(new RecordingProcessor(), options).Name);
            options["op"] = "x";
            Assert.Contains("Operation mode 'x' unknown", Assert.Throws<VisitorException>(() => SiteVisitorFactory.CreateFromDictionary(new RecordingProcessor(), options)).Message);
            Assert.Contains("Operation mode 'x' unknown", Assert.Throws<VisitorException>(() => SiteVisitorFactory.CreateFromArgs(new RecordingProcessor(), new string[] { "-o", "x" })).Message);
            Assert.Contains("Unknown option '-z'", Assert.Throws<VisitorException>(() => ItemVisitorFactory.CreateFromArgs(new RecordingProcessor(), new string[] { "-z" })).Message);
            Assert.Equal("No web or Web Url defined.", Assert.Throws<VisitorException>(() => ItemVisitorFactory.CreateFromArgs(new RecordingProcessor(), new string[] { "-l", "Tasks" }).Run()).Message);
        }
    }
}
