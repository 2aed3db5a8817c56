<%@ Page Language="C#" AutoEventWireup="false" Inherits="BrineRia.SharePointExtensions.PropertyAdmin.FarmPropertyPage" %>
<%@ Register TagPrefix="brx" Namespace="BrineRia.SharePointExtensions.PropertyAdmin" Assembly="BrineRia.SharePointExtensions" %>
<%@ Register TagPrefix="brx" TagName="Access" Src="~/_controltemplates/15/BrineRia/AccessConfigurationUserControl.ascx" %>
<html>
<head runat="server"><title>Farm properties</title></head>
<body>
<form id="form1" runat="server">
<h1><asp:Label ID="LabelWebTitle" runat="server" /></h1>
<asp:Label ID="lblError" runat="server" Visible="false" />
<asp:Label ID="lblStackTrace" runat="server" Visible="false" />
<p>Proxy address <asp:TextBox ID="TxtProxy" runat="server" /></p>
<p>Proxy account <brx:Access ID="AccessProxy" runat="server" CryptPassword="farm" /></p>
<brx:PropertyMapper ID="propertyMapping" runat="server">
  <brx:PropertyMapping InputControl="TxtProxy" Property="BrineRia.ProxyAddress" />
  <brx:PropertyMapping InputControl="AccessProxy" Property="BrineRia.ProxyAccess" />
</brx:PropertyMapper>
<asp:Button ID="Save" runat="server" Text="Save" />
</form>
</body>
</html>
