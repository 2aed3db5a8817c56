using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.SoapServer;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls.WebParts;

namespace BrineRia.SharePointExtensions
{
    /// <summary>
    ///  Configure web browser elements that can't seem to be configured through feature receiver.
    /// </summary>
    [CLSCompliant(false)]
    public sealed class SiteProvisioningUtility
    {
        /// <summary>
        /// Token wrapping constants.
        /// </summary>
        private const string TokenDelimStart = "%TSATOK:";
        private const string TokenDelimEnd = "%";

        /// <summary>
        /// File type constants.
        /// </summary>
        private const string WorkflowToken = ".wfconfig";

        /// <summary>
        /// Handle the FeatureActivated of the Feature creating files.
        /// </summary>
        /// <param name="properties">Properties of the feature.</param>
        public static void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            if (properties == null)
                return; //not in a web feature parent scope.

            // This is null when the feature is not scoped to a web, and every Restore step then
            // returns at once.
            SPWeb web = properties.Feature.Parent as SPWeb;

            string provisionerFilePath = GetProvisionerFilePath(properties.Definition);

            XmlDocument provisionerDoc = new XmlDocument();
            try
            {
                // Only malformed XML is skipped silently. A missing SiteProvisioning.xml raises
                // the file exception from Load.
                provisionerDoc.Load(provisionerFilePath);
            }
            catch (XmlException)
            {
                return;
            }

            // Out-of-zone fixups run before in-zone ones, so a file flagged for both is rebuilt
            // first and its web parts are then edited in place.
            RestoreWebProperties(web, provisionerDoc.DocumentElement);
            RestoreCss(web, provisionerDoc.DocumentElement);
            RestoreDataViewOutZone(web, provisionerDoc.DocumentElement);
            RestoreDataViewInZone(web, provisionerDoc.DocumentElement);
        }

        /// <summary>
        /// Restore properties within a web.
        /// </summary>
        /// <param name="web">SharePoint web.</param>
        /// <param name="xdoc">The Xml element.</param>
        private static void RestoreWebProperties(SPWeb web, XmlNode xdoc)
        {
            if (xdoc == null || web == null)
                return;

            XmlNode xnode = xdoc.SelectSingleNode("WebProperties");
            if (xnode == null)
                return;

            string key;
            string value;
            // Every child must be an element, because comments and text nodes have null Attributes
            // and would throw. Children missing Key or Value are skipped.
            foreach (XmlNode node in xnode.ChildNodes)
            {
                if (node.Attributes["Key"] != null && node.Attributes["Value"] != null)
                {
                    key = node.Attributes["Key"].Value;
                    value = node.Attributes["Value"].Value;
                    
                    // Existing keys are overwritten with the file's value.
                    if (web.Properties.ContainsKey(key))
                    {
                        web.Properties[key] = value;
                    }
                    else
                    {
                        web.Properties.Add(key, value);
                    }
                }
            }

            // A single Update at the end persists all additions and overwrites.
            web.Properties.Update();
        }

        /// <summary>
        /// Restore the Customized Css.
        /// </summary>
        /// <param name="web">SharePoint web.</param>
        /// <param name="xdoc">The XML node for customized css.</param>
        private static void RestoreCss(SPWeb web, XmlNode xdoc)
        {
            if (xdoc == null || web == null)
                return;

            XmlNode xnode = xdoc.SelectSingleNode("CustomizedCssFiles");
            if (xnode == null)
                return;

            List<string> cssFileList = new List<string>();
            XmlAttribute nameAttribute;
            foreach (XmlNode node in xnode.ChildNodes)
            {
                nameAttribute = node.Attributes["Name"];
                if(nameAttribute != null)
                    cssFileList.Add(nameAttribute.Value);
            }

            SPFolder root = web.RootFolder;
            SPFolder stylesFolder = null;
            const string searchFolderName = "_styles";
            foreach (SPFolder folder in root.SubFolders)
            {
                // Only the first folder named "_styles", in any letter case, is used.
                if (folder.Name.ToLower(CultureInfo.InvariantCulture).Equals(searchFolderName))
                {
                    //match found.
                    stylesFolder = folder;
                    break;
                }
            }
            
            if (stylesFolder == null)
                return; // There aren't any files here, so get out.
                            
            foreach (SPFile cssFile in stylesFolder.Files)
            {
                // File names are compared case-sensitively with the Name attributes.
                if(cssFileList.Contains(cssFile.Name))
                {
                    //this css file was customized.
                    web.CustomizeCss(cssFile.Name);
                    // Each customized file is saved with its own Update.
                    web.Update();
                }
            }
        }

        /// <summary>
        /// Recursively post-processes the pages in this folder and any subfolders.
        /// </summary>
        /// <param name="inFolder">The folder in which to post-process the pages.</param>
        private static void PostProcessFolder(SPFolder inFolder)
        {
            if (inFolder == null)
                return;

            foreach (SPFile file in inFolder.Files)
            {
                PostProcessPage(file.Url);
            }

            foreach (SPFolder folder in inFolder.SubFolders)
            {
                PostProcessFolder(folder);
            }
        }

        /// <summary>
        /// Post-process the specified page.
        /// </summary>
        /// <param name="webRelUrl">The web relative URL of the page.</param>
        private static void PostProcessPage(string webRelUrl)
        {
            return;
        }

        /// <summary>
        /// Post-processes the workflows.
        /// </summary>
        private static void PostProcessWorkflows()
        {
            return;
        }

        /// <summary>
        /// Post-process the specified file.
        /// </summary>
        /// <param name="web">The Web containing the file.</param>
        /// <param name="inConfigUrl">The file to post-process.</param>
        private static void PostProcessWorkflow(SPWeb web, String inConfigUrl)
        {
            XmlDocument xdoc;

            SPFile xdc = web.GetFile(inConfigUrl);
            if (xdc != null)
            {
                xdoc = new XmlDocument();
                xdoc.Load(xdc.OpenBinaryStream());
                WebPartPagesWebService ws = new WebPartPagesWebService(web);
                ws.AssociateWorkflowMarkup(inConfigUrl, "V1.0");

                XmlNode xnTaskId = xdoc.SelectSingleNode("/WorkflowConfig/Association/@TaskListID");
            }
            else
            {
                return;
            }

            // Determine if we have a task list to update.
            string listGuidString = "";
            SPList list = web.Lists[new Guid(listGuidString)];
            if (list != null)
            {
                // We have a task list to update, update its Content Types' Web form.
                XmlNodeList contentTypeNodes = xdoc.SelectNodes("/WorkflowConfig/ContentTypes/ContentType");
                foreach (XmlElement node in contentTypeNodes)
                {
                    if (node.GetAttribute("ContentTypeID").Length > 0)
                        UpdateContentTypeFormUrl(list, web, node, null);
                }
            }
        }

        /// <summary>
        /// Update a task list content type's form URL to the URL resolved from a
        /// workflow policy content type's Form attribute.
        /// </summary>
        /// <param name="inTaskList">The task list to update.</param>
        /// <param name="inWeb">Top-level Web object corresponding to the workflow's location.</param>
        /// <param name="inContentTypeNode">ContentType element from the current policy being processed.</param>
        /// <param name="outWriter">Destination for the resulting content type string (nothing if null).</param>
        private static bool UpdateContentTypeFormUrl(SPList inTaskList, SPWeb inWeb, XmlElement inContentTypeNode, XmlTextWriter outWriter)
        {
            // Check that the current user can manage the list.
            inTaskList.CheckPermissions(SPBasePermissions.ManageLists);
            
            // Get the SPContentType object corresponding to the Content Type ID specified in the workflow.
            SPContentTypeId contentTypeId = new SPContentTypeId(inContentTypeNode.GetAttribute("ContentTypeID"));
            // Content types available to the web are tried before the list's own.
            SPContentType contentType = inWeb.AvailableContentTypes[contentTypeId];
            if (contentType == null)
                contentType = inTaskList.ContentTypes[contentTypeId];

            // Get the Web form from the workflow's Content Type.
            String formUrl = inContentTypeNode.GetAttribute("Form");
            // A leading slash is dropped so the form path can follow the web-relative prefix.
            if (formUrl.Length > 0 && formUrl[0] == '/')
                formUrl = formUrl.Substring(1);

            // Check out the formUrl relative to the root of the Web, to prepare to resolve it into a server relative url.
            String webRelativeFormUrl = SPUtility.WebRelativeUrlPrefix + formUrl;

            // Set up the content type to use the resolved Web form.
            contentType.EditFormUrl = SPUtility.GetServerRelativeUrlFromPrefixedUrl(webRelativeFormUrl);
            contentType.Update();
            return true;
        }

        /// <summary>
        /// Restore data view in a zone.
        /// </summary>
        /// <param name="web">SharePoint web.</param>
        /// <param name="xdoc">The XML node for DataViewInZone.</param>
        private static void RestoreDataViewInZone(SPWeb web, XmlNode xdoc)
        {
            if (xdoc == null || web == null)
                return;

            // Handles files flagged DataViewInZone: their DataFormWebParts are edited in place and
            // the page is not rewritten.
            XmlNodeList nodelist = xdoc.SelectNodes("FixupFiles/FixupFile[@DataViewInZone=\"TRUE\"]");
            foreach (XmlNode node in nodelist)
            {
                XmlAttribute relativePathAttribute = node.Attributes["RelativePath"];
                if (relativePathAttribute == null)
                    continue;
                string relativePath = relativePathAttribute.Value;

                SPFile file = web.GetFile(relativePath);
                if (file == null)
                    continue; // File doesn't exist.

                SPLimitedWebPartManager manager = null;
                try
                {
                    manager = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
                    SPLimitedWebPartCollection webparts = manager.WebParts;

                    if (webparts == null)
                        continue;

                    foreach (System.Web.UI.WebControls.WebParts.WebPart webpart in webparts)
                    {
                        DataFormWebPart inlinePart = webpart as DataFormWebPart;

                        if (inlinePart == null)
                            continue;

                        SubstituteGuidInZone(web, manager, inlinePart, xdoc);
                    }
                }
                finally
                {
                    if (manager != null)
                    {
                        // GetLimitedWebPartManager opens its own SPWeb, which is disposed together
                        // with the manager. This finally also runs for the continue above.
                        manager.Web.Dispose();
                        manager.Dispose();
                    }
                }


            }
        }

        /// <summary>
        /// Substitute guid in data view in a zone.
        /// </summary>
        /// <param name="web">SharePoint web.</param>
        /// <param name="xdoc">The XML node for DataViewInZone.</param>
        private static void SubstituteGuidInZone(SPWeb web, SPLimitedWebPartManager manager, DataFormWebPart dataForm, XmlNode xdoc)
        {
            XmlNode xnode = xdoc.SelectSingleNode("ListInstances");
            if (xnode == null)
                return;

            string origGuid;
            string fileName;
            foreach (XmlNode node in xnode.ChildNodes)
            {
                // One child lacking Id or Title stops processing of all later entries, whereas
                // SubstituteGuid skips only that child.
                if (node.Attributes["Id"] == null || node.Attributes["Title"] == null)
                    return; // Required attribute ID not found.

                origGuid = node.Attributes["Id"].Value;
                fileName = node.Attributes["Title"].Value;

                SPList list = null;
                try
                {
                    // The list indexer throws ArgumentException for an unknown title, so a missing
                    // list only skips that entry.
                    list = web.Lists[fileName];
                }catch(ArgumentException)
                {
                    // List doesn't exist. It is a soft error so go to next node.
                    continue;
                }

                if (list != null)
                {
                    string repGuid = list.ID.ToString();

                    // origGuid is used as a regex pattern. ToString gives the lowercase hyphenated
                    // form, and IgnoreCase lets an upper-case original match.
                    dataForm.ParameterBindings = Regex.Replace(dataForm.ParameterBindings, origGuid, repGuid, RegexOptions.IgnoreCase);
                    dataForm.DataSourcesString = Regex.Replace(dataForm.DataSourcesString, origGuid, repGuid, RegexOptions.IgnoreCase);
                    dataForm.Xsl = Regex.Replace(dataForm.Xsl, origGuid, repGuid, RegexOptions.IgnoreCase);

                    // Changes are saved once per matched list.
                    manager.SaveChanges(dataForm);
                }
            }
        }

        /// <summary>
        /// Restore data view out of a zone.
        /// </summary>
        /// <param name="web">SharePoint web.</param>
        /// <param name="xdoc">The Xml element.</param>
        private static void RestoreDataViewOutZone(SPWeb web, XmlNode xdoc)
        {
            if (xdoc == null || web == null)
                return;

            XmlNodeList nodelist = xdoc.SelectNodes("FixupFiles/FixupFile[@DataViewOutZone=\"TRUE\"]");
            foreach (XmlNode node in nodelist)
            {
                XmlAttribute relativePathAttribute = node.Attributes["RelativePath"];
                if (relativePathAttribute == null)
                    continue;
                string relativePath = relativePathAttribute.Value;

                SPFile file = web.GetFile(relativePath);
                if (file == null)
                    continue; // File doesn't exist.

                //store original file url
                string filename = file.Url;
                string fileContent = string.Empty;

                // The whole page is read as text so GUID substitution also reaches markup outside
                // web part zones.
                StreamReader reader = new StreamReader(file.OpenBinaryStream());
                try
                {
                    fileContent = reader.ReadToEnd();
                    fileContent = SubstituteGuid(web, xdoc, fileContent);
                }
                finally
                {
                    if(reader != null)
                        ((IDisposable) reader).Dispose();
                }

                // We can't create an existing file at a given URL, so we'll create a temporary file and then overwrite the original.
                UTF8Encoding encoding = new UTF8Encoding();
                // UTF8Encoding() writes no byte order mark.
                byte[] content = encoding.GetBytes(fileContent);
                // The rebuilt page is held under the fixed name "temp.aspx" in the web root and
                // deleted again at the end.
                SPFile gf = web.Files.Add("temp.aspx", content);
                SPLimitedWebPartManager sourceManager = null;
                SPLimitedWebPartManager targetManager = null;

                try
                {
                    sourceManager = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
                    SPLimitedWebPartCollection webparts = sourceManager.WebParts;
                    targetManager = gf.GetLimitedWebPartManager(PersonalizationScope.Shared);
                    // Zone ID and zone index are kept so each web part lands where it was on the
                    // original page.
                    foreach (System.Web.UI.WebControls.WebParts.WebPart webpart in webparts)
                    {
                        string zoneId = sourceManager.GetZoneID(webpart);
                        targetManager.AddWebPart(webpart, zoneId, webpart.ZoneIndex);
                    }

                    // Connections are re-created on the copy only after all its web parts exist.
                    foreach (SPWebPartConnection connection in sourceManager.SPWebPartConnections)
                    {
                        targetManager.SPConnectWebParts(connection.Provider, connection.ProviderConnectionPoint, connection.Consumer, connection.ConsumerConnectionPoint, connection.Transformer);
                    }

                    // Web parts and connections have already been read from the original, so it
                    // can be deleted. Deleting it first frees its URL for the copy.
                    file.Delete();
                    gf.CopyTo(filename);
                    gf.Delete();
                }
                finally
                {
                    if (sourceManager != null)
                    {
                        sourceManager.Web.Dispose();
                        sourceManager.Dispose();
                    }

                    if (targetManager != null)
                    {
                        targetManager.Web.Dispose();
                        targetManager.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Substitute the guids within the XSL from XML content.
        /// </summary>
        /// <param name="xdoc">The XML node.</param>
        /// <param name="content">The data view XSL content.</param>
        /// <returns>XSL content with updated guids.</returns>
        private static string SubstituteGuid(SPWeb web, XmlNode xdoc, string content)
        {
            string newContent = content;
            XmlNode xnode = xdoc.SelectSingleNode("ListInstances");
            if(xnode == null)
                return newContent;

            string origGuid;
            string fileName;
            foreach (XmlNode node in xnode.ChildNodes)
            {
                if (node.Attributes["Id"] != null && node.Attributes["Title"] != null)
                {
                    origGuid = node.Attributes["Id"].Value;
                    fileName = node.Attributes["Title"].Value;

                    SPList list = null;
                    try
                    {
                        list = web.Lists[fileName];
                    }catch(ArgumentException)
                    {
                        // List not found so go to next.
                        continue;
                    }

                    if (list == null)
                        return string.Empty; // List reference not found.
                    else
                    {
                        string repGuid = list.ID.ToString();
                        // Replacements apply in document order, each on the result of the previous
                        // one. Entries lacking Id or Title are skipped.
                        newContent = Regex.Replace(newContent, origGuid, repGuid, RegexOptions.IgnoreCase);
                    }
                }
            }

            return newContent;
        }

        /// <summary>
        /// Return the Provisioner XML MetaData File path.
        /// </summary>
        /// <param name="featureDefinition">The feature definition.</param>
        /// <returns>The Provisioner XML metadata file path.</returns>
        private static string GetProvisionerFilePath(SPFeatureDefinition featureDefinition)
        {
            // The XML file is expected in the feature's own root folder.
            return Path.Combine(featureDefinition.RootDirectory, "SiteProvisioning.xml");
        }

        /// <summary>
        /// Returns the path to SharePoint Features directory.
        /// </summary>
        /// <returns>SharePoint Features Directory Path</returns>
        private static string GetSharePointFeaturesDirectory()
        {
            string featuresDir = string.Empty;
            try
            {
                // Each of the listed failures returns string.Empty instead of throwing.
                featuresDir = SPUtility.GetGenericSetupPath(@"template\features");
            }
            catch (SecurityException)
            {
                featuresDir = string.Empty;
            }
            catch (ArgumentNullException)
            {
                featuresDir = string.Empty;
            }
            catch (ArgumentException)
            {
                featuresDir = string.Empty;
            }
            catch (ObjectDisposedException)
            {
                featuresDir = string.Empty;
            }
            catch (IOException)
            {
                featuresDir = string.Empty;
            }
            catch (UnauthorizedAccessException)
            {
                featuresDir = string.Empty;
            }

            return featuresDir;
        }
    }
}
