<%@ Page Language="C#" AutoEventWireup="true" Inherits="BrineRia.SharePointExtensions.Wiki.Import.Word.ImportPage" %>
<html>
<head runat="server"><title>Import a Word document</title></head>
<body>
<form id="form1" runat="server" enctype="multipart/form-data">
<p>Word document <asp:FileUpload ID="FileUpload1" runat="server" /></p>
<asp:RadioButtonList ID="rbSplitChoice" runat="server">
  <asp:ListItem Value="1" Text="One page" />
  <asp:ListItem Value="2" Text="A page for each heading" />
  <asp:ListItem Value="3" Text="A page for each section" />
</asp:RadioButtonList>
<p><asp:CheckBox ID="cbStripCover" runat="server" Text="Remove the cover page" />
<asp:CheckBox ID="cbStripTOC" runat="server" Text="Remove the table of contents" />
<asp:CheckBox ID="cbStripFooter" runat="server" Text="Remove headers and footers" /></p>
<p>Image library <asp:DropDownList ID="ddImageLibrary" runat="server" /></p>
<asp:Button ID="btImport" runat="server" Text="Import" OnClick="btImport_Clicked" />
<p><asp:Label ID="lblMessage" runat="server" /></p>
</form>
</body>
</html>
