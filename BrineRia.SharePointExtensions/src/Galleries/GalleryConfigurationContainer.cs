/*
 * Data holder for one gallery's name, list, view, type, title and URL, the unit that settings
 * pages serialize as a list into a web application property with XmlSerializer. XmlSerializer
 * relies on the public parameterless constructor and the read-write properties to rebuild it, and
 * maps each property to an XML element of the same name.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using BrineRia.Common.Utils;

namespace BrineRia.SharePointExtensions.Galleries
{
    [Serializable]
    public sealed class GalleryConfigurationContainer
    {
        string m_name;
        string m_list;
        string m_type;
        string m_View;
        string m_title;
        string m_url;

        public GalleryConfigurationContainer()
        { 
        
        }
        /// <summary>
        /// Argument order is name, list, view, type, title, url, unlike Update, which starts at
        /// list and takes no name.
        /// </summary>
        public GalleryConfigurationContainer(string name, string list, string view,string type, string title, string url)
        {
            m_list = list;
            m_name = name;
            m_title = title;
            m_type = type;
            m_url = url;
            m_View = view;

        }

        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public string List
        {
            get { return m_list; }
            set { m_list = value; }
        }

        public string GalleryType
        {
            get { return m_type; }
            set { m_type = value; }
        }
        public string View
        {
            get { return m_View; }
            set { m_View = value; }
        }


        public string Title
        {
            get { return m_title; }
            set { m_title = value; }
        }

        public string Url
        {
            get { return m_url; }
            set { m_url = value; }
        }

        /// <summary>
        /// Changes everything but Name, since pages find and replace stored entries by name.
        /// </summary>
        internal void Update(string list, string view, string gallerytype, string title, string url)
        {
            m_list = list;
            m_title = title;
            m_type = gallerytype;
            m_url = url;
            m_View = view;
        }
        /// <summary>
        /// Same field order as the six-argument constructor, each value quoted.
        /// </summary>
        public override string ToString()
        {
            return String.Format("'{0}' '{1}' '{2}' '{3}' '{4}' '{5}'", m_name, m_list, m_View, m_type, m_title, m_url);
        }
    }
}
