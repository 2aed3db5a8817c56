<%@ Control Language="C#" AutoEventWireup="false" Inherits="BrineRia.SharePointExtensions.PropertyAdmin.AccessConfigurationUserControl" %>
User <asp:TextBox ID="TxtUser" runat="server" />
Domain <asp:TextBox ID="TxtDomain" runat="server" />
Password <asp:TextBox ID="TxtPassword" runat="server" TextMode="Password" />
