namespace BrineRia.SharePointExtensions.Tests
{
    using System.Text.RegularExpressions;
    using Xunit;

    /// <summary>
    /// P11 conditions of lists, fields, content types, files, pages, items, web parts and views, each in the action
    /// that makes its object the context: a web property keyed "yes.…" must be set, one keyed "no.…" must not.
    /// </summary>
    public class ListConditionTests
    {
        private static string Steer(string key, string condition)
        {
            return "<a:WebProperty Key=\"" + key + "\" Value=\"1\">" + condition + "</a:WebProperty>";
        }

        private static void AssertSteered(string definition, string output)
        {
            foreach (Match key in Regex.Matches(definition, "Key=\"((yes|no)\\.[^\"]+)\""))
            {
                string line = "property " + key.Groups[1].Value + " = 1\n";
                if (key.Groups[2].Value == "yes")
                {
                    Assert.Contains(line, output);
                }
                else
                {
                    Assert.DoesNotContain(line, output);
                }
            }
            Assert.DoesNotContain("[Error]", output);
        }

        [Fact]
        public void ListAndLibraryConditionsLookAtTheListInContext()
        {
            string definition = "<Actions>"
                + Steer("yes.haslist", "<c:HasList List=\"Documents\"/>") + Steer("no.haslist", "<c:HasList Title=\"Nothing\"/>")
                + "<a:List Url=\"Projects\" ListType=\"100\" Title=\"Projects\"><a:ListItems><a:ListItem Title=\"Alpha\"/><a:ListItem Title=\"Beta\"/></a:ListItems>"
                + Steer("yes.listsize", "<c:ListSize Min=\"2\" Max=\"2\"/>") + Steer("no.listsize", "<c:ListSize Max=\"1\"/>")
                + Steer("yes.itemscount", "<c:ListItemsCount Min=\"1\" Max=\"3\"/>") + Steer("no.itemscount", "<c:ListItemsCount Min=\"5\"/>")
                + Steer("no.listempty", "<c:ListEmpty/>") + Steer("no.external", "<c:IsExternalList/>")
                + Steer("yes.template-name", "<c:IsListTemplate Template=\"genericlist\"/>") + Steer("no.template-name", "<c:IsListTemplate Template=\"DocumentLibrary\"/>")
                + Steer("yes.template-id", "<c:IsListTemplate Template=\"100\"/>") + Steer("no.template-id", "<c:IsListTemplate Template=\"101\"/>")
                + Steer("yes.listtype", "<c:IsListType Type=\"GenericList\"/>") + Steer("no.doclib", "<c:IsDocumentLibrary/>")
                + Steer("no.infopath", "<c:IsInfopathLibrary/>") + Steer("yes.visible", "<c:IsListVisible/>") + "</a:List>"
                + "<a:List Url=\"Empty\" ListType=\"100\" Title=\"Empty\"><a:ListConfiguration Hidden=\"true\"/>"
                + Steer("yes.listempty", "<c:ListEmpty/>") + Steer("no.visible", "<c:IsListVisible/>") + "</a:List>"
                + "<a:DocumentLibrary Url=\"Docs\" Title=\"Docs\">" + Steer("yes.doclib", "<c:IsDocumentLibrary/>")
                + Steer("yes.listtype-library", "<c:IsListType Type=\"DocumentLibrary\"/>") + Steer("no.formtemplates", "<c:IsInfopathTemplatesLibrary/>") + "</a:DocumentLibrary>"
                + "<a:DocumentLibrary Url=\"FormServerTemplates\" Title=\"Form templates\">" + Steer("yes.formtemplates", "<c:IsInfopathTemplatesLibrary/>") + "</a:DocumentLibrary>"
                + "<a:InfopathLibrary Url=\"Forms\" Title=\"Forms\">" + Steer("yes.infopath", "<c:IsInfopathLibrary/>") + "</a:InfopathLibrary>"
                + Steer("no.outside", "<c:IsDocumentLibrary/>") + "</Actions>";
            AssertSteered(definition, ProvisioningTests.Provision(definition, false));
        }

        [Fact]
        public void FieldAndContentTypeConditionsLookAtTheFieldOrContentTypeInContext()
        {
            string definition = "<Actions><a:WebContentType Id=\"0x0100A1B2C3D4E5F60718293A4B5C6D7E8F90\" Name=\"Project\">"
                + Steer("yes.ct-item", "<c:IsContentType Type=\"Item\"/>") + Steer("no.ct-item-exact", "<c:IsContentType Type=\"Item\" ExactMatch=\"true\"/>")
                + Steer("yes.ct-exact", "<c:IsContentType Type=\"Project\" ExactMatch=\"true\"/>") + Steer("no.ct-document", "<c:IsContentType Type=\"0x0101\"/>")
                + "</a:WebContentType><a:List Url=\"Projects\" ListType=\"100\" Title=\"Projects\"><a:ListContentTypes Allow=\"true\">"
                + "<a:ListContentType Id=\"0x0100A1B2C3D4E5F60718293A4B5C6D7E8F90\">" + Steer("yes.listct", "<c:IsContentType Type=\"Project\"/>") + "</a:ListContentType></a:ListContentTypes>"
                + "<a:List-Field Name=\"Title\">" + Steer("yes.field-name", "<c:IsFieldId InternalName=\"Body;Title\"/>")
                + Steer("yes.field-id", "<c:IsFieldId Id=\"fa564e0f-0c70-4ab9-b863-0177e6ddd247\"/>") + Steer("yes.field-type", "<c:IsFieldType Type=\"Note,Text\"/>")
                + Steer("yes.field-shown", "<c:FieldStatus Hidden=\"false\" ReadOnly=\"false\"/>") + "</a:List-Field>"
                + "<a:List-Field Name=\"Budget\" Title=\"Budget\" Type=\"Number\"/><a:List-Field Name=\"Budget\" Hidden=\"true\">"
                + Steer("no.field-name", "<c:IsFieldId InternalName=\"Title\" Id=\"fa564e0f-0c70-4ab9-b863-0177e6ddd247\"/>") + Steer("no.field-type", "<c:IsFieldType Type=\"Text\"/>")
                + Steer("yes.field-hidden", "<c:FieldStatus Hidden=\"true\"/>") + Steer("no.field-sealed", "<c:FieldStatus Hidden=\"true\" Sealed=\"true\"/>") + "</a:List-Field>"
                + "<a:List-Field Name=\"Created\">" + Steer("yes.field-readonly", "<c:FieldStatus ReadOnly=\"true\" AllowDeletion=\"false\"/>")
                + Steer("no.field-deletable", "<c:FieldStatus AllowDeletion=\"true\"/>") + "</a:List-Field>"
                + Steer("no.field-outside", "<c:IsFieldType Type=\"Text\"/>") + "</a:List></Actions>";
            AssertSteered(definition, ProvisioningTests.Provision(definition, false));
        }

        [Fact]
        public void FilePageAndItemConditionsLookAtTheFileOrItemInContext()
        {
            string definition = "<Actions><a:WebContentType Id=\"0x0100A1B2C3D4E5F60718293A4B5C6D7E8F90\" Name=\"Project\"/>"
                + "<a:List Url=\"Projects\" ListType=\"100\" Title=\"Projects\"><a:ListApproval EnableModeration=\"true\"/>"
                + "<a:ListContentTypes Allow=\"true\"><a:ListContentType Id=\"0x0100A1B2C3D4E5F60718293A4B5C6D7E8F90\"/></a:ListContentTypes><a:ListItems>"
                + "<a:ListItem Title=\"Alpha\"><Approve><c:True/></Approve>" + Steer("yes.new", "<c:IsNewItem/>")
                + Steer("yes.item-ct", "<c:HasContentType Type=\"Item\"/>") + Steer("no.item-ct", "<c:HasContentType Type=\"Project\"/>") + "</a:ListItem>"
                + "<a:ListItem Title=\"Alpha\">" + Steer("no.new", "<c:IsNewItem/>") + Steer("yes.approved", "<c:IsApproved/>") + "</a:ListItem>"
                + "<a:ListItem Title=\"Beta\"><a:ItemContentType ContentType=\"Project\"/><a:ItemValue Field=\"_ModerationStatus\" Value=\"1\"/>"
                + Steer("yes.rejected", "<c:IsRejected/>") + Steer("no.draft", "<c:IsDraft/>") + Steer("no.approved", "<c:IsApproved/>")
                + Steer("yes.item-project", "<c:HasContentType Type=\"Project\"/>") + Steer("no.item-project-exact", "<c:HasContentType Type=\"Project\" ExactMatch=\"true\"/>") + "</a:ListItem>"
                + "<a:ListItem Title=\"Gamma\"><a:ItemValue Field=\"_ModerationStatus\" Value=\"3\"/>" + Steer("yes.draft", "<c:IsDraft/>") + Steer("no.rejected", "<c:IsRejected/>") + "</a:ListItem>"
                + "</a:ListItems></a:List><a:List Url=\"Notes\" ListType=\"100\" Title=\"Notes\"><a:ListItem Title=\"Delta\">" + Steer("no.unmoderated", "<c:IsApproved/>") + "</a:ListItem></a:List>"
                + "<a:DocumentLibrary Url=\"Docs\" Title=\"Docs\"><a:ListApproval ForceCheckout=\"true\"/><a:Files><a:TextFile Name=\"readme.txt\" Content=\"Hello\">"
                + Steer("yes.filename", "<c:IsFileName FileName=\"README.TXT\"/>") + Steer("no.filename", "<c:IsFileName FileName=\"other.txt\"/>")
                + Steer("yes.filepattern", "<c:IsFileName Pattern=\"\\.txt$\"/>") + Steer("no.folder", "<c:IsFileFolder Pattern=\"^2024/\"/>")
                + Steer("yes.exists", "<c:FileExists/>") + Steer("yes.inlibrary", "<c:FileInLibrary/>") + Steer("no.checkout-mine", "<c:RequiresCheckout/>")
                + Steer("no.formsfile", "<c:IsFormsFile/>") + Steer("yes.file-ct", "<c:HasContentType Type=\"Document\"/>")
                + Steer("yes.status", "<c:HasPageStatus Status=\"None\"/>") + Steer("no.status", "<c:HasPageStatus Status=\"Uncustomized,Customized\"/>")
                + Steer("no.setuppath-none", "<c:HasPageSetupPath Pattern=\".\"/>") + "</a:TextFile>"
                + "<a:GhostedFile Name=\"home.aspx\" SetupPath=\"FEATURES\\PublishingResources\\PageLayouts\\ArticleLeft.aspx\">"
                + Steer("yes.ghosted", "<c:HasPageStatus Status=\"Customized;Uncustomized\"/>")
                + Steer("yes.setuppath", "<c:HasPageSetupPath Path=\"FEATURES\\PublishingResources\\PageLayouts\\ArticleLeft.aspx\"/>")
                + Steer("yes.setuppattern", "<c:HasPageSetupPath Pattern=\"articleleft\"/>") + Steer("no.setuppattern", "<c:HasPageSetupPath Pattern=\"ArticleRight\"/>") + "</a:GhostedFile></a:Files>"
                + "<a:ListFolder><a:Folder Name=\"2024\">" + Steer("yes.folder-ct", "<c:HasContentType Type=\"Folder\"/>")
                + "<a:Files><a:TextFile Name=\"note.txt\" Content=\"x\">" + Steer("yes.folder", "<c:IsFileFolder Pattern=\"^2024/\"/>") + "</a:TextFile></a:Files></a:Folder></a:ListFolder>"
                + "<a:ListForm Type=\"Edit\">" + Steer("yes.formsfile", "<c:IsFormsFile/>") + Steer("yes.formpath", "<c:HasPageSetupPath Path=\"pages\\form.aspx\"/>")
                + Steer("no.form-ct", "<c:HasContentType Type=\"Document\"/>") + "</a:ListForm></a:DocumentLibrary>"
                + Steer("yes.url-exists", "<c:FileExists Url=\"Docs/readme.txt\"/>") + Steer("no.url-exists", "<c:FileExists Url=\"Docs/none.txt\"/>")
                + Steer("yes.checkout", "<c:RequiresCheckout Url=\"Docs/readme.txt\"/>")
                + "<a:WebFolder><a:Files><a:TextFile Name=\"root.txt\" Content=\"r\">" + Steer("no.inlibrary", "<c:FileInLibrary/>") + "</a:TextFile></a:Files></a:WebFolder></Actions>";
            AssertSteered(definition, ProvisioningTests.Provision(definition, false));
        }

        [Fact]
        public void ViewAndWebPartConditionsLookAtTheViewOrWebPartInContext()
        {
            string query = "&lt;GroupBy&gt;&lt;FieldRef Name='Budget'/&gt;&lt;/GroupBy&gt;&lt;OrderBy&gt;&lt;FieldRef Name='Title'/&gt;&lt;/OrderBy&gt;"
                + "&lt;Where&gt;&lt;Gt&gt;&lt;FieldRef Name='Budget'/&gt;&lt;Value Type='Number'&gt;20&lt;/Value&gt;&lt;/Gt&gt;&lt;/Where&gt;";
            string definition = "<Actions><a:List Url=\"Projects\" ListType=\"100\" Title=\"Projects\"><a:List-Field Name=\"Budget\" Title=\"Budget\" Type=\"Number\"/>"
                + Steer("yes.hasview", "<c:HasView Title=\"All Items\"/>") + Steer("no.hasview", "<c:HasView Title=\"Nope\"/>") + "<a:Views><a:DefaultView>"
                + Steer("yes.visible", "<c:IsViewVisible/>") + Steer("no.hidden", "<c:IsViewHidden/>") + Steer("no.grouped", "<c:IsViewGrouped/>")
                + Steer("no.filtered", "<c:IsViewFiltered/>") + Steer("no.sorted", "<c:IsViewSorted/>") + Steer("yes.html", "<c:IsHtmlView/>")
                + Steer("yes.title", "<c:IsViewTitle Title=\"All Items\"/>") + Steer("no.title", "<c:IsViewTitle Title=\"Other\"/>")
                + Steer("yes.nostyle", "<c:IsViewStyle/>") + Steer("no.style", "<c:IsViewStyle Style=\"17\"/>")
                + Steer("yes.url", "<c:IsViewUrl Pattern=\"^allitems\\.aspx$\"/>") + Steer("no.url", "<c:IsViewUrl Pattern=\"^Other\"/>")
                + Steer("yes.type", "<c:IsViewType Type=\"html\"/>") + Steer("no.explorer", "<c:IsViewType Type=\"EXPLORER\"/>") + Steer("no.special", "<c:IsSpecialView/>")
                + Steer("no.baseid", "<c:IsViewBaseID BaseId=\"2;3\"/>") + Steer("no.client", "<c:ViewRequiresClient/>")
                + Steer("yes.toplevel", "<c:IsViewScope Scope=\"TopLevel\"/>") + Steer("no.recursive", "<c:IsViewScope Scope=\"Recursive\"/>")
                + Steer("yes.allct", "<c:IsViewContentType/>") + Steer("no.itemct", "<c:IsViewContentType ContentType=\"Item\"/>")
                + Steer("no.viewfield", "<c:HasViewField/>") + Steer("no.forwebpart", "<c:IsViewForWebpart/>")
                + Steer("yes.viewpage", "<c:HasPageSetupPath Path=\"pages\\viewpage.aspx\"/>") + "</a:DefaultView>"
                + "<a:View Title=\"Big\" ViewFields=\"Title;Budget\" Scope=\"RecursiveAll\" Hidden=\"true\" Query=\"" + query + "\">"
                + Steer("no.visible", "<c:IsViewVisible/>") + Steer("yes.hidden", "<c:IsViewHidden/>") + Steer("yes.grouped", "<c:IsViewGrouped/>")
                + Steer("yes.filtered", "<c:IsViewFiltered/>") + Steer("yes.sorted", "<c:IsViewSorted/>") + Steer("no.toplevel", "<c:IsViewScope Scope=\"TopLevel\"/>")
                + Steer("yes.recursiveall", "<c:IsViewScope Scope=\"recursiveall\"/>") + "</a:View>"
                + "<a:DatasheetView Title=\"Sheet\" ViewFields=\"Title\">" + Steer("no.html", "<c:IsHtmlView/>") + Steer("yes.grid", "<c:IsViewType Type=\"GRID\"/>")
                + Steer("yes.special", "<c:IsSpecialView/>") + "</a:DatasheetView>"
                + "<a:View Title=\"\" Hidden=\"true\" ViewFields=\"Title\">" + Steer("yes.forwebpart", "<c:IsViewForWebpart/>") + "</a:View>"
                + "<a:View Title=\"Base\" ViewBaseId=\"2\" ViewFields=\"Title\">" + Steer("yes.baseid", "<c:IsViewBaseID BaseId=\"2;3\"/>") + "</a:View></a:Views></a:List>"
                + "<a:DocumentLibrary Url=\"Pages\" Title=\"Pages\"><a:TextFile Name=\"home.aspx\" Content=\"&lt;html/&gt;\">" + Steer("no.page-webparts", "<c:HasWebParts/>")
                + "<a:WebParts><a:WebPart Type=\"CONTENTEDITOR\" Title=\"News\" Zone=\"Left\">"
                + Steer("yes.wptype", "<c:IsWebPartType Type=\"Microsoft.SharePoint.WebPartPages.ContentEditorWebPart\"/>")
                + Steer("no.wptype", "<c:IsWebPartType Type=\"Microsoft.SharePoint.WebPartPages.XsltListViewWebPart\"/>")
                + Steer("yes.zone", "<c:IsWebPartZone Zone=\"left\"/>") + Steer("no.zone", "<c:IsWebPartZone Zone=\"Main\"/>")
                + Steer("yes.wpvisible", "<c:IsWebPartVisible/>") + Steer("no.wpclosed", "<c:IsWebPartClosed/>") + "</a:WebPart>"
                + "<a:WebPart Type=\"CONTENTEDITOR\" Title=\"Old\"><a:WebPart-Close><Close><c:True/></Close></a:WebPart-Close></a:WebPart>"
                + "<a:WebPart Title=\"Old\">" + Steer("no.wpvisible", "<c:IsWebPartVisible/>") + Steer("yes.wpclosed", "<c:IsWebPartClosed/>") + "</a:WebPart>"
                + "<a:WebPart List=\"Lists/Projects\" Zone=\"Right\"/>"
                + Steer("yes.webparts", "<c:HasWebParts Min=\"3\"/>") + Steer("no.webparts", "<c:HasWebParts Min=\"3\" IgnoreClosed=\"true\"/>")
                + Steer("yes.oftype", "<c:HasWebPartsOfType Type=\"Microsoft.SharePoint.WebPartPages.XsltListViewWebPart\"/>")
                + Steer("no.oftype", "<c:HasWebPartsOfType Type=\"Microsoft.SharePoint.WebPartPages.ScriptEditorWebPart\"/>")
                + "</a:WebParts>" + Steer("yes.page-webparts", "<c:HasWebParts/>") + "</a:TextFile></a:DocumentLibrary></Actions>";
            AssertSteered(definition, ProvisioningTests.Provision<HostedProvisioningJob>(definition, false));
        }
    }
}
