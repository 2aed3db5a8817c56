/*
 * Keeps one named XML document on a content type in line with XML supplied by a subclass. The
 * abstract base gets the name from GetName and the XML from GetXml.
 * GeneralContentTypeXmlDocumentSetupAction supplies them from its Name property and its evaluated
 * Xml property. Execute parses both the stored document and the new document, compares them, and
 * replaces the stored one only when they differ. When GetXml returns null, an existing document is
 * removed.
 */
using System;
using System.Xml;
using BrineRia.Common.Utils;
using Microsoft.SharePoint;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using BrineRia.SharePointExtensions.Provisioning.Utilities;

namespace BrineRia.SharePointExtensions.Provisioning.Actions {
    /// <summary>
    /// Ensure an XML document in a SharePoint content type.
    /// </summary>
    [SetupAction("ContentType-XmlDocument")]
    public sealed class GeneralContentTypeXmlDocumentSetupAction : ContentTypeXmlDocumentSetupAction {

        public GeneralContentTypeXmlDocumentSetupAction()
            : base("ContentType-XmlDocument") {
        }

        /// <summary>
        /// Must equal the namespace URI of the root element of the supplied XML, or Execute throws.
        /// </summary>
        public String Name { get; set; }

        public SetupProperty Xml { get; set; }

        protected override string GetName(SetupContext ctx) {
            return this.Name;
        }

        protected override string GetXml(SetupContext ctx, SPContentType ct) {
            return ctx.Eval(this.Xml);
        }
    }

    public abstract class ContentTypeXmlDocumentSetupAction : SetupAction {
        public ContentTypeXmlDocumentSetupAction(string name)
            : base(name) {
        }

        protected abstract string GetName(SetupContext ctx);

        protected abstract string GetXml(SetupContext ctx, SPContentType ct);

        protected override SetupActionResult Execute(SetupContext ctx) {
            var ct = ctx.GetSubobject<SPContentType>();
            var changed = false;
            var name = this.GetName(ctx);
            // A null name makes the action a no-op before anything is read from the content type.
            if (name == null) return SetupActionResult.Ignored;

            XmlDocument targetXml = null, localXml = null;
            // Returns null when the content type holds no document under this name, which leads to
            // the "nothing stored" case below.
            var spXml = ct.XmlDocuments[name];
            String namespaceUri = null;
            String xmlStr = this.GetXml(ctx, ct);
            if (xmlStr != null) {
                localXml = BrineRia.Common.Utils.XmlUtility.LoadXmlString(xmlStr);
                namespaceUri = localXml.DocumentElement.NamespaceURI;
                // Example: name "urn:a" with a root element in namespace "urn:b" throws, and so
                // does a root element with no namespace at all.
                if (String.IsNullOrEmpty(namespaceUri) || !String.Equals(name, namespaceUri))
                    throw new SetupException(String.Format("Document namespace {1} does not match name {0}.", name, namespaceUri));
            }
            if (spXml != null) {
                targetXml = BrineRia.Common.Utils.XmlUtility.LoadXmlString(spXml);
            }

            // There are three cases. Nothing stored: a change only if new XML exists. Stored but
            // no new XML: a removal. Both present: a change only if CommonUtility.CompareXmlNodes
            // finds them unequal.
            if (targetXml == null) {
                changed = (localXml != null);
            } else if (localXml == null) {
                changed = true;
            } else {
                changed = !CommonUtility.CompareXmlNodes(targetXml, localXml);
            }
            if (changed) {
                // The old document is deleted before the new one is added, so a changed document
                // is replaced rather than kept alongside the new one.
                if (spXml != null) {
                    ct.XmlDocuments.Delete(name);
                }
                if (localXml != null) {
                    ct.XmlDocuments.Add(localXml);
                }
            }
            // A removal is also reported as Created.
            return SetupActionResult.Create(changed ? SetupResultLevel.Created : SetupResultLevel.Ignored);
        }

    }
}
