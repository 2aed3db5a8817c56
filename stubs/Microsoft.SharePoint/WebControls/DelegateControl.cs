// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): a plain in-memory farm.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Web.UI;
using System.Xml;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>
    /// A place in a page that the activated features fill: the Control elements (Id = ControlId) of the features
    /// of the web, site, web application and farm, the lowest Sequence first (all of them when AllowMultipleControls),
    /// each loaded from its ControlSrc (.ascx) or ControlClass/ControlAssembly, with its Property children set.
    /// </summary>
    public partial class DelegateControl : Control
    {
        public string ControlId { get; set; }

        public bool AllowMultipleControls { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            SPContext context = SPContext.Current;
            List<XmlElement> elements = new List<XmlElement>();
            foreach (SPFeatureCollection features in new[] { context.Web.Features, context.Site.Features, context.Site.WebApplication.Features, SPWebService.ContentService.Features })
            {
                foreach (SPFeature feature in features)
                {
                    foreach (SPElementDefinition element in feature.Definition.GetElementDefinitions(CultureInfo.InvariantCulture))
                    {
                        XmlElement xml = (XmlElement)element.XmlDefinition;
                        if (element.ElementType == "Control" && xml.GetAttribute("Id") == ControlId)
                        {
                            elements.Add(xml);
                        }
                    }
                }
            }
            elements.Sort(delegate(XmlElement a, XmlElement b) { return Sequence(a).CompareTo(Sequence(b)); });
            foreach (XmlElement xml in elements)
            {
                Control control = xml.HasAttribute("ControlSrc") ? Page.LoadControl(xml.GetAttribute("ControlSrc"))
                    : (Control)Activator.CreateInstance(Assembly.Load(xml.GetAttribute("ControlAssembly")).GetType(xml.GetAttribute("ControlClass"), true));
                foreach (XmlNode property in xml.ChildNodes)
                {
                    if (property is XmlElement && property.LocalName == "Property")
                    {
                        PropertyInfo info = control.GetType().GetProperty(((XmlElement)property).GetAttribute("Name"));
                        info.SetValue(control, Convert.ChangeType(property.InnerText, info.PropertyType, CultureInfo.InvariantCulture), null);
                    }
                }
                Controls.Add(control);
                if (!AllowMultipleControls)
                {
                    break;
                }
            }
        }

        private static int Sequence(XmlElement element)
        {
            int sequence;
            return int.TryParse(element.GetAttribute("Sequence"), out sequence) ? sequence : int.MaxValue;
        }

        /// <summary>
        /// Tells the controls that take part in a form (IFormDelegateControlSource) that it starts.
        /// </summary>
        public void OnFormInit(object objOfInterest)
        {
            foreach (Control control in Controls)
            {
                if (control is IFormDelegateControlSource)
                {
                    ((IFormDelegateControlSource)control).OnFormInit(objOfInterest);
                }
            }
        }

        /// <summary>
        /// Tells the controls that take part in a form that it saves the object.
        /// </summary>
        public void OnFormSave(object objOfInterest)
        {
            foreach (Control control in Controls)
            {
                if (control is IFormDelegateControlSource)
                {
                    ((IFormDelegateControlSource)control).OnFormSave(objOfInterest);
                }
            }
        }
    }
}
