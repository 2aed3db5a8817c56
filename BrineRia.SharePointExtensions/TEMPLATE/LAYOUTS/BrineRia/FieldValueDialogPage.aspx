<%@ Page Language="C#" MasterPageFile="~/_layouts/15/dialog.master" Inherits="BrineRia.SharePointExtensions.Pages.FieldValueDialogPage" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><asp:Literal ID="dialogTitle" runat="server" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<SharePoint:ScriptLink ID="ScriptLink1" runat="server" Name="sp.js" OnDemand="true" />
<SharePoint:ScriptLink ID="ScriptLink2" runat="server" Name="BrineRia/BrineRia.Dialogs.js" />
<SharePoint:FormDigest ID="FormDigest1" runat="server" />
<asp:Image ID="queryBuilderIcon" runat="server" />
<p><asp:Literal ID="dialogDescription" runat="server" /></p>
<p>Column: <asp:Label ID="lblColumnName" runat="server" /> (<asp:Label ID="lblColumnType" runat="server" />)</p>
<asp:Panel ID="pnlEditContainer" runat="server" />
</asp:Content>
