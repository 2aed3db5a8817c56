<%@ Control Language="C#" Inherits="BrineRia.SharePointExtensions.Provisioning.WebControls.NewSitePanel" %>
<p>Setup definition <asp:DropDownList ID="LstTemplate" runat="server" DataTextField="Title" DataValueField="Key" /></p>
