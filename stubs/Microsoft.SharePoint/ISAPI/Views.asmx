<%@ WebService Language="C#" Class="Microsoft.SharePoint.SoapServer.Views, Microsoft.SharePoint" %>
