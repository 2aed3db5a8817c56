/*
 * Drives field, content type and view actions through ProvisioningTests.Provision. Provision wraps
 * each XML fragment in the Setup head, activates the provisioning feature and returns the host
 * dump and the trace as one string. Each test then looks in that string for dump lines and "Result
 * of action" lines, so the assertions depend on the exact dump format. Tests that pass true run
 * the definition a second time through the feature upgrade, and their [NoChange] assertions show
 * that the repeat finds nothing left to update.
 */
namespace BrineRia.SharePointExtensions.Tests
{
    using Xunit;

    /// <summary>
    /// Fields, content types and views, run through the provisioning feature.
    /// </summary>
    public class ProvisioningFieldTests
    {
        /// <summary>
        /// Id of the site content type that the list content types refer to; the list copy is
        /// expected under this id with 00 and further hex digits appended.
        /// </summary>
        private const string ProjectId = "0x0100A1B2C3D4E5F60718293A4B5C6D7E8F90";

        [Fact]
        public void SiteColumnsGoIntoAContentTypeAndAListWithAViewAndASecondRunChangesNothing()
        {
            // Passing true keeps both runs in the output, so one action can report [Updated] on
            // the first run and [NoChange] on the second, and both levels are asserted.
            string output = ProvisioningTests.Provision("<Actions>"
                + "<a:WebField Name=\"Region\" Title=\"Region\" Type=\"Choice\" Group=\"Demo\"><a:Field-Choices Choices=\"North;South\"/><a:Field-Properties Owner=\"sales\"/></a:WebField>"
                + "<a:WebContentType Id=\"" + ProjectId + "\" Name=\"Project\"><a:ContentType-Field Name=\"Region\" Mandatory=\"true\"/></a:WebContentType>"
                + "<a:List Url=\"Projects\" ListType=\"100\" Title=\"Projects\">"
                + "<a:ListContentTypes Allow=\"true\"><a:ListContentType Id=\"" + ProjectId + "\"/></a:ListContentTypes>"
                + "<a:List-Field Name=\"Budget\" Title=\"Budget\" Type=\"Number\"/>"
                + "<a:Views><a:View Title=\"By region\" ViewFields=\"Title;Region;Budget\" RowLimit=\"50\" Scope=\"Recursive\"/></a:Views>"
                + "</a:List></Actions>", true);
            Assert.Contains("site column Region \"Region\" Choice group \"Demo\" choices North;South", output);
            // The regex ties the content type line to its field list: Title, then Region with the
            // asterisk the dump gives a field added with Mandatory, then the end of the line, so
            // no other field may follow.
            Assert.Matches("content type " + ProjectId + " \"Project\"[^\n]* fields Title,Region\\*\r?\n", output);
            // The list content type is a child of the site one: its id starts with the site id
            // followed by 00.
            Assert.Contains("content type " + ProjectId + "00", output);
            // The site column copied into the list keeps its type and its semicolon-separated
            // choices.
            Assert.Contains("field Region \"Region\" Choice choices North;South", output);
            // ViewFields is split on semicolons and dumped comma-separated; RowLimit 50 shows as
            // "rows 50 paged", and Scope shows as given.
            Assert.Contains("view \"By region\" fields Title,Region,Budget rows 50 paged scope Recursive", output);
            Assert.Contains("Result of action ContentType-Field: [Updated]", output);
            Assert.Contains("Result of action ContentType-Field: [NoChange]", output);
            // Field-Properties names each property it changed, as Owner=sales;.
            Assert.Contains("Result of action Field-Properties: [Updated] Owner=sales;", output);
            Assert.Contains("Result of action Field-Properties: [NoChange]", output);
            Assert.Contains("Result of action WebField: [NoChange]", output);
            Assert.Contains("Result of action List-Field: [NoChange]", output);
        }

        /// <summary>
        /// Fields made from a type (FieldUtility's Field XML), from an id, from a schema and from a site column, with the add options.
        /// </summary>
        [Fact]
        public void FieldsAreBuiltFromTheirTypeIdOrSchemaAndTheOptionsPlaceThem()
        {
            string output = ProvisioningTests.Provision("<Actions>"
                + "<a:WebField Name=\"Site\" Title=\"Site\" Type=\"URL\" Format=\"Image\"/>"
                + "<a:List Url=\"Projects\" ListType=\"100\" Title=\"Projects\">"
                + "<a:List-Field Name=\"Total\" Title=\"Total\" Type=\"Calculated\" AddToDefaultView=\"true\" AddToAllContentTypes=\"true\"/>"
                + "<a:List-Field Name=\"Kind\" Title=\"Kind\" Type=\"Choice\" Format=\"RadioButtons\" AddToNoContentType=\"true\"/>"
                + "<a:List-Field Id=\"{0b3e0bd1-7e3c-4b58-9a39-7a3d2f4b1c11}\" Name=\"Ref\" Title=\"Reference\" Type=\"Text\" Mandatory=\"true\"/>"
                + "<a:List-Field Name=\"Notes\" Schema=\"&lt;Field Type='Note' Name='Notes' DisplayName='Notes' RichText='TRUE' RichTextMode='FullHtml'/&gt;\"/>"
                + "<a:List-Field Name=\"Site\" AddToDefaultView=\"true\"/>"
                + "<a:List-Field Name=\"Counter\" Title=\"Counter\" Type=\"Computed\" AddToDefaultView=\"true\" OnError=\"warn\"/>"
                + "<a:Views><a:DefaultView><a:View-Field Id=\"{0b3e0bd1-7e3c-4b58-9a39-7a3d2f4b1c11}\"/></a:DefaultView></a:Views>"
                + "<a:ListContentTypes Allow=\"true\"/>"
                + "</a:List></Actions>", false);
            // A Calculated field given no Formula attribute still shows a formula in the dump.
            Assert.Contains("field Total \"Total\" Calculated formula \"=\"\"\"", output);
            Assert.Contains("field Kind \"Kind\" Choice format RadioButtons", output);
            // A Text field with no length is dumped with max 255, and Mandatory shows as required.
            Assert.Contains("field Ref \"Reference\" Text max 255 required", output);
            Assert.Contains("field Notes \"Notes\" Note rich text FullHtml", output);
            Assert.Contains("field Site \"Site\" URL format Image", output);
            // The default view gets Total and Site from AddToDefaultView, in the order they were
            // added, and then Ref from the View-Field that names it by Id; Counter failed, so it
            // is absent.
            Assert.Contains("view \"All Items\" default fields Title,Total,Site,Ref rows", output);
            // Only Total, added with AddToAllContentTypes, reaches both Item and Folder; the other
            // fields land in Item alone, and Kind, added with AddToNoContentType, is in neither.
            // Ref shows as Ref*="Reference" because of Mandatory and a title that differs from its
            // name.
            Assert.Matches("content type 0x0100[0-9A-F]+ \"Item\" group \"List Content Types\" fields Title,Total,Ref\\*=\"Reference\",Notes,Site\r?\n", output);
            Assert.Matches("content type 0x0120[0-9A-F]+ \"Folder\" group \"Folder Content Types\" fields Title,Total\r?\n", output);
            // The Computed field fails, and OnError="warn" turns the failure into [Warn] on the
            // enclosing List action instead of stopping it.
            Assert.Contains("Unhandled error in action List-Field. Operation is not valid", output);
            Assert.Contains("Result of action List: [Warn]", output);
            Assert.DoesNotContain("field Counter", output);
        }

        /// <summary>
        /// A list content type is a child of the site content type: found again by its parent id, removed by it,;
        /// an id that names no site content type is an error.
        /// </summary>
        [Fact]
        public void ListContentTypesAreChildrenOfTheSiteContentTypeFoundAndRemovedByItsId()
        {
            // The sub project's id is the project id with 01 appended. The list adds Project twice
            // and then removes it, and a second ListContentTypes names an id with no site content
            // type behind it.
            string output = ProvisioningTests.Provision("<Actions>"
                + "<a:WebContentType Id=\"" + ProjectId + "\" Name=\"Project\"/>"
                + "<a:WebContentType Id=\"" + ProjectId + "01\" Name=\"Sub project\"/>"
                + "<a:List Url=\"Projects\" ListType=\"100\" Title=\"Projects\"><a:ListContentTypes Allow=\"true\">"
                + "<a:ListContentType Id=\"" + ProjectId + "\"/><a:ListContentType Id=\"" + ProjectId + "01\"/><a:ListContentType Id=\"" + ProjectId + "\"/>"
                + "<a:ListContentType-Remove Id=\"" + ProjectId + "\"/>"
                + "</a:ListContentTypes><a:ListContentTypes><a:ListContentType Id=\"0x0100FFFF\"/></a:ListContentTypes></a:List>"
                + "</Actions>", false);
            // The sub project's list copy takes its own site id, then 00, then 32 hex digits.
            Assert.Matches("content type " + ProjectId + "0100[0-9A-F]{32} \"Sub project\"", output);
            // Removing by the site id also finds the list child, so no Project copy is left.
            Assert.DoesNotMatch("content type " + ProjectId + "00[0-9A-F]{32} \"Project\"", output);
            // The repeated ListContentType adds nothing: the message is logged exactly once.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "Added Content Type '" + ProjectId + "' to library Projects"));
            // The unknown site content type surfaces as an [Error] that carries the null-argument
            // message.
            Assert.Contains("Result of action ListContentTypes: [Error] Value cannot be null.", output);
        }

        /// <summary>
        /// View-Field places a field at an index, before or after another; a missing reference field fails or is ignored.
        /// </summary>
        [Fact]
        public void ViewFieldsArePlacedBeforeOrAfterAnotherFieldOrAtAnIndex()
        {
            // View One starts as Title;A;B. C goes after Title, giving Title,C,A,B. Modified goes
            // before B, giving Title,C,A,Modified,B. Created goes to index 0. Author names a
            // missing reference, but PositionIgnoreExplicit appends it at the end. View Two's
            // missing reference has no such flag and fails. View Three's View-Fields replaces
            // Title with B;A, and a field the list lacks fails.
            string output = ProvisioningTests.Provision("<Actions>"
                + "<a:List Url=\"Projects\" ListType=\"100\" Title=\"Projects\">"
                + "<a:List-Field Name=\"A\" Title=\"A\" Type=\"Text\"/><a:List-Field Name=\"B\" Title=\"B\" Type=\"Text\"/><a:List-Field Name=\"C\" Title=\"C\" Type=\"Text\"/>"
                + "<a:Views><a:View Title=\"One\" ViewFields=\"Title;A;B\">"
                + "<a:View-Field Name=\"C\" Position=\"After:Title\"/><a:View-Field Name=\"Modified\" Position=\"Before:B\"/><a:View-Field Name=\"Created\" Position=\"0\"/>"
                + "<a:View-Field Name=\"Author\" Position=\"After:Missing\" PositionIgnoreExplicit=\"true\"/></a:View>"
                + "<a:View Title=\"Two\" ViewFields=\"Title;A\"><a:View-Field Name=\"B\" Position=\"Before:Missing\"/></a:View>"
                + "<a:View Title=\"Three\" ViewFields=\"Title\"><a:View-Fields ViewFields=\"B;A\"/><a:View-Field Name=\"Missing\"/></a:View>"
                + "</a:Views></a:List></Actions>", false);
            // The trace of View One's positions gives exactly this order.
            Assert.Contains("view \"One\" fields Created,Title,C,A,Modified,B,Author rows", output);
            Assert.Contains("Unhandled error in action View-Field. Field Missing is not in the view.", output);
            Assert.Contains("view \"Three\" fields B,A rows", output);
            // A View-Field without Position still needs the field to exist in the list.
            Assert.Contains("Unhandled error in action View-Field. Field 'Missing' does not exist in the list.", output);
        }
    }
}
