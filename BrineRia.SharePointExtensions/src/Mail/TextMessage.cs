/*
 * Turns XML content into a message body by running it through a compiled XSLT obtained from
 * XsltManager for the given path.
 */
using Microsoft.SharePoint;
using System.Net.Mail;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.IO;
using System.Text;
using System.Security.Policy;
using System.Security;
using System.Security.Permissions;
using System.Web.UI;


namespace BrineRia.SharePointExtensions.Mail
{
    public sealed class TextMessage : BaseMessageObject
    {

        // create message body from xml
        public static string CreateBodyFromXml(IXPathNavigable xmlContent, string xsltPath)
        {

            StringBuilder stringBuilder = new StringBuilder();

            // With a null path no transformation runs and the body is the empty string.
            if (xsltPath != null)
            {
                XslCompiledTransform compiledTransformation = XsltManager.Instance.GetCompiledTransformation(xsltPath);

                // The transform output is written into the shared StringBuilder, whose text
                // becomes the body.
                XmlWriter xmlWriter =
                    new XmlTextWriter(new StringWriter(stringBuilder));
                // create message via xslt
                compiledTransformation.Transform(xmlContent, null, xmlWriter);
            }
            return stringBuilder.ToString();
        }

    }
}
