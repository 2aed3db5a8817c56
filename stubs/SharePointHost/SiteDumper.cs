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
    public static class SiteDumper
    {
        public static void Dump(TextWriter output, SPFarm farm, SPWebApplication webApplication, SPSite site)
        {
            output.WriteLine("farm " + farm.Id);
            WriteHashtable(output, "  ", farm.Properties);
            WriteFeatures(output, "  ", SPWebService.ContentService.Features);
            output.WriteLine("web application " + webApplication.Name);
            WriteHashtable(output, "  ", webApplication.Properties);
            WriteFeatures(output, "  ", webApplication.Features);
            foreach (SPJobDefinition job in webApplication.JobDefinitions)
            {
                output.WriteLine("  job " + job.Name + " \"" + job.Title + "\"");
            }
            output.WriteLine("site " + site.Url);
            WriteFeatures(output, "  ", site.Features);
            foreach (SPWeb web in site.AllWebs)
            {
                WriteWeb(output, web);
            }
            output.WriteLine("  groups");
            foreach (SPGroup group in site.RootWeb.SiteGroups)
            {
                output.WriteLine("    " + group.ID + " \"" + group.Name + "\" owner \"" + (group.Owner == null ? "" : group.Owner.Name) + "\"");
                foreach (SPUser user in group.Users)
                {
                    output.WriteLine("      member " + user.LoginName);
                }
            }
            output.WriteLine("  users");
            foreach (SPUser user in site.RootWeb.SiteUsers)
            {
                output.WriteLine("    " + user.ID + " " + user.LoginName + " \"" + user.Name + "\"" + (user.IsSiteAdmin ? " site admin" : ""));
            }
        }

        private static void WriteWeb(TextWriter output, SPWeb web)
        {
            output.WriteLine("  web " + web.ServerRelativeUrl + " \"" + web.Title + "\" " + web.WebTemplate + "#" + web.Configuration + " lcid " + web.Language);
            foreach (DictionaryEntry property in web.Properties)
            {
                output.WriteLine("    property " + property.Key + " = " + property.Value);
            }
            WriteFeatures(output, "    ", web.Features);
            WriteEventReceivers(output, "    ", web.EventReceivers);
            WriteGroup(output, "owner group", web.AssociatedOwnerGroup);
            WriteGroup(output, "member group", web.AssociatedMemberGroup);
            WriteGroup(output, "visitor group", web.AssociatedVisitorGroup);
            WriteRoleAssignments(output, "    ", web.RoleAssignments);
            WriteNavigation(output, "quick launch", web.Navigation.QuickLaunch, "      ");
            WriteNavigation(output, "top bar", web.Navigation.TopNavigationBar, "      ");
            foreach (SPList list in web.Lists)
            {
                WriteList(output, list);
            }
        }

        private static void WriteList(TextWriter output, SPList list)
        {
            output.WriteLine("    list \"" + list.Title + "\" " + list.BaseTemplate + " items " + list.ItemCount
                + (list.OnQuickLaunch ? " quicklaunch" : "") + (list.HasUniqueRoleAssignments ? " unique-permissions" : ""));
            foreach (SPField field in list.Fields)
            {
                if (field.Hidden)
                {
                    continue;
                }
                string extra = field is SPFieldText ? " max " + ((SPFieldText)field).MaxLength : "";
                output.WriteLine("      field " + field.InternalName + " \"" + field.Title + "\" " + field.TypeAsString + extra
                    + (field.ReadOnlyField ? " read-only" : "") + (field.Required ? " required" : ""));
            }
            foreach (SPView view in list.Views)
            {
                string fields = "";
                foreach (string name in view.ViewFields)
                {
                    fields += (fields.Length == 0 ? "" : ",") + name;
                }
                output.WriteLine("      view \"" + view.Title + "\"" + (view.DefaultView ? " default" : "") + " fields " + fields + (view.Query.Length == 0 ? "" : " query " + view.Query));
            }
            if (list.HasUniqueRoleAssignments)
            {
                WriteRoleAssignments(output, "      ", list.RoleAssignments);
            }
            WriteEventReceivers(output, "      ", list.EventReceivers);
            WriteFiles(output, list.RootFolder);
            foreach (SPListItem item in list.Items)
            {
                output.WriteLine("      item " + item.ID);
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
                WriteNavigation(output, null, node.Children, indent + "  ");
            }
        }

        private static void WriteFiles(TextWriter output, SPFolder folder)
        {
            foreach (SPFile file in folder.Files)
            {
                output.WriteLine("      file " + file.ServerRelativeUrl + " " + file.Length + " bytes");
            }
            foreach (SPFolder subFolder in folder.SubFolders)
            {
                WriteFiles(output, subFolder);
            }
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
                output.WriteLine(indent + "permission \"" + assignment.Member.Name + "\": " + roles);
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
                output.WriteLine(indent + "event receiver " + receiver.Type + " " + receiver.Class + ", " + receiver.Assembly);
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
