<%@ WebService Language="C#" Class="Microsoft.SharePoint.SoapServer.Lists, Microsoft.SharePoint" %>
