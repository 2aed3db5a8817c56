<%@ Page Inherits="Microsoft.SharePoint.Publishing.PublishingLayoutPage" %>
<%-- Stand-in for a publishing page layout: the stand-in keeps layouts and pages, it does not render them. --%>
