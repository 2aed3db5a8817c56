<%@ Page Language="C#" AutoEventWireup="false" Inherits="BrineRia.SharePointExtensions.Pages.ScriptExtensionsSettingsPage" %>
<html>
<head runat="server"><title>Script extensions</title></head>
<body>
<form id="form1" runat="server">
<h1><%= FeatureTitle %></h1>
<p><%= FeatureDescription %></p>
<asp:Label ID="lblError" runat="server" Visible="false" />
<p>Scripts (module#version;...) <asp:TextBox ID="TxtSettings" runat="server" Columns="80" /></p>
<asp:Button ID="Save" runat="server" Text="Save" />
</form>
</body>
</html>
