<%@ Page Language="C#" AutoEventWireup="false" Inherits="BrineRia.SharePointExtensions.PropertyAdmin.WebApplicationPropertyPage" %>
<%@ Register TagPrefix="brx" Namespace="BrineRia.SharePointExtensions.PropertyAdmin" Assembly="BrineRia.SharePointExtensions" %>
<%@ Register TagPrefix="brx" TagName="Access" Src="~/_controltemplates/15/BrineRia/AccessConfigurationUserControl.ascx" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<html>
<head runat="server"><title>Web application properties</title></head>
<body>
<form id="form1" runat="server">
<h1><asp:Label ID="LabelWebTitle" runat="server" /></h1>
<asp:Label ID="lblError" runat="server" Visible="false" />
<asp:Label ID="lblStackTrace" runat="server" Visible="false" />
<p>Web application <SharePoint:WebApplicationSelector ID="Selector" runat="server" /></p>
<p>Gallery account <brx:Access ID="AccessGallery" runat="server" CryptPassword="farm" /></p>
<p>Allow elevated setup (condition) <asp:TextBox ID="TxtAllowElevated" runat="server" /></p>
<brx:PropertyMapper ID="propertyMapping" runat="server">
  <brx:PropertyMapping InputControl="AccessGallery" Property="BrineRia.GalleryAccess" />
  <brx:PropertyMapping InputControl="TxtAllowElevated" Property="BrineRia.Provisioning.AllowElevated" IsRemoveEmpty="true" />
</brx:PropertyMapper>
<asp:Button ID="Save" runat="server" Text="Save" />
</form>
</body>
</html>
