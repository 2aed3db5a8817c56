<%@ Page Language="C#" Inherits="BrineRia.SharePointExtensions.Provisioning.SetupOperationPage" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<script runat="server">
// The definitions of last resort are the sub-folders of the page's folder: MapPath(null) is that folder under .NET
// but the application's root under Mono, so the page names it as ".".
protected override string GetGalleryConfigurationPath(BrineRia.SharePointExtensions.Galleries.GalleryContext gctx) { return MapPath("."); }
</script>
<html>
<head runat="server"><title>Run a setup definition</title></head>
<body>
<form id="form1" runat="server">
<asp:Panel ID="MessagePanel" runat="server">The setup reported: <asp:Label ID="MessageLabel" runat="server" /></asp:Panel>
<p>Site collection: <SharePoint:SiteAdministrationSelector ID="SiteSelector" runat="server" /></p>
<p>Setup definition: <asp:DropDownList ID="LstOperation" runat="server" DataTextField="Title" DataValueField="Key" /></p>
<asp:Button ID="BtnRun" runat="server" Text="Run" />
</form>
</body>
</html>
