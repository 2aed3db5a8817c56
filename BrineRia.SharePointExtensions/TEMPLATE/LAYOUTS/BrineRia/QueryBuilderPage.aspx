<%@ Page Language="C#" MasterPageFile="~/_layouts/15/dialog.master" Inherits="BrineRia.SharePointExtensions.Pages.QueryBuilderPage" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="BrineRia" Namespace="BrineRia.SharePointExtensions.Pages" Assembly="BrineRia.SharePointExtensions" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><asp:Literal ID="dialogTitle" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<SharePoint:ScriptLink ID="ScriptLink1" runat="server" Name="sp.js" OnDemand="true" />
<SharePoint:ScriptLink ID="ScriptLink2" runat="server" Name="sp.ui.dialog.js" OnDemand="true" />
<SharePoint:ScriptLink ID="ScriptLink3" runat="server" Name="core.js" OnDemand="true" />
<SharePoint:ScriptLink ID="ScriptLink4" runat="server" Name="BrineRia/BrineRia.Dialogs.js" />
<SharePoint:FormDigest ID="FormDigest1" runat="server" />
<asp:Image ID="queryBuilderIcon" runat="server" />
<p><asp:Literal ID="dialogDescription" runat="server" /></p>
<asp:HiddenField ID="qbView" runat="server" />
<asp:HiddenField ID="qbQuery" runat="server" />
<asp:HiddenField ID="qbError" runat="server" />
<asp:Panel ID="pnlViewContainer" runat="server" Visible="false">
  <h3>View fields</h3>
  <asp:ListBox ID="lboxPossibleViewFields" runat="server" SelectionMode="Multiple" />
  <asp:ImageButton ID="ibtnViewFieldsMoveRight" runat="server" AlternateText="Add" OnClick="ibtnViewFieldsMoveRight_Click" />
  <asp:ImageButton ID="ibtnViewFieldsMoveLeft" runat="server" AlternateText="Remove" OnClick="ibtnViewFieldsMoveLeft_Click" />
  <asp:ListBox ID="lboxViewFields" runat="server" SelectionMode="Multiple" />
  <asp:ImageButton ID="ibtnViewFieldsMoveUp" runat="server" AlternateText="Up" OnClick="ibtnViewFieldsMoveUp_Click" />
  <asp:ImageButton ID="ibtnViewFieldsMoveDown" runat="server" AlternateText="Down" OnClick="ibtnViewFieldsMoveDown_Click" />
</asp:Panel>
<asp:Panel ID="pnlQueryContainer" runat="server" Visible="false">
  <h3>Where</h3>
  <BrineRia:QueryTreeView ID="tvWhere" runat="server" OnSelectedNodeChanged="tvWhere_SelectedNodeChanged" />
  <asp:ImageButton ID="ibtnWhereMoveUp" runat="server" AlternateText="Up" OnClick="ibtnWhereMoveUp_Click" />
  <asp:ImageButton ID="ibtnWhereMoveDown" runat="server" AlternateText="Down" OnClick="ibtnWhereMoveDown_Click" />
  <asp:ImageButton ID="ibtnWhereAddNest" runat="server" AlternateText="Add And/Or" OnClick="ibtnWhereAddNest_Click" />
  <asp:ImageButton ID="ibtnWhereAddPredicate" runat="server" AlternateText="Add condition" OnClick="ibtnWhereAddPredicate_Click" />
  <asp:ImageButton ID="ibtnWhereRemove" runat="server" AlternateText="Remove" OnClick="ibtnWhereRemove_Click" />
  <asp:Panel ID="pnlEditAndOr" runat="server" Visible="false">
    <asp:Label ID="lblNestType" runat="server" Text="Nest type" AssociatedControlID="ddlQueryNestType" />
    <asp:DropDownList ID="ddlQueryNestType" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlQueryNestType_SelectedIndexChanged">
      <asp:ListItem Value="And" /><asp:ListItem Value="Or" />
    </asp:DropDownList>
  </asp:Panel>
  <asp:Panel ID="pnlEditPredicate" runat="server" Visible="false">
    <asp:DropDownList ID="ddlQueryColumns" runat="server" />
    <asp:DropDownList ID="ddlQueryComparer" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlQueryComparer_SelectedIndexChanged">
      <asp:ListItem Value="Eq" /><asp:ListItem Value="Neq" /><asp:ListItem Value="Gt" /><asp:ListItem Value="Geq" /><asp:ListItem Value="Lt" />
      <asp:ListItem Value="Leq" /><asp:ListItem Value="BeginsWith" /><asp:ListItem Value="Contains" /><asp:ListItem Value="IsNull" /><asp:ListItem Value="IsNotNull" />
    </asp:DropDownList>
    <asp:CheckBox ID="cboxIsUserInput" runat="server" Text="User input" AutoPostBack="true" OnCheckedChanged="cboxIsUserInput_CheckChanged" />
    <asp:TextBox ID="tboxColumnValue" runat="server" />
    <asp:Button ID="btnOpenEditDialog" runat="server" Text="..." />
    <asp:Button ID="btnSaveQuery" runat="server" Text="Save" OnClick="btnSaveQuery_Click" />
    <asp:Label ID="lblQuerySaved" runat="server" Text="Saved." />
  </asp:Panel>
  <h3>Order by</h3>
  <asp:ListBox ID="lboxOrderBy" runat="server" />
  <asp:ImageButton ID="ibtnOrderByMoveUp" runat="server" AlternateText="Up" OnClick="ibtnOrderByMoveUp_Click" />
  <asp:ImageButton ID="ibtnOrderByMoveDown" runat="server" AlternateText="Down" OnClick="ibtnOrderByMoveDown_Click" />
  <asp:ImageButton ID="ibtnOrderByRemove" runat="server" AlternateText="Remove" OnClick="ibtnOrderByRemove_Click" />
  <asp:DropDownList ID="ddlOrderByColumns" runat="server" />
  <asp:DropDownList ID="ddlOrderByDirection" runat="server" />
  <asp:ImageButton ID="ibtnOrderByAdd" runat="server" AlternateText="Add" OnClick="ibtnOrderByAdd_Click" />
</asp:Panel>
</asp:Content>
