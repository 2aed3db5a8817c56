<%@ Page Language="C#" Inherits="BrineRia.SharePointExtensions.Pages.SystemInfoPage" %>
<html>
<head runat="server"><title>System information</title></head>
<body>
<form id="form1" runat="server">
<table>
<tr><td>Proxy enabled</td><td><%# ProxyEnabled %></td></tr>
<tr><td>Proxy address</td><td><%# ProxyAddress %></td></tr>
<tr><td>Bypass proxy for local addresses</td><td><%# ProxyBypassLocal %></td></tr>
<tr><td>Bypass list</td><td><%# ProxyBypass %></td></tr>
</table>
</form>
</body>
</html>
