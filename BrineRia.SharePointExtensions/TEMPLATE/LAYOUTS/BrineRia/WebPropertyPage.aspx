<%@ Page Language="C#" AutoEventWireup="false" Inherits="BrineRia.SharePointExtensions.PropertyAdmin.WebPropertyPage" %>
<%@ Register TagPrefix="brx" Namespace="BrineRia.SharePointExtensions.PropertyAdmin" Assembly="BrineRia.SharePointExtensions" %>
<html>
<head runat="server"><title>Site properties</title></head>
<body>
<form id="form1" runat="server">
<h1><asp:Label ID="LabelWebTitle" runat="server" /></h1>
<asp:Label ID="lblError" runat="server" Visible="false" />
<asp:Label ID="lblStackTrace" runat="server" Visible="false" />
<p>Department <asp:TextBox ID="TxtDepartment" runat="server" /></p>
<p>Service key (encrypted) <asp:TextBox ID="TxtServiceKey" runat="server" /></p>
<brx:PropertyMapper ID="propertyMapping" runat="server">
  <brx:PropertyMapping InputControl="TxtDepartment" Property="department" IsRemoveEmpty="true" />
  <brx:PropertyMapping InputControl="TxtServiceKey" Property="BrineRia.ServiceKey" Encryption="farm" IsRemoveEmpty="true" />
</brx:PropertyMapper>
<asp:Button ID="Save" runat="server" Text="Save" />
</form>
</body>
</html>
