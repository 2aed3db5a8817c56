/*
 * Runs item provisioning against a configured SharePoint site and compares the text it produces.
 * Two site jobs work on the list "Tasks": one builds and runs CAML through CamlQuery, and the
 * other passes values of each field type through SetValue, reached by reflection. Each job returns
 * one string joined with "|", and a test compares that string whole. The provisioning test runs a
 * single definition with a gallery section and matches fragments of the dump. A theory calls the
 * file-type scan's private CAML builder directly.
 */
namespace BrineRia.SharePointExtensions.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Reflection;
    using BrineRia.Common.Tests;
    using BrineRia.SharePointExtensions.Provisioning.Actions;
    using Microsoft.SharePoint;
    using Xunit;

    /// <summary>
    /// Builds CAML on the list "Tasks" (with a calculated Number field Total) as the item and page scans do.
    /// </summary>
    public sealed class ListCamlJob : SiteJob
    {
        /// <summary>
        /// Returns five parts joined with "|": the name-based CAML and the titles it finds, the
        /// id-based CAML with the content type id masked and its match count, and the CAML built
        /// from a list-view filter.
        /// </summary>
        protected override string Work(string dir, string argument, SPWeb web, SPList list)
        {
            // The calculated field exists only so that the filter query below has a calculated
            // Number field to resolve.
            SPFieldCalculated total = new SPFieldCalculated(list.Fields, "Total");
            total.OutputType = SPFieldType.Number;
            list.Fields.Add(total);

            CamlQuery byName = CamlQuery.NewQuery(list);
            // Since the query is built on the list, Eq takes the value type from the field Size,
            // which gives Type="Number" for 30. The test expects gamma as the only match.
            byName.Where(byName.Eq("Size", 30));
            CamlQuery byId = CamlQuery.NewQuery(list);
            // With a FieldRef by built-in id, the value type comes from that field, so the
            // expected CAML has Type="ContentTypeId".
            byId.Where(byId.Eq(byId.FieldRef(SPBuiltInFieldId.ContentTypeId), list.ContentTypes[0].Id));
            NameValueCollection filter = new NameValueCollection();
            // For the calculated field Total, the filter value "5_30" loses its prefix, so the
            // expected CAML compares Total with Number 30.
            filter["FilterField1"] = "Total";
            filter["FilterValue1"] = "5_30";
            // The content type id is replaced by ITEM so that the expected string doesn't depend
            // on the id the list was given. The second query's titles are only counted, and five
            // are expected. An empty result would still count as 1, because Split on an empty
            // string returns one element.
            return byName.Xml + "|" + Titles(list, byName.Xml, 0) + "|" + byId.Xml.Replace(list.ContentTypes[0].Id.ToString(), "ITEM")
                + "|" + Titles(list, byId.Xml, 0).Split(',').Length + "|" + CamlQuery.ParseQueryString(list, filter).Xml;
        }
    }

    /// <summary>
    /// Sets values of each field type on new and stored items of "Tasks" through the provisioning's item value conversion.
    /// </summary>
    public sealed class ItemValueJob : SiteJob
    {
        /// <summary>
        /// Adds the fields under test, then runs each field-and-value pair through SetValue and
        /// records what the item holds afterwards.
        /// </summary>
        protected override string Work(string dir, string argument, SPWeb web, SPList list)
        {
            list.Fields.Add("Done", SPFieldType.Boolean, false);
            list.Fields.Add("Due", SPFieldType.DateTime, false);
            list.Fields.Add("Owner", SPFieldType.User, false);
            list.Fields.AddLookup("Ref", list.ID, false);
            // Refs is made multi-valued after it is created, so the Refs cases below exercise the
            // multiple-value path.
            list.Fields.AddLookup("Refs", list.ID, false);
            ((SPFieldLookup)list.Fields["Refs"]).AllowMultipleValues = true;
            // The type is looked up by name in CamlQuery's assembly. GetType with true throws if
            // it is absent, and SetValue is found whether it is public or not.
            MethodInfo setValue = typeof(CamlQuery).Assembly.GetType("BrineRia.SharePointExtensions.Provisioning.Utilities.ItemUtilityEx", true)
                .GetMethod("SetValue", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // Pairs are flattened: the field name sits at an even index and its value at the next.
            // The order must match the expected string in ItemValuesAreConvertedByFieldType.
            object[] cases =
            {
                "Size", "2.5", "Size", "", "Done", "true", "Due", "2024-05-01",
                "Tags", new List<string> { "red", "blue" },
                "Owner", "7", "Owner", "1;#root", "Owner", web.CurrentUser.LoginName,
                "Ref", "3;#gamma", "Ref", "4", "Ref", "x", "Refs", "1;#alpha;#2;#beta",
                "Refs", new List<string> { "1", "2" }, "Refs", new List<string> { "1;#alpha", "2;#beta" },
                "Created", "2020-01-01",
            };
            List<string> results = new List<string>();
            for (int i = 0; i < cases.Length; i += 2)
            {
                // Only Created uses the stored first item, to test a read-only field. Every other
                // case gets a fresh item, so earlier values can't leak into it.
                SPListItem item = cases[i].Equals("Created") ? list.Items[0] : list.Items.Add();
                SPField field = list.Fields.GetField((string)cases[i]);
                // SetValue reports whether it assigned the value. False adds the "unset " prefix,
                // as for Created, which keeps today's creation date.
                bool set = (bool)setValue.Invoke(null, new object[] { item, field, cases[i + 1] });
                object value = item[field.Id];
                SPUser user = value as SPUser;
                // Formatting example: "2.5" on Size gives "2.5 Double", "x" on Ref gives "null",
                // and the current user's login gives "user 1".
                results.Add((set ? "" : "unset ") + (user != null ? "user " + user.ID : value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd") : value == null ? "null" : value + " " + value.GetType().Name));
            }
            return string.Join("|", results);
        }
    }

    /// <summary>
    /// Items: list, file and folder items with their values and content types, CopyItems and the item and page scans,
    /// run through the provisioning feature as the host joins it.
    /// </summary>
    public class ItemProvisioningTests
    {
        /// <summary>
        /// Declares the Galleries section with a site gallery "Templates" backed by Projects.
        /// CopyItems in Definition names this section path and gallery.
        /// </summary>
        private const string Gallery = "<configSections><sectionGroup name=\"BrineRia.Provisioning\"><section name=\"Galleries\""
            + " type=\"BrineRia.SharePointExtensions.Galleries.GalleryConfigurationSection, BrineRia.SharePointExtensions\"/></sectionGroup></configSections>"
            + "<BrineRia.Provisioning><Galleries><add name=\"Templates\" type=\"Site\" url=\"/\" list=\"Projects\"/></Galleries></BrineRia.Provisioning>";

        /// <summary>
        /// The Budget &gt; 20 query selects Beta (30) and Gamma (50) but not Alpha (10), so only
        /// those two get Note = big. The content type scan retitles Beta alone.
        /// </summary>
        private const string Definition = "<Actions>"
            + "<a:WebContentType Id=\"0x0100A1B2C3D4E5F60718293A4B5C6D7E8F90\" Name=\"Project\"/>"
            + "<a:List Url=\"Projects\" ListType=\"100\" Title=\"Projects\">"
            + "<a:ListContentTypes Allow=\"true\"><a:ListContentType Id=\"0x0100A1B2C3D4E5F60718293A4B5C6D7E8F90\"/></a:ListContentTypes>"
            + "<a:List-Field Name=\"Budget\" Title=\"Budget\" Type=\"Number\"/><a:List-Field Name=\"Done\" Title=\"Done\" Type=\"Boolean\"/>"
            + "<a:List-Field Name=\"Note\" Title=\"Note\" Type=\"Text\"/><a:ListItems>"
            + "<a:ListItem Title=\"Alpha\"><a:ItemValue Field=\"Budget\" Value=\"10\"/></a:ListItem>"
            + "<a:ListItem Title=\"Beta\"><a:ItemValues Budget=\"30\" Done=\"true\"/><a:ItemContentType ContentType=\"Project\"/></a:ListItem>"
            + "<a:ListItem Title=\"Gamma\"><a:ItemValues Budget=\"50\"/></a:ListItem></a:ListItems>"
            + "<a:QueryItems Query=\"&lt;Where&gt;&lt;Gt&gt;&lt;FieldRef Name='Budget'/&gt;&lt;Value Type='Number'&gt;20&lt;/Value&gt;&lt;/Gt&gt;&lt;/Where&gt;\">"
            + "<a:ExistingItem><ItemId><v:ObjectProperty Property=\"ID\"/></ItemId><a:ItemValue Field=\"Note\" Value=\"big\"/></a:ExistingItem></a:QueryItems>"
            + "<a:QueryItemsOfContentType ContentType=\"Project\">"
            + "<a:ExistingItem><ItemId><v:ObjectProperty Property=\"ID\"/></ItemId><a:ItemValue Field=\"Title\" Value=\"Beta project\"/></a:ExistingItem></a:QueryItemsOfContentType>"
            + "<a:QueryItems Query=\"&lt;Where&gt;&lt;Eq&gt;&lt;FieldRef Name='Missing'/&gt;&lt;Value Type='Text'&gt;x&lt;/Value&gt;&lt;/Eq&gt;&lt;/Where&gt;\"/>"
            + "</a:List>"
            + "<a:List Url=\"Copies\" ListType=\"100\" Title=\"Copies\"><a:List-Field Name=\"Budget\" Title=\"Budget\" Type=\"Number\"/>"
            + "<a:CopyItems GalleryConfiguration=\"BrineRia.Provisioning/Galleries\" GalleryName=\"Templates\"/></a:List>"
            + "<a:DocumentLibrary Url=\"Docs\" Title=\"Docs\"><a:TextFile Name=\"a.txt\" Content=\"A\"/><a:TextFile Name=\"b.aspx\" Content=\"B\"/>"
            + "<a:ListFolder><a:Folder Name=\"Sub\"><a:FolderItem><a:ItemValue Field=\"Title\" Value=\"In sub\"/></a:FolderItem>"
            + "<a:TextFile Name=\"c.txt\" Content=\"C\"/></a:Folder></a:ListFolder>"
            + "<a:QueryItemsOfType Type=\"txt\"><a:Log Message=\"text file\"/></a:QueryItemsOfType>"
            + "<a:ListPages><a:FileItem><a:ItemValue Field=\"Title\" Value=\"A page\"/></a:FileItem></a:ListPages>"
            + "<a:ViewPages><a:Log Message=\"view page\"/></a:ViewPages></a:DocumentLibrary></Actions>";

        [Fact]
        public void ItemsGetValuesAndContentTypesAndEachScanRunsItsActionsOnTheItemsItSelects()
        {
            // Newlines are normalised to \n so that the multi-line expectations below match.
            string output = ProvisioningTests.RunWithSections<ProvisioningJob>(Gallery, "activate BrineRia.Provisioning DefinitionPath=$DEF/setup.xml dump",
                "setup.xml", ProvisioningTests.Head + Definition + "</Setup>").Replace("\r\n", "\n");
            // Alpha keeps the Item content type and has no Note, so its values end right before
            // item 2.
            Assert.Contains("ContentType = Item\n        Budget = 10\n      item 2", output);
            Assert.Contains("Title = Beta project\n", output);
            Assert.Contains("ContentType = Project\n        Budget = 30\n        Done = True\n        Note = big\n", output);
            Assert.Contains("ContentType = Item\n        Budget = 50\n        Note = big\n", output);
            // The scan on the unknown field Missing fails as its own action's result. The later
            // asserts on Docs show that the run carries on afterwards.
            Assert.Contains("Result of action QueryItems: [Error] One or more field types are not installed properly", output);
            // All three Projects items are copied into Copies.
            Assert.Contains("list \"Copies\" GenericList items 3", output);
            Assert.Contains("Run for item 'Docs/a.txt' ...", output);
            Assert.Contains("Run for item 'Docs/Sub/c.txt' ...", output);
            // The txt scan selects by file type, so it finds c.txt inside Sub but skips b.aspx.
            Assert.DoesNotContain("Run for item 'Docs/b.aspx'", output);
            Assert.Contains("Run for page 'Docs/Forms/AllDocuments.aspx'", output);
            Assert.Contains("Title = A page\n", output);
            Assert.Contains("Title = In sub\n", output);
        }

        [Fact]
        public void CamlOnAListTakesTheFieldsTypeAndDropsTheValuePrefixOfACalculatedField()
        {
            Assert.Equal("<Where><Eq><FieldRef Name=\"Size\"/><Value Type=\"Number\">30</Value></Eq></Where>|gamma"
                + "|<Where><Eq><FieldRef ID=\"{03e45e84-1992-4d42-9116-26f756012634}\"/><Value Type=\"ContentTypeId\">ITEM</Value></Eq></Where>|5"
                + "|<Where><Eq><FieldRef Name=\"Total\"/><Value Type=\"Number\">30</Value></Eq></Where>",
                ConfiguredDomain.Run<ListCamlJob>("", "", "", ""));
        }

        /// <summary>
        /// Both ';' and ',' separate types. One type gives Eq, several give In with a Values list,
        /// and an empty string gives null.
        /// </summary>
        [Theory]
        [InlineData("aspx", "<Where><Eq><FieldRef Name=\"DocIcon\"/><Value Type=\"Computed\">aspx</Value></Eq></Where>")]
        [InlineData("doc;docx,pdf", "<Where><In><FieldRef Name=\"DocIcon\"/><Values><Value Type=\"Computed\">doc</Value>"
            + "<Value Type=\"Computed\">docx</Value><Value Type=\"Computed\">pdf</Value></Values></In></Where>")]
        [InlineData("", null)]
        public void TheFileTypeScanQueriesDocIconWithEqForOneTypeAndInForSeveral(string types, string caml)
        {
            // The builder is static and not public, so it is invoked by reflection with a null
            // target.
            MethodInfo build = typeof(QueryFileTypeItemsScanAction).GetMethod("GetCamlExpressionForFileType", BindingFlags.Static | BindingFlags.NonPublic);
            Assert.Equal(caml, build.Invoke(null, new object[] { types }));
        }

        [Fact]
        public void ItemValuesAreConvertedByFieldType()
        {
            // A list of ids becomes a ";#"-delimited string with empty texts, so {"1","2"} gives
            // ";#1;#;#2;#". A raw "1;#alpha;#2;#beta" string is stored unchanged.
            Assert.Equal("2.5 Double|null|True Boolean|2024-05-01|;#red;#blue;# String"
                + "|7 Int32|1 Int32|user 1"
                + "|3 Int32|4 Int32|null|1;#alpha;#2;#beta String"
                + "|;#1;#;#2;# String|;#1;#alpha;#2;#beta;# String"
                + "|unset " + DateTime.Today.ToString("yyyy-MM-dd"),
                ConfiguredDomain.Run<ItemValueJob>("", "", "", ""));
        }
    }
}
