// The SharePoint host: does SharePoint's part for the project's code, with the stand-in of stubs/Microsoft.SharePoint.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Navigation;

namespace SharePointHost
{
    /// <summary>
    /// Prints the farm, the web application and the site collection as plain indented text.
    /// </summary>
    public static partial class SiteDumper
    {
        public static void Dump(TextWriter output, SPFarm farm, SPWebApplication webApplication, SPSite site)
        {
            output.WriteLine("farm " + farm.Id);
            WriteHashtable(output, "  ", farm.Properties);
            WriteFeatures(output, "  ", SPWebService.ContentService.Features);
            WriteDocumentParsers(output, SPWebService.ContentService);
            output.WriteLine("web application " + webApplication.Name);
            WriteHashtable(output, "  ", webApplication.Properties);
            WriteWebApplicationSettings(output, webApplication);
            WriteFeatures(output, "  ", webApplication.Features);
            foreach (SPJobDefinition job in webApplication.JobDefinitions)
            {
                output.WriteLine("  job " + job.Name + " \"" + job.Title + "\"");
            }
            WriteSite(output, site);
            foreach (SPSite other in webApplication.Sites)
            {
                if (other.ID != site.ID)
                {
                    WriteSite(output, other);
                }
            }
        }

        private static void WriteSite(TextWriter output, SPSite site)
        {
            output.WriteLine("site " + site.Url + (site.Audit.AuditFlags == SPAuditMaskType.None ? "" : " audit " + site.Audit.AuditFlags));
            WriteFeatures(output, "  ", site.Features);
            WriteEventReceivers(output, "  ", site.EventReceivers);
            WriteCustomActions(output, "  ", site.UserCustomActions);
            if (site.PortalUrl != null || site.PortalName != null)
            {
                output.WriteLine("  portal \"" + site.PortalName + "\" " + site.PortalUrl);
            }
            foreach (SPWeb web in site.AllWebs)
            {
                WriteWeb(output, web);
            }
            output.WriteLine("  groups");
            foreach (SPGroup group in site.RootWeb.SiteGroups)
            {
                output.WriteLine("    " + group.ID + " \"" + group.Name + "\" owner \"" + (group.Owner == null ? "" : group.Owner.Name) + "\"" + GroupSettings(group));
                foreach (SPUser user in group.Users)
                {
                    output.WriteLine("      member " + user.LoginName);
                }
            }
            output.WriteLine("  users");
            foreach (SPUser user in site.RootWeb.SiteUsers)
            {
                output.WriteLine("    " + user.ID + " " + user.LoginName + " \"" + user.Name + "\"" + (user.IsSiteAdmin ? " site admin" : "") + (user.IsHiddenInUI ? " hidden" : ""));
            }
            WriteAppPrincipals(output, site);
        }

        private static void WriteWeb(TextWriter output, SPWeb web)
        {
            output.WriteLine("  web " + web.ServerRelativeUrl + " \"" + web.Title + "\" " + web.WebTemplate + "#" + web.Configuration + " lcid " + web.Language);
            WriteWebSettings(output, web);
            foreach (DictionaryEntry property in web.Properties)
            {
                output.WriteLine("    property " + property.Key + " = " + property.Value);
            }
            WriteFeatures(output, "    ", web.Features);
            WriteEventReceivers(output, "    ", web.EventReceivers);
            WriteCustomActions(output, "    ", web.UserCustomActions);
            WriteGroup(output, "owner group", web.AssociatedOwnerGroup);
            WriteGroup(output, "member group", web.AssociatedMemberGroup);
            WriteGroup(output, "visitor group", web.AssociatedVisitorGroup);
            WriteWebSecurity(output, web);
            WriteNavigation(output, "quick launch", web.Navigation.QuickLaunch, "      ");
            WriteNavigation(output, "top bar", web.Navigation.TopNavigationBar, "      ");
            WriteNavigation(output, "search", web.Navigation.SearchNav, "      ");
            WriteSiteColumnsAndContentTypes(output, web);
            foreach (SPList list in web.Lists)
            {
                WriteList(output, list);
            }
            WriteWebFolders(output, web.RootFolder);
            if (web.RootFolder.Files.Count > 0)
            {
                output.WriteLine("    folder " + web.RootFolder.ServerRelativeUrl);
            }
            foreach (SPFile file in web.RootFolder.Files)
            {
                WriteFile(output, file);
            }
        }

        /// <summary>
        /// The web's own folders, outside lists and not on the way to one, with their properties and files.
        /// </summary>
        private static bool WriteWebFolders(TextWriter output, SPFolder folder)
        {
            bool holdsList = false;
            foreach (SPFolder subFolder in folder.SubFolders)
            {
                holdsList |= subFolder.ParentListId != Guid.Empty || WriteWebFolders(output, subFolder);
            }
            if (!holdsList && folder.ParentFolder != null)
            {
                output.WriteLine("    folder " + folder.ServerRelativeUrl);
                WriteHashtable(output, "      ", folder.Properties);
                foreach (SPFile file in folder.Files)
                {
                    WriteFile(output, file);
                }
            }
            return holdsList;
        }

        /// <summary>
        /// The web's settings that differ from a new web's (description, pages, look, languages, access).
        /// </summary>
        private static void WriteWebSettings(TextWriter output, SPWeb web)
        {
            string cultures = "";
            foreach (CultureInfo culture in web.SupportedUICultures)
            {
                cultures += (cultures.Length == 0 ? "" : ",") + culture.Name;
                string title = web.TitleResource.GetValueForUICulture(culture);
                if (title != null && title != web.Title)
                {
                    output.WriteLine("    title " + culture.Name + " \"" + title + "\"");
                }
            }
            string[] settings = {
                "description", "\"" + web.Description + "\"", web.Description,
                "master", web.MasterUrl + " custom " + web.CustomMasterUrl, "always",
                "alternate css", web.AlternateCssUrl, web.AlternateCssUrl,
                "logo", web.SiteLogoUrl, web.SiteLogoUrl,
                "welcome page", web.RootFolder.WelcomePage, web.RootFolder.WelcomePage,
                "locale", web.Locale.Name + " time zone " + web.RegionalSettings.TimeZone.ID + " cultures " + cultures + (web.IsMultilingual ? " multilingual" : ""), "always",
                "minimal download", "on", web.EnableMinimalDownload ? "on" : "",
                "anonymous", web.AnonymousState.ToString(), web.AnonymousState == SPWeb.WebAnonymousState.Disabled ? "" : "on",
                "request access", web.RequestAccessEmail, web.RequestAccessEmail };
            for (int i = 0; i < settings.Length; i += 3)
            {
                if (!string.IsNullOrEmpty(settings[i + 2]))
                {
                    output.WriteLine("    " + settings[i] + " " + settings[i + 1]);
                }
            }
        }

        private static void WriteList(TextWriter output, SPList list)
        {
            output.WriteLine("    list \"" + list.Title + "\" " + list.BaseTemplate + " items " + list.ItemCount
                + (list.OnQuickLaunch ? " quicklaunch" : "") + (list.HasUniqueRoleAssignments ? " unique-permissions" : ""));
            output.WriteLine("      url " + list.RootFolder.ServerRelativeUrl + (string.IsNullOrEmpty(list.Description) ? "" : " description \"" + list.Description + "\""));
            string settings = ListSettings(list);
            if (settings.Length > 0)
            {
                output.WriteLine("      settings" + settings);
            }
            WriteHashtable(output, "      ", list.RootFolder.Properties);
            foreach (SPField field in list.Fields)
            {
                if (field.Hidden)
                {
                    continue;
                }
                string extra = field is SPFieldText ? " max " + ((SPFieldText)field).MaxLength : "";
                output.WriteLine("      field " + field.InternalName + " \"" + field.Title + "\" " + field.TypeAsString + extra
                    + (field.ReadOnlyField ? " read-only" : "") + (field.Required ? " required" : "") + FieldDetails(field));
            }
            foreach (SPView view in list.Views)
            {
                string fields = "";
                foreach (string name in view.ViewFields)
                {
                    fields += (fields.Length == 0 ? "" : ",") + name;
                }
                output.WriteLine("      view \"" + view.Title + "\"" + (view.DefaultView ? " default" : "") + " fields " + fields + (view.Query.Length == 0 ? "" : " query " + view.Query) + ViewDetails(view));
            }
            if (list.ContentTypesEnabled)
            {
                foreach (SPContentType contentType in list.ContentTypes)
                {
                    WriteContentType(output, "      ", contentType);
                }
            }
            if (list.HasUniqueRoleAssignments)
            {
                WriteRoleAssignments(output, "      ", list.RoleAssignments);
            }
            WriteEventReceivers(output, "      ", list.EventReceivers);
            WriteCustomActions(output, "      ", list.UserCustomActions);
            WriteFiles(output, list.RootFolder);
            foreach (SPListItem item in list.Items)
            {
                output.WriteLine("      item " + item.ID);
                if (item.HasUniqueRoleAssignments)
                {
                    WriteRoleAssignments(output, "        ", item.RoleAssignments);
                }
                foreach (SPField field in list.Fields)
                {
                    object value = item[field.Id];
                    if (value != null && field.InternalName != "ID" && !field.Hidden)
                    {
                        output.WriteLine("        " + field.InternalName + " = " + Format(value));
                    }
                }
            }
        }

        /// <summary>
        /// The list's settings that differ from a new list's, and the forms whose URL was set.
        /// </summary>
        private static string ListSettings(SPList list)
        {
            string settings = (list.Hidden ? " hidden" : "")
                + (list.EnableVersioning ? " versioning" + (list.MajorVersionLimit > 0 ? " major-limit " + list.MajorVersionLimit : "") : "")
                + (list.EnableMinorVersions ? " minor-versions" + (list.MajorWithMinorVersionsLimit > 0 ? " minor-limit " + list.MajorWithMinorVersionsLimit : "") : "")
                + (list.EnableModeration ? " approval" : "") + (list.ForceCheckout ? " checkout" : "")
                + (list.EnableAttachments ? "" : " no-attachments") + (list.EnableFolderCreation ? "" : " no-folders")
                + (list.NavigateForFormsPages ? " forms-as-pages" : "") + (list.DefaultItemOpen == DefaultItemOpen.Browser ? " open-in-browser" : "")
                + (list.AllowEveryoneViewItems ? " everyone-views-items" : "") + (list.EnableAssignToEmail ? " assign-to-email" : "")
                + (list.EnablePeopleSelector ? " people-selector" : "") + (list.EnableThrottling ? "" : " no-throttling")
                + (list.ExcludeFromOfflineClient ? " no-offline" : "");
            string[] urls = { list.DefaultDisplayFormUrl, list.DefaultEditFormUrl, list.DefaultNewFormUrl };
            PAGETYPE[] types = { PAGETYPE.PAGE_DISPLAYFORM, PAGETYPE.PAGE_EDITFORM, PAGETYPE.PAGE_NEWFORM };
            for (int i = 0; i < types.Length; i++)
            {
                if (urls[i] != list.Forms[types[i]].ServerRelativeUrl)
                {
                    settings += " " + types[i] + " " + urls[i];
                }
            }
            return settings;
        }

        /// <summary>
        /// A list's form or view page as the list got it (not shown).
        /// </summary>
        private static bool IsUnchangedForm(SPFolder folder, SPFile file)
        {
            if (folder.ParentListId == Guid.Empty || file.CustomizedPageStatus != SPCustomizedPageStatus.Uncustomized)
            {
                return false;
            }
            SPList list = folder.ParentWeb.Lists[folder.ParentListId];
            foreach (SPForm form in list.Forms)
            {
                if (form.ServerRelativeUrl == file.ServerRelativeUrl)
                {
                    return true;
                }
            }
            foreach (SPView view in list.Views)
            {
                if (view.ServerRelativeUrl == file.ServerRelativeUrl)
                {
                    return true;
                }
            }
            return false;
        }

        private static void WriteSiteColumnsAndContentTypes(TextWriter output, SPWeb web)
        {
            foreach (SPField field in web.Fields)
            {
                output.WriteLine("    site column " + field.InternalName + " \"" + field.Title + "\" " + field.TypeAsString
                    + (field.Group == null ? "" : " group \"" + field.Group + "\"") + (field.Required ? " required" : "") + (field.Hidden ? " hidden" : "") + FieldDetails(field));
            }
            foreach (SPContentType contentType in web.ContentTypes)
            {
                if (!contentType.Hidden)
                {
                    WriteContentType(output, "    ", contentType);
                }
            }
        }

        /// <summary>
        /// A content type with its fields (* required, - hidden), forms and XML documents.
        /// </summary>
        private static void WriteContentType(TextWriter output, string indent, SPContentType contentType)
        {
            string fields = "";
            foreach (SPFieldLink link in contentType.FieldLinks)
            {
                fields += (fields.Length == 0 ? "" : ",") + link.Name + (link.Required ? "*" : "") + (link.Hidden ? "-" : "")
                    + (link.DisplayName != null && link.DisplayName != link.Name ? "=\"" + link.DisplayName + "\"" : "");
            }
            string documents = "";
            foreach (string document in contentType.XmlDocuments)
            {
                documents += " xml " + document;
            }
            output.WriteLine(indent + "content type " + contentType.Id + " \"" + contentType.Name + "\"" + (contentType.Group == null ? "" : " group \"" + contentType.Group + "\"")
                + (string.IsNullOrEmpty(contentType.Description) ? "" : " description \"" + contentType.Description + "\"")
                + (contentType.Sealed ? " sealed" : "") + (contentType.ReadOnly ? " read-only" : "") + " fields " + fields
                + Setting("new form", contentType.NewFormTemplateName) + Setting("edit form", contentType.EditFormTemplateName)
                + Setting("display form", contentType.DisplayFormTemplateName) + documents);
            WriteEventReceivers(output, indent + "  ", contentType.EventReceivers);
        }

        /// <summary>
        /// The settings of a field that differ from a new field's.
        /// </summary>
        private static string FieldDetails(SPField field)
        {
            string details = Setting("description", field.Description) + Setting("default", field.DefaultValue) + Setting("jslink", field.JSLink)
                + (field.Indexed ? " indexed" : "") + (field.EnforceUniqueValues ? " unique" : "") + (field.Sealed ? " sealed" : "")
                + (field.ShowInNewForm == false ? " not-in-new-form" : "") + (field.ShowInEditForm == false ? " not-in-edit-form" : "")
                + (field.ShowInDisplayForm == false ? " not-in-display-form" : "") + (field.ShowInListSettings == false ? " not-in-list-settings" : "");
            if (field is SPFieldMultiChoice && ((SPFieldMultiChoice)field).Choices.Count > 0)
            {
                details += " choices " + string.Join(";", System.Linq.Enumerable.Cast<string>(((SPFieldMultiChoice)field).Choices));
            }
            if ((field is SPFieldChoice && ((SPFieldChoice)field).EditFormat == SPChoiceFormatType.RadioButtons) || (field is SPFieldUrl && ((SPFieldUrl)field).DisplayFormat == SPUrlFieldFormatType.Image))
            {
                details += " format " + (field is SPFieldUrl ? "Image" : "RadioButtons");
            }
            if (field is SPFieldMultiLineText && ((SPFieldMultiLineText)field).RichText)
            {
                details += " rich text " + ((SPFieldMultiLineText)field).RichTextMode;
            }
            if (field is SPFieldDateTime && ((SPFieldDateTime)field).DisplayFormat == SPDateTimeFieldFormatType.DateOnly)
            {
                details += " date only";
            }
            if (field is SPFieldCalculated)
            {
                details += Setting("formula", ((SPFieldCalculated)field).Formula);
            }
            if (field is SPFieldLookup && !(field is SPFieldUser) && field.ParentList != null)
            {
                details += " lookup " + ((SPFieldLookup)field).LookupList + "." + ((SPFieldLookup)field).LookupField + (((SPFieldLookup)field).AllowMultipleValues ? " multi" : "");
            }
            return details;
        }

        private static string ViewDetails(SPView view)
        {
            return " rows " + view.RowLimit + (view.Paged ? " paged" : "") + (view.Scope == SPViewScope.Default ? "" : " scope " + view.Scope)
                + (view.Type == null || view.Type == "HTML" ? "" : " type " + view.Type) + (view.Hidden ? " hidden" : "")
                + (view.DefaultViewForContentType ? " default-for-content-type" : "")
                + Setting("style", view.StyleID) + Setting("jslink", view.JSLink);
        }

        private static string Setting(string label, string value)
        {
            return string.IsNullOrEmpty(value) ? "" : " " + label + " \"" + value + "\"";
        }

        private static void WriteNavigation(TextWriter output, string label, SPNavigationNodeCollection nodes, string indent)
        {
            if (nodes == null)
            {
                return;
            }
            if (label != null)
            {
                output.WriteLine("    " + label);
            }
            foreach (SPNavigationNode node in nodes)
            {
                output.WriteLine(indent + "node \"" + node.Title + "\" " + node.Url);
                WriteHashtable(output, indent + "  ", node.Properties);
                WriteNavigation(output, null, node.Children, indent + "  ");
            }
        }

        private static void WriteFiles(TextWriter output, SPFolder folder)
        {
            foreach (SPFile file in folder.Files)
            {
                if (IsUnchangedForm(folder, file))
                {
                    continue;
                }
                WriteFile(output, file);
            }
            foreach (SPFolder subFolder in folder.SubFolders)
            {
                if (subFolder.Item != null || subFolder.Properties.Count > 0)
                {
                    output.WriteLine("      folder " + subFolder.ServerRelativeUrl);
                    WriteHashtable(output, "        ", subFolder.Properties);
                }
                WriteFiles(output, subFolder);
            }
        }

        /// <summary>
        /// A file with its size, whether it is ghosted (uncustomized) or customized, and its properties.
        /// </summary>
        private static void WriteFile(TextWriter output, SPFile file)
        {
            string status = file.CustomizedPageStatus == SPCustomizedPageStatus.Uncustomized ? " ghosted"
                : file.CustomizedPageStatus == SPCustomizedPageStatus.Customized ? " customized" : "";
            output.WriteLine("      file " + file.ServerRelativeUrl + " " + file.Length + " bytes" + status);
            WriteHashtable(output, "        ", file.Properties);
            WriteWebParts(output, file, "        ");
        }

        private static void WriteGroup(TextWriter output, string label, SPGroup group)
        {
            if (group != null)
            {
                output.WriteLine("    " + label + " \"" + group.Name + "\"");
            }
        }

        private static void WriteRoleAssignments(TextWriter output, string indent, SPRoleAssignmentCollection assignments)
        {
            foreach (SPRoleAssignment assignment in assignments)
            {
                string roles = "";
                foreach (SPRoleDefinition definition in assignment.RoleDefinitionBindings)
                {
                    roles += (roles.Length == 0 ? "" : ", ") + definition.Name;
                }
                output.WriteLine(indent + "permission \"" + assignment.Member.LoginName + "\": " + roles);
            }
        }

        private static void WriteFeatures(TextWriter output, string indent, SPFeatureCollection features)
        {
            foreach (SPFeature feature in features)
            {
                output.WriteLine(indent + "feature " + feature.Definition.DisplayName + " " + feature.DefinitionId + " version " + feature.Version);
                foreach (SPFeatureProperty property in feature.Properties)
                {
                    output.WriteLine(indent + "  property " + property.Name + " = " + property.Value);
                }
            }
        }

        private static void WriteEventReceivers(TextWriter output, string indent, SPEventReceiverDefinitionCollection receivers)
        {
            foreach (SPEventReceiverDefinition receiver in receivers)
            {
                output.WriteLine(indent + "event receiver " + receiver.Type + " " + (string.IsNullOrEmpty(receiver.Url) ? receiver.Class + ", " + receiver.Assembly : "remote " + receiver.Url)
                    + Setting("name", receiver.Name) + " sequence " + receiver.SequenceNumber
                    + (receiver.Synchronization == SPEventReceiverSynchronization.Default ? "" : " " + receiver.Synchronization) + Setting("data", receiver.Data));
            }
        }

        private static void WriteHashtable(TextWriter output, string indent, Hashtable properties)
        {
            foreach (DictionaryEntry property in properties)
            {
                output.WriteLine(indent + "property " + property.Key + " = " + Format(property.Value));
            }
        }

        private static string Format(object value)
        {
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture).Replace("\r", "\\r").Replace("\n", "\\n");
        }
    }
}
