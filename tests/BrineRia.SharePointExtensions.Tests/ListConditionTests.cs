/*
 * Provisions definitions whose conditions each write a web property, then checks those properties.
 * Each test builds one definition from ConditionTests.Set entries, placing each entry inside the
 * action whose object the condition should inspect. It provisions the definition and passes the
 * definition and the output to ConditionTests.Check, and it passes only when Check's result holds
 * no "[Error]". The t- and f- keys test a condition on objects that should and should not satisfy
 * it. Some keys sit outside a matching action, to show that a condition with no object in context
 * is not met.
 */
namespace BrineRia.SharePointExtensions.Tests
{
    using Xunit;

    /// <summary>
    /// Conditions of lists, fields, content types, files, pages, items, web parts and views, each in the action
    /// that makes its object the context: a web property keyed "t-…" must be set, one keyed "f-…" must not.
    /// </summary>
    public class ListConditionTests
    {
        /// <summary>
        /// Covers a two-item generic list, a hidden empty list, a plain library, a library at
        /// FormServerTemplates and an InfoPath library.
        /// </summary>
        [Fact]
        public void ListAndLibraryConditionsLookAtTheListInContext()
        {
            // Projects holds exactly two items, so ListSize 2..2 and ListItemsCount 1..3 hold
            // while Max=1 and Min=5 fail. IsListTemplate accepts the template name in any case
            // (genericlist) or its number (100). Empty is hidden, so IsListVisible fails there
            // while Type="false" succeeds. IsInfopathTemplatesLibrary holds for the library at
            // FormServerTemplates but not for Docs. f-outside checks IsDocumentLibrary with no
            // list in context.
            string definition = "<Actions>"
                + ConditionTests.Set("t-haslist", "<c:HasList List=\"Documents\"/>") + ConditionTests.Set("f-haslist", "<c:HasList Title=\"Nothing\"/>")
                + "<a:List Url=\"Projects\" ListType=\"100\" Title=\"Projects\"><a:ListItems><a:ListItem Title=\"Alpha\"/><a:ListItem Title=\"Beta\"/></a:ListItems>"
                + ConditionTests.Set("t-listsize", "<c:ListSize Min=\"2\" Max=\"2\"/>") + ConditionTests.Set("f-listsize", "<c:ListSize Max=\"1\"/>")
                + ConditionTests.Set("t-itemscount", "<c:ListItemsCount Min=\"1\" Max=\"3\"/>") + ConditionTests.Set("f-itemscount", "<c:ListItemsCount Min=\"5\"/>")
                + ConditionTests.Set("f-listempty", "<c:ListEmpty/>") + ConditionTests.Set("f-external", "<c:IsExternalList/>")
                + ConditionTests.Set("t-template-name", "<c:IsListTemplate Template=\"genericlist\"/>") + ConditionTests.Set("f-template-name", "<c:IsListTemplate Template=\"DocumentLibrary\"/>")
                + ConditionTests.Set("t-template-id", "<c:IsListTemplate Template=\"100\"/>") + ConditionTests.Set("f-template-id", "<c:IsListTemplate Template=\"101\"/>")
                + ConditionTests.Set("t-listtype", "<c:IsListType Type=\"GenericList\"/>") + ConditionTests.Set("f-doclib", "<c:IsDocumentLibrary/>")
                + ConditionTests.Set("f-infopath", "<c:IsInfopathLibrary/>") + ConditionTests.Set("t-visible", "<c:IsListVisible/>") + ConditionTests.Set("f-hidden-list", "<c:IsListVisible Type=\"false\"/>") + "</a:List>"
                + "<a:List Url=\"Empty\" ListType=\"100\" Title=\"Empty\"><a:ListConfiguration Hidden=\"true\"/>"
                + ConditionTests.Set("t-listempty", "<c:ListEmpty/>") + ConditionTests.Set("f-visible", "<c:IsListVisible/>") + ConditionTests.Set("t-hidden-list", "<c:IsListVisible Type=\"false\"/>") + "</a:List>"
                + "<a:DocumentLibrary Url=\"Docs\" Title=\"Docs\">" + ConditionTests.Set("t-doclib", "<c:IsDocumentLibrary/>")
                + ConditionTests.Set("t-listtype-library", "<c:IsListType Type=\"DocumentLibrary\"/>") + ConditionTests.Set("f-formtemplates", "<c:IsInfopathTemplatesLibrary/>") + "</a:DocumentLibrary>"
                + "<a:DocumentLibrary Url=\"FormServerTemplates\" Title=\"Form templates\">" + ConditionTests.Set("t-formtemplates", "<c:IsInfopathTemplatesLibrary/>") + "</a:DocumentLibrary>"
                + "<a:InfopathLibrary Url=\"Forms\" Title=\"Forms\">" + ConditionTests.Set("t-infopath", "<c:IsInfopathLibrary/>") + "</a:InfopathLibrary>"
                + ConditionTests.Set("f-outside", "<c:IsDocumentLibrary/>") + "</Actions>";
            // One assertion covers every key. Each condition's expected outcome is carried only by
            // the t- or f- prefix of the key it sets.
            Assert.DoesNotContain("[Error]", ConditionTests.Check(definition, ProvisioningTests.Provision(definition, false)));
        }

        /// <summary>
        /// Field conditions run inside List-Field actions, and content type conditions run inside
        /// WebContentType and ListContentType actions.
        /// </summary>
        [Fact]
        public void FieldAndContentTypeConditionsLookAtTheFieldOrContentTypeInContext()
        {
            // Project's id extends 0x0100, so IsContentType Item holds by inheritance but fails
            // with ExactMatch, and Document (0x0101) doesn't match. IsFieldId InternalName and
            // IsFieldType Type take lists split by ';' or ',' and hold when any entry matches. In
            // the second List-Field for Budget, FieldStatus Hidden holds alone but fails once
            // Sealed="true" is added, so every status given must hold. Created is read-only and
            // not deletable. f-field-outside sits in the list but outside any field.
            string definition = "<Actions><a:WebContentType Id=\"0x0100A1B2C3D4E5F60718293A4B5C6D7E8F90\" Name=\"Project\">"
                + ConditionTests.Set("t-ct-item", "<c:IsContentType Type=\"Item\"/>") + ConditionTests.Set("f-ct-item-exact", "<c:IsContentType Type=\"Item\" ExactMatch=\"true\"/>")
                + ConditionTests.Set("t-ct-exact", "<c:IsContentType Type=\"Project\" ExactMatch=\"true\"/>") + ConditionTests.Set("f-ct-document", "<c:IsContentType Type=\"0x0101\"/>")
                + "</a:WebContentType><a:List Url=\"Projects\" ListType=\"100\" Title=\"Projects\"><a:ListContentTypes Allow=\"true\">"
                + "<a:ListContentType Id=\"0x0100A1B2C3D4E5F60718293A4B5C6D7E8F90\">" + ConditionTests.Set("t-listct", "<c:IsContentType Type=\"Project\"/>") + "</a:ListContentType></a:ListContentTypes>"
                + "<a:List-Field Name=\"Title\">" + ConditionTests.Set("t-field-name", "<c:IsFieldId InternalName=\"Body;Title\"/>")
                + ConditionTests.Set("t-field-id", "<c:IsFieldId Id=\"fa564e0f-0c70-4ab9-b863-0177e6ddd247\"/>") + ConditionTests.Set("t-field-type", "<c:IsFieldType Type=\"Note,Text\"/>")
                + ConditionTests.Set("t-field-shown", "<c:FieldStatus Hidden=\"false\" ReadOnly=\"false\"/>") + "</a:List-Field>"
                + "<a:List-Field Name=\"Budget\" Title=\"Budget\" Type=\"Number\"/><a:List-Field Name=\"Budget\" Hidden=\"true\">"
                + ConditionTests.Set("f-field-name", "<c:IsFieldId InternalName=\"Title\" Id=\"fa564e0f-0c70-4ab9-b863-0177e6ddd247\"/>") + ConditionTests.Set("f-field-type", "<c:IsFieldType Type=\"Text\"/>")
                + ConditionTests.Set("t-field-hidden", "<c:FieldStatus Hidden=\"true\"/>") + ConditionTests.Set("f-field-sealed", "<c:FieldStatus Hidden=\"true\" Sealed=\"true\"/>") + "</a:List-Field>"
                + "<a:List-Field Name=\"Secret\" Title=\"Secret\" Type=\"Text\" Hidden=\"true\">" + ConditionTests.Set("t-new-field-hidden", "<c:FieldStatus Hidden=\"true\"/>") + "</a:List-Field>"
                + "<a:List-Field Name=\"Created\">" + ConditionTests.Set("t-field-readonly", "<c:FieldStatus ReadOnly=\"true\" AllowDeletion=\"false\"/>")
                + ConditionTests.Set("f-field-deletable", "<c:FieldStatus AllowDeletion=\"true\"/>") + "</a:List-Field>"
                + ConditionTests.Set("f-field-outside", "<c:IsFieldType Type=\"Text\"/>") + "</a:List></Actions>";
            // The same single check applies here, so flipping a key's prefix reverses what its
            // condition must yield.
            Assert.DoesNotContain("[Error]", ConditionTests.Check(definition, ProvisioningTests.Provision(definition, false)));
        }

        /// <summary>
        /// Item conditions run in ListItem actions on a moderated list. File and page conditions
        /// run in TextFile, GhostedFile, Folder and ListForm actions of a library that forces
        /// checkout.
        /// </summary>
        [Fact]
        public void FilePageAndItemConditionsLookAtTheFileOrItemInContext()
        {
            // The first Alpha is new and is approved through its Approve child. The second Alpha
            // is expected to be not new and approved, so it acts on that same item. A
            // _ModerationStatus of 1 is expected to read as rejected, and 3 as draft. Notes has no
            // moderation, so IsApproved fails there. IsFileName ignores case, while Pattern is a
            // regular expression. The folder pattern ^2024/ fails for readme.txt at the library
            // root and holds for note.txt in 2024.
            string definition = "<Actions><a:WebContentType Id=\"0x0100A1B2C3D4E5F60718293A4B5C6D7E8F90\" Name=\"Project\"/>"
                + "<a:List Url=\"Projects\" ListType=\"100\" Title=\"Projects\"><a:ListApproval EnableModeration=\"true\"/>"
                + "<a:ListContentTypes Allow=\"true\"><a:ListContentType Id=\"0x0100A1B2C3D4E5F60718293A4B5C6D7E8F90\"/></a:ListContentTypes><a:ListItems>"
                + "<a:ListItem Title=\"Alpha\"><Approve><c:True/></Approve>" + ConditionTests.Set("t-new", "<c:IsNewItem/>")
                + ConditionTests.Set("t-item-ct", "<c:HasContentType Type=\"Item\"/>") + ConditionTests.Set("f-item-ct", "<c:HasContentType Type=\"Project\"/>") + "</a:ListItem>"
                + "<a:ListItem Title=\"Alpha\">" + ConditionTests.Set("f-new", "<c:IsNewItem/>") + ConditionTests.Set("t-approved", "<c:IsApproved/>") + "</a:ListItem>"
                + "<a:ListItem Title=\"Beta\"><a:ItemContentType ContentType=\"Project\"/><a:ItemValue Field=\"_ModerationStatus\" Value=\"1\"/>"
                + ConditionTests.Set("t-rejected", "<c:IsRejected/>") + ConditionTests.Set("f-draft", "<c:IsDraft/>") + ConditionTests.Set("f-approved", "<c:IsApproved/>")
                + ConditionTests.Set("t-item-project", "<c:HasContentType Type=\"Project\"/>") + ConditionTests.Set("f-item-project-exact", "<c:HasContentType Type=\"Project\" ExactMatch=\"true\"/>") + "</a:ListItem>"
                + "<a:ListItem Title=\"Gamma\"><a:ItemValue Field=\"_ModerationStatus\" Value=\"3\"/>" + ConditionTests.Set("t-draft", "<c:IsDraft/>") + ConditionTests.Set("f-rejected", "<c:IsRejected/>") + "</a:ListItem>"
                + "</a:ListItems></a:List><a:List Url=\"Notes\" ListType=\"100\" Title=\"Notes\"><a:ListItem Title=\"Delta\">" + ConditionTests.Set("f-unmoderated", "<c:IsApproved/>") + "</a:ListItem></a:List>"
                + "<a:DocumentLibrary Url=\"Docs\" Title=\"Docs\"><a:ListApproval ForceCheckout=\"true\"/><a:Files><a:TextFile Name=\"readme.txt\" Content=\"Hello\">"
                + ConditionTests.Set("t-filename", "<c:IsFileName FileName=\"README.TXT\"/>") + ConditionTests.Set("f-filename", "<c:IsFileName FileName=\"other.txt\"/>")
                + ConditionTests.Set("t-filepattern", "<c:IsFileName Pattern=\"\\.txt$\"/>") + ConditionTests.Set("f-folder", "<c:IsFileFolder Pattern=\"^2024/\"/>")
                + ConditionTests.Set("t-exists", "<c:FileExists/>") + ConditionTests.Set("t-inlibrary", "<c:FileInLibrary/>") + ConditionTests.Set("f-checkout-mine", "<c:RequiresCheckout/>")
                + ConditionTests.Set("f-formsfile", "<c:IsFormsFile/>") + ConditionTests.Set("t-file-ct", "<c:HasContentType Type=\"Document\"/>")
                + ConditionTests.Set("t-status", "<c:HasPageStatus Status=\"None\"/>") + ConditionTests.Set("f-status", "<c:HasPageStatus Status=\"Uncustomized,Customized\"/>")
                + ConditionTests.Set("f-setuppath-none", "<c:HasPageSetupPath Pattern=\".\"/>") + "</a:TextFile>"
                + "<a:GhostedFile Name=\"home.aspx\" SetupPath=\"FEATURES\\PublishingResources\\PageLayouts\\ArticleLeft.aspx\">"
                + ConditionTests.Set("t-ghosted", "<c:HasPageStatus Status=\"Customized;Uncustomized\"/>")
                + ConditionTests.Set("t-setuppath", "<c:HasPageSetupPath Path=\"FEATURES\\PublishingResources\\PageLayouts\\ArticleLeft.aspx\"/>")
                + ConditionTests.Set("t-setuppattern", "<c:HasPageSetupPath Pattern=\"articleleft\"/>") + ConditionTests.Set("f-setuppattern", "<c:HasPageSetupPath Pattern=\"ArticleRight\"/>") + "</a:GhostedFile></a:Files>"
                + "<a:ListFolder><a:Folder Name=\"2024\">" + ConditionTests.Set("t-folder-ct", "<c:HasContentType Type=\"Folder\"/>")
                + "<a:Files><a:TextFile Name=\"note.txt\" Content=\"x\">" + ConditionTests.Set("t-folder", "<c:IsFileFolder Pattern=\"^2024/\"/>") + "</a:TextFile></a:Files></a:Folder></a:ListFolder>"
                + "<a:ListForm Type=\"Edit\">" + ConditionTests.Set("t-formsfile", "<c:IsFormsFile/>") + ConditionTests.Set("t-formpath", "<c:HasPageSetupPath Path=\"pages\\form.aspx\"/>")
                + ConditionTests.Set("f-form-ct", "<c:HasContentType Type=\"Document\"/>") + "</a:ListForm></a:DocumentLibrary>"
                + ConditionTests.Set("t-url-exists", "<c:FileExists Url=\"Docs/readme.txt\"/>") + ConditionTests.Set("f-url-exists", "<c:FileExists Url=\"Docs/none.txt\"/>")
                + ConditionTests.Set("t-checkout", "<c:RequiresCheckout Url=\"Docs/readme.txt\"/>")
                + "<a:WebFolder><a:Files><a:TextFile Name=\"root.txt\" Content=\"r\">" + ConditionTests.Set("f-inlibrary", "<c:FileInLibrary/>") + "</a:TextFile></a:Files></a:WebFolder></Actions>";
            // RequiresCheckout is expected false inside the readme.txt action, yet true when the
            // same file is given by Url outside it. FileInLibrary fails for root.txt in the web
            // folder. HasPageStatus takes a list of statuses: the text file has None and no setup
            // path, while the ghosted file has one of Customized or Uncustomized.
            Assert.DoesNotContain("[Error]", ConditionTests.Check(definition, ProvisioningTests.Provision(definition, false)));
        }

        /// <summary>
        /// View conditions run inside the views of Projects. Web part conditions run inside WebPart
        /// actions on home.aspx in Pages, provisioned through HostedProvisioningJob.
        /// </summary>
        [Fact]
        public void ViewAndWebPartConditionsLookAtTheViewOrWebPartInContext()
        {
            // Escaped CAML for the view Big. Its GroupBy, OrderBy and Where let that one view
            // satisfy IsViewGrouped, IsViewSorted and IsViewFiltered, while the default view fails
            // all three.
            string query = "&lt;GroupBy&gt;&lt;FieldRef Name='Budget'/&gt;&lt;/GroupBy&gt;&lt;OrderBy&gt;&lt;FieldRef Name='Title'/&gt;&lt;/OrderBy&gt;"
                + "&lt;Where&gt;&lt;Gt&gt;&lt;FieldRef Name='Budget'/&gt;&lt;Value Type='Number'&gt;20&lt;/Value&gt;&lt;/Gt&gt;&lt;/Where&gt;";
            // The default view is visible, HTML, top-level and titled All Items. Its URL pattern
            // and IsViewType html match regardless of case, and IsViewStyle with no Style holds
            // for it. Scope "recursiveall" matches RecursiveAll. The datasheet view is GRID and
            // special. The hidden view with an empty title counts as one for a web part.
            // ViewBaseId=2 is in "2;3". The third WebPart names Old again and is expected to be
            // closed, so it is the part closed above. HasWebParts Min=3 then holds, but not with
            // IgnoreClosed, which leaves two.
            string definition = "<Actions><a:List Url=\"Projects\" ListType=\"100\" Title=\"Projects\"><a:List-Field Name=\"Budget\" Title=\"Budget\" Type=\"Number\"/>"
                + ConditionTests.Set("t-hasview", "<c:HasView Title=\"All Items\"/>") + ConditionTests.Set("f-hasview", "<c:HasView Title=\"Nope\"/>") + "<a:Views><a:DefaultView>"
                + ConditionTests.Set("t-visible", "<c:IsViewVisible/>") + ConditionTests.Set("f-hidden", "<c:IsViewHidden/>") + ConditionTests.Set("f-grouped", "<c:IsViewGrouped/>")
                + ConditionTests.Set("f-filtered", "<c:IsViewFiltered/>") + ConditionTests.Set("f-sorted", "<c:IsViewSorted/>") + ConditionTests.Set("t-html", "<c:IsHtmlView/>")
                + ConditionTests.Set("t-title", "<c:IsViewTitle Title=\"All Items\"/>") + ConditionTests.Set("f-title", "<c:IsViewTitle Title=\"Other\"/>")
                + ConditionTests.Set("t-nostyle", "<c:IsViewStyle/>") + ConditionTests.Set("f-style", "<c:IsViewStyle Style=\"17\"/>")
                + ConditionTests.Set("t-url", "<c:IsViewUrl Pattern=\"^allitems\\.aspx$\"/>") + ConditionTests.Set("f-url", "<c:IsViewUrl Pattern=\"^Other\"/>")
                + ConditionTests.Set("t-type", "<c:IsViewType Type=\"html\"/>") + ConditionTests.Set("f-explorer", "<c:IsViewType Type=\"EXPLORER\"/>") + ConditionTests.Set("f-special", "<c:IsSpecialView/>")
                + ConditionTests.Set("f-baseid", "<c:IsViewBaseID BaseId=\"2;3\"/>") + ConditionTests.Set("f-client", "<c:ViewRequiresClient/>")
                + ConditionTests.Set("t-toplevel", "<c:IsViewScope Scope=\"TopLevel\"/>") + ConditionTests.Set("f-recursive", "<c:IsViewScope Scope=\"Recursive\"/>")
                + ConditionTests.Set("t-allct", "<c:IsViewContentType/>") + ConditionTests.Set("f-itemct", "<c:IsViewContentType ContentType=\"Item\"/>")
                + ConditionTests.Set("f-viewfield", "<c:HasViewField/>") + ConditionTests.Set("f-forwebpart", "<c:IsViewForWebpart/>")
                + ConditionTests.Set("t-viewpage", "<c:HasPageSetupPath Path=\"pages\\viewpage.aspx\"/>") + "</a:DefaultView>"
                + "<a:View Title=\"Big\" ViewFields=\"Title;Budget\" Scope=\"RecursiveAll\" Hidden=\"true\" Query=\"" + query + "\">"
                + ConditionTests.Set("f-visible", "<c:IsViewVisible/>") + ConditionTests.Set("t-hidden", "<c:IsViewHidden/>") + ConditionTests.Set("t-grouped", "<c:IsViewGrouped/>")
                + ConditionTests.Set("t-filtered", "<c:IsViewFiltered/>") + ConditionTests.Set("t-sorted", "<c:IsViewSorted/>") + ConditionTests.Set("f-toplevel", "<c:IsViewScope Scope=\"TopLevel\"/>")
                + ConditionTests.Set("t-recursiveall", "<c:IsViewScope Scope=\"recursiveall\"/>") + "</a:View>"
                + "<a:DatasheetView Title=\"Sheet\" ViewFields=\"Title\">" + ConditionTests.Set("f-html", "<c:IsHtmlView/>") + ConditionTests.Set("t-grid", "<c:IsViewType Type=\"GRID\"/>")
                + ConditionTests.Set("t-special", "<c:IsSpecialView/>") + "</a:DatasheetView>"
                + "<a:View Title=\"\" Hidden=\"true\" ViewFields=\"Title\">" + ConditionTests.Set("t-forwebpart", "<c:IsViewForWebpart/>") + "</a:View>"
                + "<a:View Title=\"Base\" ViewBaseId=\"2\" ViewFields=\"Title\">" + ConditionTests.Set("t-baseid", "<c:IsViewBaseID BaseId=\"2;3\"/>") + "</a:View></a:Views></a:List>"
                + "<a:DocumentLibrary Url=\"Pages\" Title=\"Pages\"><a:TextFile Name=\"home.aspx\" Content=\"&lt;html/&gt;\">" + ConditionTests.Set("f-page-webparts", "<c:HasWebParts/>")
                + "<a:WebParts><a:WebPart Type=\"CONTENTEDITOR\" Title=\"News\" Zone=\"Left\">"
                + ConditionTests.Set("t-wptype", "<c:IsWebPartType Type=\"Microsoft.SharePoint.WebPartPages.ContentEditorWebPart\"/>")
                + ConditionTests.Set("f-wptype", "<c:IsWebPartType Type=\"Microsoft.SharePoint.WebPartPages.XsltListViewWebPart\"/>")
                + ConditionTests.Set("t-zone", "<c:IsWebPartZone Zone=\"left\"/>") + ConditionTests.Set("f-zone", "<c:IsWebPartZone Zone=\"Main\"/>")
                + ConditionTests.Set("t-wpvisible", "<c:IsWebPartVisible/>") + ConditionTests.Set("f-wpclosed", "<c:IsWebPartClosed/>") + "</a:WebPart>"
                + "<a:WebPart Type=\"CONTENTEDITOR\" Title=\"Old\"><a:WebPart-Close><Close><c:True/></Close></a:WebPart-Close></a:WebPart>"
                + "<a:WebPart Title=\"Old\">" + ConditionTests.Set("f-wpvisible", "<c:IsWebPartVisible/>") + ConditionTests.Set("t-wpclosed", "<c:IsWebPartClosed/>") + "</a:WebPart>"
                + "<a:WebPart List=\"Lists/Projects\" Zone=\"Right\"/>"
                + ConditionTests.Set("t-webparts", "<c:HasWebParts Min=\"3\"/>") + ConditionTests.Set("f-webparts", "<c:HasWebParts Min=\"3\" IgnoreClosed=\"true\"/>")
                + ConditionTests.Set("t-oftype", "<c:HasWebPartsOfType Type=\"Microsoft.SharePoint.WebPartPages.XsltListViewWebPart\"/>")
                + ConditionTests.Set("f-oftype", "<c:HasWebPartsOfType Type=\"Microsoft.SharePoint.WebPartPages.ScriptEditorWebPart\"/>")
                + "</a:WebParts>" + ConditionTests.Set("t-page-webparts", "<c:HasWebParts/>") + "</a:TextFile></a:DocumentLibrary></Actions>";
            // HasWebParts on home.aspx is checked before the WebParts action, when the page has
            // none, and after it, when it holds.
            Assert.DoesNotContain("[Error]", ConditionTests.Check(definition, ProvisioningTests.Provision<HostedProvisioningJob>(definition, false)));
        }
    }
}
