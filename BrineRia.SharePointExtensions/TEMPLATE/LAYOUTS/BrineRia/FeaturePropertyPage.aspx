<%@ Page Language="C#" AutoEventWireup="false" Inherits="BrineRia.SharePointExtensions.PropertyAdmin.FeaturePropertyPage" %>
<%@ Register TagPrefix="brx" Namespace="BrineRia.SharePointExtensions.PropertyAdmin" Assembly="BrineRia.SharePointExtensions" %>
<html>
<head runat="server"><title>Feature properties</title></head>
<body>
<form id="form1" runat="server">
<h1><asp:Label ID="LabelWebTitle" runat="server" /></h1>
<asp:Label ID="lblError" runat="server" Visible="false" />
<asp:Label ID="lblStackTrace" runat="server" Visible="false" />
<h2><%# FeatureTitle %></h2>
<p><%# FeatureDescription %></p>
<asp:PlaceHolder runat="server" Visible="<%# !IsFeatureActivated %>"><p>The feature is not activated here.</p></asp:PlaceHolder>
<p>Setup definition <asp:TextBox ID="TxtDefinitionPath" runat="server" /></p>
<brx:PropertyMapper ID="propertyMapping" runat="server">
  <brx:PropertyMapping InputControl="TxtDefinitionPath" Property="DefinitionPath" />
</brx:PropertyMapper>
<asp:Button ID="Save" runat="server" Text="Save" />
</form>
</body>
</html>
