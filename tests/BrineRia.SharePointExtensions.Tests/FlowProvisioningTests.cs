/*
 * Runs provisioning definitions through the ProvisioningTests helpers and checks the text that the
 * run prints for the flow actions: loops, per-line, per-element, per-language, per-row and
 * per-file iteration, context storage, logging and nested Provision. Each test builds the XML of a
 * definition as a string. It passes it with extra file name and content pairs, then asserts on
 * result and property lines in the output. The shared Row action turns every data row into one
 * property line, so the row readers can be compared by the text they produce.
 */
namespace BrineRia.SharePointExtensions.Tests
{
    using Xunit;

    public class FlowProvisioningTests
    {
        /// <summary>
        /// For the current row under context key "row", the property key comes from column Name and
        /// the value from column Count. The CSV row red,1 therefore prints "property red = 1".
        /// </summary>
        private const string Row = "<a:WebProperty><Key><v:DataColumn Key=\"row\" Column=\"Name\"/></Key><Value><v:DataColumn Key=\"row\" Column=\"Count\"/></Value></a:WebProperty>";

        private const string Schema = "<Rows><xs:schema id=\"Rows\" xmlns=\"\" xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" xmlns:msdata=\"urn:schemas-microsoft-com:xml-msdata\">"
            + "<xs:element name=\"Rows\" msdata:IsDataSet=\"true\" msdata:MainDataTable=\"Row\"><xs:complexType><xs:choice minOccurs=\"0\" maxOccurs=\"unbounded\">"
            + "<xs:element name=\"Row\"><xs:complexType><xs:sequence><xs:element name=\"Name\" type=\"xs:string\" minOccurs=\"0\"/><xs:element name=\"Count\" type=\"xs:string\" minOccurs=\"0\"/>"
            + "</xs:sequence></xs:complexType></xs:element></xs:choice></xs:complexType></xs:element></xs:schema>";

        [Fact]
        public void FlowActionsRunTheirSubactionsAndProvisionRunsANestedDefinitionFromTheGallery()
        {
            // The command activates the feature with main.xml from a Directory gallery given as
            // $DEF, and dump prints the result; nested.xml, lines.txt and rows.csv are the extra
            // files.
            string output = ProvisioningTests.Run<ProvisioningJob>("activate BrineRia.Provisioning Definition=main.xml GalleryType=Directory GalleryUrl=$DEF dump",
                "main.xml", ProvisioningTests.Head + "<Actions><a:Actions><a:Action/>"
                + "<a:For Start=\"2\" End=\"3\" ContextKey=\"i\"><a:Context-Store Key=\"last\" Value=\"$SetupContext:i\" Scope=\"/\"/></a:For>"
                + "<a:WebProperty Key=\"for\" Value=\"$SetupContext:last\"/>"
                + "<a:ForeachLine Path=\"lines.txt\" ContextKey=\"k\"><a:WebProperty Value=\"line\"><Key><v:Context Key=\"k\"/></Key></a:WebProperty></a:ForeachLine>"
                + "<a:ForeachElement Elements=\"one;two\" ContextKey=\"k\"><a:WebProperty Value=\"element\"><Key><v:Context Key=\"k\"/></Key></a:WebProperty></a:ForeachElement>"
                + "<a:ForeachLanguage ContextKey=\"k\"><a:WebProperty Value=\"language\"><Key><v:Context Key=\"k\"/></Key></a:WebProperty></a:ForeachLanguage>"
                + "<a:ForeachDataRow Path=\"rows.csv\" ContextKey=\"row\">" + Row + "</a:ForeachDataRow>"
                + "<a:List Url=\"Docs\" ListType=\"101\" Title=\"Docs\"><a:ForeachFile Path=\".\" Pattern=\"*.txt\"><a:File/></a:ForeachFile></a:List>"
                + "<a:Context-Actions/><a:Log Message=\"flow logged\"/><a:Provision Definition=\"nested.xml\" Color=\"green\"/><a:Provision Definition=\"missing.xml\"/></a:Actions></Actions></Setup>",
                "nested.xml", ProvisioningTests.Head.Replace("Demo", "Nested") + "<Parameters><p:String name=\"Color\" Value=\"red\"/></Parameters>"
                + "<Actions><a:WebProperty Key=\"nested\" Value=\"$SetupParameter:Color\"/></Actions></Setup>",
                "lines.txt", "alpha\nbeta\n", "rows.csv", "Name,Count\nred,1\n");
            // For runs 2 and then 3 and stores i as "last" at scope "/", so the value of the final
            // pass, 3, is still readable after the loop.
            Assert.Contains("property for = 3", output);
            Assert.Contains("property alpha = line", output);
            Assert.Contains("property beta = line", output);
            Assert.Contains("property one = element", output);
            Assert.Contains("property two = element", output);
            // ForeachLanguage put 1033 into k for one of its passes.
            Assert.Contains("property 1033 = language", output);
            Assert.Contains("property red = 1", output);
            // ForeachFile under the List matched lines.txt with *.txt, and its File subaction
            // added it to the library at /Docs.
            Assert.Contains("file /Docs/lines.txt", output);
            Assert.Contains("Result of action Context-Actions", output);
            Assert.Contains("flow logged", output);
            // The Color=\"green\" attribute on Provision overrides the nested definition's default
            // parameter value red.
            Assert.Contains("property nested = green", output);
            Assert.Contains("Result of action Provision: [Updated]", output);
            // A definition the gallery lacks becomes an Error result, and the run still reaches
            // the dump.
            Assert.Contains("Result of action Provision: [Error] Missing definition missing.xml", output);
        }

        [Fact]
        public void LoopsRunFromStartToEndInclusiveHandOnTheLevelsOfTheirSubactionsAndTheirContextKeysStayInsideUnlessStoredInAnOuterScope()
        {
            string output = ProvisioningTests.Provision("<Actions>"
                + "<a:Loop End=\"2\" ContextKey=\"i\"><a:WebProperty Value=\"loop\"><Key><v:Context Key=\"i\"/></Key></a:WebProperty>"
                + "<a:Context-Store Key=\"kept\" Value=\"$SetupContext:i\" Scope=\"..\"/><a:Context-Store Key=\"lost\" Value=\"$SetupContext:i\"/>"
                + "<a:Context-Store Key=\"nowhere\" Value=\"x\" Scope=\"nosuch\"/></a:Loop>"
                + "<a:For ContextKey=\"i\"><a:WebProperty Key=\"never\" Value=\"1\"/></a:For>"
                + "<a:For Start=\"3\" End=\"2\" ContextKey=\"i\"><a:WebProperty Key=\"never\" Value=\"1\"/></a:For>"
                + "<a:WebProperty Key=\"kept\" Value=\"$SetupContext:kept\"/><a:WebProperty Key=\"lost\" Value=\"$SetupContext:lost\"/>"
                + "<a:WebProperty Key=\"afterloop\" Value=\"$SetupContext:i\"/></Actions>", true);
            Assert.Contains("property 1 = loop", output);
            Assert.Contains("property 2 = loop", output);
            Assert.DoesNotContain("property 0 ", output);
            Assert.DoesNotContain("property 3 ", output);
            // A For with no bounds and a For with Start 3 above End 2 both run zero passes.
            Assert.DoesNotContain("property never", output);
            // Scope \"..\" writes into the enclosing scope, where each pass overwrites "kept",
            // leaving the last value 2.
            Assert.Contains("property kept = 2", output);
            // "lost" was stored only in the loop's own scope, so outside it resolves to empty;
            // removing \r lets the check match either line ending.
            Assert.Contains("property lost = \n", output.Replace("\r", string.Empty));
            Assert.Contains("property afterloop = \n", output.Replace("\r", string.Empty));
            // A Scope that names no enclosing scope is logged as a message and does not stop the
            // loop.
            Assert.Contains("Target scope nosuch not found.", output);
            // A loop passes on the level of its subactions: WebProperty updates inside it give
            // Updated, and a loop with no passes gives NoChange.
            Assert.Contains("Result of action For: [Updated]", output);
            Assert.Contains("Result of action For: [NoChange]", output);
        }

        [Fact]
        public void DataRowsComeFromCsvWithItsDelimiterOrFromXmlWithASchemaAndOtherDataEndsAsTheActionsSay()
        {
            string output = ProvisioningTests.Provision("<Actions>"
                + "<a:ForeachDataRow Path=\"rows.csv\" ContextKey=\"row\">" + Row + "</a:ForeachDataRow>"
                + "<a:LoopData Path=\"rows.txt\" CsvDelimiter=\";\" ContextKey=\"row\">" + Row + "</a:LoopData>"
                + "<a:LoopData Path=\"schema.xml\" ContextKey=\"row\">" + Row + "</a:LoopData>"
                + "<a:LoopData Path=\"plain.xml\" ContextKey=\"row\">" + Row + "</a:LoopData>"
                + "<a:LoopData Path=\"rows.dat\"/><a:LoopData Path=\"missing.csv\"/><a:ForeachLine Path=\"missing.txt\"/><a:ForeachFile Path=\"missing\"/>"
                + "<a:Provision Definition=\"other.xml\"/></Actions>", false,
                "rows.csv", "Name,Count\n\"dark, \"\"red\"\"\",7\n\nblue,2\n", "rows.txt", "Name;Count\npink;6\n",
                "schema.xml", Schema + "<Row><Name>black</Name><Count>5</Count></Row></Rows>",
                "plain.xml", "<Rows><Row><Name>white</Name><Count>4</Count></Row></Rows>", "rows.dat", "Name,Count\n");
            // The blank line in rows.csv is not counted, so the file gives 2 rows; the quoted
            // field stays one column.
            Assert.Contains("Iterate 2 rows with 2 columns: Name, Count", output);
            // The quoted CSV field "dark, ""red""" keeps its comma and turns each doubled quote
            // into one quote.
            Assert.Contains("property dark, \"red\" = 7", output);
            Assert.Contains("property blue = 2", output);
            // CsvDelimiter=";" makes rows.txt split on semicolons instead of commas.
            Assert.Contains("property pink = 6", output);
            Assert.Contains("property black = 5", output);
            Assert.DoesNotContain("property white", output);
            // The plain.xml failure and the result lines are reported under the name
            // ForeachDataRow although the element is LoopData.
            Assert.Contains("Unhandled error in action ForeachDataRow. DataTable does not support schema inference from Xml.", output);
            Assert.Contains("Unknown file extension '.dat'", output);
            // LoopData, ForeachLine and ForeachFile on missing sources end as Skipped, not as
            // errors.
            Assert.Contains("Result of action ForeachDataRow: [Skipped]", output);
            Assert.Contains("Result of action ForeachLine: [Skipped]", output);
            Assert.Contains("Result of action ForeachFile: [Skipped]", output);
            // With no gallery for this run, Provision cannot look up other.xml and ends as an
            // Error.
            Assert.Contains("Result of action Provision: [Error] Missing gallery", output);
        }
    }
}
