<%@ Control Language="C#" Inherits="BrineRia.SharePointExtensions.WebControls.ScriptExtensionsUserControl" %>
