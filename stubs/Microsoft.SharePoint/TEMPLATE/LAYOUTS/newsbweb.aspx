<%@ Page Language="C#" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Microsoft.SharePoint.Utilities" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- Stand-in for SharePoint's new web page: title, URL name and template of a web under the current one; the
     controls of the delegate control CreateSitePanel1 are told when the form starts and when the new web is saved. --%>
<script runat="server">
protected override void OnLoad(EventArgs e)
{
    base.OnLoad(e);
    if (!IsPostBack)
    {
        CreateSitePanel1.OnFormInit(null);
    }
}

protected void BtnCreate_Click(object sender, EventArgs e)
{
    SPWeb web = SPContext.Current.Web.Webs.Add(TxtName.Text, TxtTitle.Text, TxtDescription.Text, 1033, TxtTemplate.Text, false, false);
    CreateSitePanel1.OnFormSave(web);
    SPUtility.Redirect(web.Url, SPRedirectFlags.Trusted, Context);
}
</script>
<html>
<head runat="server"><title>New site</title></head>
<body>
<form id="form1" runat="server">
<p>Title <asp:TextBox ID="TxtTitle" runat="server" /></p>
<p>Description <asp:TextBox ID="TxtDescription" runat="server" /></p>
<p>URL name <asp:TextBox ID="TxtName" runat="server" /></p>
<p>Template <asp:TextBox ID="TxtTemplate" runat="server" Text="STS#0" /></p>
<SharePoint:DelegateControl ID="CreateSitePanel1" runat="server" ControlId="CreateSitePanel1" AllowMultipleControls="true" />
<asp:Button ID="BtnCreate" runat="server" Text="Create" OnClick="BtnCreate_Click" />
</form>
</body>
</html>
