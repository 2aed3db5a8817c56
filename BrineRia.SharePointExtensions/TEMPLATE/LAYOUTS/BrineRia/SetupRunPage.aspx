<%@ Page Language="C#" Inherits="BrineRia.SharePointExtensions.Provisioning.Jobs.SetupRunPage" %>
<html>
<head runat="server"><title>Setup job</title></head>
<body>
<form id="form1" runat="server">
<table>
<tr><td>Job installed</td><td><%# JobInstalled %></td></tr>
<tr><td>Last run</td><td><%# JobLastRun %></td></tr>
<tr><td>Next run</td><td><%# JobNextRun %></td></tr>
<tr><td>Queued work items</td><td><%# JobWorkItems %></td></tr>
</table>
<asp:Label ID="LblMessage" runat="server" />
<p><asp:DropDownList ID="LstOperation" runat="server" DataTextField="Title" DataValueField="Key" DataSource='<%# Gallery?.GetGalleryItems() %>' /></p>
<asp:Button ID="BtnInstall" runat="server" Text="Install job" />
<asp:Button ID="BtnRun" runat="server" Text="Run" />
<asp:Button ID="BtnRunNow" runat="server" Text="Run now" />
</form>
</body>
</html>
