<%@ Page Language="C#" AutoEventWireup="false" Inherits="BrineRia.SharePointExtensions.Galleries.GalleriesSettingsPage" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<html>
<head runat="server"><title>Galleries</title></head>
<body>
<form id="form1" runat="server">
<p>Web application <SharePoint:WebApplicationSelector ID="Selector" runat="server" /></p>
<p>
<SharePoint:ToolBarButton ID="buttonAddSearchTab" runat="server" Text="Add gallery" NavigateUrl='<%# "ModifyGallerySettingsPage.aspx?Mode=Add&WebApplicationId=" + Selector.CurrentId %>' />
<SharePoint:ToolBarButton ID="buttonSave" runat="server" Text="Write to web.config" />
<SharePoint:ToolBarButton ID="buttonReset" runat="server" Text="Remove from web.config" />
<SharePoint:ToolBarButton ID="buttonBack" runat="server" Text="Back" NavigateUrl="settings.aspx" />
</p>
<table>
<tr><th>Name</th><th>Title</th><th>Type</th><th>URL</th><th>List</th><th>View</th><th></th></tr>
<asp:Repeater ID="GalleryRepeater" runat="server" DataSource="<%# GalleryConfigurations %>">
<ItemTemplate><tr><td><%# Eval("Name") %></td><td><%# Eval("Title") %></td><td><%# Eval("GalleryType") %></td><td><%# Eval("Url") %></td><td><%# Eval("List") %></td><td><%# Eval("View") %></td>
<td><a href='ModifyGallerySettingsPage.aspx?Mode=Edit&amp;gallery=<%# HttpUtility.UrlEncode((string)Eval("Name")) %>&amp;WebApplicationId=<%# Selector.CurrentId %>'>Edit</a>
<a href='ModifyGallerySettingsPage.aspx?Mode=Delete&amp;gallery=<%# HttpUtility.UrlEncode((string)Eval("Name")) %>&amp;WebApplicationId=<%# Selector.CurrentId %>'>Delete</a></td></tr></ItemTemplate>
</asp:Repeater>
</table>
</form>
</body>
</html>
