<%@ Page Language="C#" AutoEventWireup="false" Inherits="BrineRia.SharePointExtensions.Galleries.ModifyGallerySettingsPage" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<html>
<head runat="server"><title>Gallery</title></head>
<body>
<form id="form1" runat="server">
<p>Web application <SharePoint:WebApplicationSelector ID="Selector" runat="server" /></p>
<table>
<tr><td>Name</td><td><asp:TextBox ID="nameTextBox" runat="server" /></td></tr>
<tr><td>Title</td><td><asp:TextBox ID="titleTextBox" runat="server" /></td></tr>
<tr><td>Type (Server, Site, Directory, DirectoryList, Download, File, Resource, Remote)</td><td><asp:TextBox ID="typeTextBox" runat="server" /></td></tr>
<tr><td>URL</td><td><asp:TextBox ID="targetPageTextBox" runat="server" /></td></tr>
<tr><td>List</td><td><asp:TextBox ID="listTextBox" runat="server" /></td></tr>
<tr><td>View</td><td><asp:TextBox ID="viewTextBox" runat="server" /></td></tr>
</table>
<asp:Button ID="buttonOk" runat="server" Text="OK" />
</form>
</body>
</html>
