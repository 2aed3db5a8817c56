namespace BrineRia.SharePointExtensions.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Reflection;
    using BrineRia.Common.Tests;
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
}
