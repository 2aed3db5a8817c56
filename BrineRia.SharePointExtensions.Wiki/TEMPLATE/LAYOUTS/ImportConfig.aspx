<%@ Page Language="C#" AutoEventWireup="true" Inherits="BrineRia.SharePointExtensions.Wiki.Import.Word.ImportConfigPage" %>
<html>
<head runat="server"><title>Word import settings</title></head>
<body>
<form id="form1" runat="server" enctype="multipart/form-data">
<p><asp:Label ID="lblError" runat="server" /></p>
<p>Split <asp:DropDownList ID="ddlSplitValue" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlSplitValue_Changed">
  <asp:ListItem Value="1" Text="One page" />
  <asp:ListItem Value="2" Text="A page for each heading" />
  <asp:ListItem Value="3" Text="A page for each section" />
  <asp:ListItem Value="4" Text="Chosen on import" />
</asp:DropDownList></p>
<p><asp:Label ID="lblRemoveCover" runat="server" AssociatedControlID="ddlStripCover" Text="Remove the cover page" />
<asp:DropDownList ID="ddlStripCover" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DropDown_Changed">
  <asp:ListItem Value="1" Text="Always" /><asp:ListItem Value="2" Text="Never" /><asp:ListItem Value="3" Text="Chosen on import" />
</asp:DropDownList></p>
<p><asp:Label ID="lblStripTOC" runat="server" AssociatedControlID="ddlStripTOC" Text="Remove the table of contents" />
<asp:DropDownList ID="ddlStripTOC" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DropDown_Changed">
  <asp:ListItem Value="1" Text="Always" /><asp:ListItem Value="2" Text="Never" /><asp:ListItem Value="3" Text="Chosen on import" />
</asp:DropDownList></p>
<p><asp:Label ID="lblStripFooter" runat="server" AssociatedControlID="ddlStripFooter" Text="Remove headers and footers" />
<asp:DropDownList ID="ddlStripFooter" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DropDown_Changed">
  <asp:ListItem Value="1" Text="Always" /><asp:ListItem Value="2" Text="Never" /><asp:ListItem Value="3" Text="Chosen on import" />
</asp:DropDownList></p>
<asp:GridView ID="gvMapping" runat="server" AutoGenerateColumns="false" DataKeyNames="Id" AllowSorting="true"
    OnRowDeleting="gvMapping_RowDeleting" OnRowEditing="gvMapping_RowEditing" OnRowUpdating="gvMapping_RowUpdating"
    OnRowCancelingEdit="gvMapping_RowCancelingEdit" OnSorting="gvMapping_Sorting">
  <Columns>
    <asp:BoundField DataField="Title" HeaderText="Title" SortExpression="Title" />
    <asp:BoundField DataField="WordStyleName" HeaderText="Word style" SortExpression="WordStyleName" ReadOnly="true" />
    <asp:BoundField DataField="CSSName" HeaderText="CSS" SortExpression="CSSName" />
    <asp:BoundField DataField="OriginFile" HeaderText="From" SortExpression="OriginFile" ReadOnly="true" />
    <asp:CommandField ShowEditButton="true" ShowDeleteButton="true" />
  </Columns>
</asp:GridView>
<asp:Button ID="btAdd" runat="server" Text="Add" OnClick="btAdd_Clicked" />
<asp:Panel ID="divImportStyles" runat="server">
<p>Styles of a Word document <asp:FileUpload ID="fuCheckStyles" runat="server" />
<asp:Button ID="btCheck" runat="server" Text="Read styles" OnClick="btCheck_Clicked" /></p>
<p><asp:Label ID="lblMessage" runat="server" /></p>
<asp:GridView ID="gridTemplate" runat="server" AutoGenerateColumns="false" DataKeyNames="Id">
  <Columns>
    <asp:TemplateField><ItemTemplate><asp:CheckBox ID="RowLevelCheckBox" runat="server" /></ItemTemplate></asp:TemplateField>
    <asp:BoundField DataField="WordStyleName" HeaderText="Word style" />
    <asp:BoundField DataField="Title" HeaderText="Title" />
  </Columns>
</asp:GridView>
<asp:ImageButton ID="btTake" runat="server" AlternateText="Take the chosen styles" OnClick="btTake_Clicked" />
</asp:Panel>
</form>
</body>
</html>
