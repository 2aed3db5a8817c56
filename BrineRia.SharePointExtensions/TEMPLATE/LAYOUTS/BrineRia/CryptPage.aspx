<%@ Page Language="C#" Inherits="BrineRia.SharePointExtensions.Pages.CryptPage" %>
<%@ Register TagPrefix="BrineRia" Namespace="BrineRia.Common.Security" Assembly="BrineRia.Common" %>
<html>
<head runat="server"><title>Encrypt a value</title></head>
<body>
<form id="form1" runat="server">
<BrineRia:CryptControl ID="crypt" runat="server" />
</form>
</body>
</html>
