<%@ Page Language="C#" Inherits="BrineRia.SharePointExtensions.Pages.VersionInfoPage" %>
<html>
<head runat="server"><title>Version information</title></head>
<body>
<form id="form1" runat="server">
<table>
<tr><td>BrineRia.Logging</td><td><%# LoggingVersion %></td></tr>
<tr><td>BrineRia.Utils</td><td><%# UtilsVersion %></td></tr>
<tr><td>BrineRia.SharePointExtensions</td><td><%# SpexUtilsVersion %></td></tr>
</table>
</form>
</body>
</html>
