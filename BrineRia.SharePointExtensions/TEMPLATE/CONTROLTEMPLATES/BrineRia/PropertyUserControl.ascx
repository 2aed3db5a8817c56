<%@ Control Language="C#" AutoEventWireup="false" Inherits="BrineRia.SharePointExtensions.PropertyAdmin.PropertyUserControl" %>
<%@ Register TagPrefix="brx" Namespace="BrineRia.SharePointExtensions.PropertyAdmin" Assembly="BrineRia.SharePointExtensions" %>
<asp:Label ID="lblError" runat="server" Visible="false" />
<p>Department <asp:TextBox ID="TxtDepartment" runat="server" /></p>
<brx:PropertyMapper ID="propertyMapping" runat="server">
  <brx:PropertyMapping InputControl="TxtDepartment" Property="department" IsRemoveEmpty="true" />
</brx:PropertyMapper>
