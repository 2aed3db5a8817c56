/*
 * Add, edit or delete page for one stored gallery configuration. On the first request it reads
 * Mode from the query string into view state, loads the gallery named by the gallery request value
 * from the web application's stored list, and fills the text boxes, locking them in Delete mode.
 * The OK button reads the boxes back and updates or creates a container. StoreConfig rewrites the
 * whole list, dropping entries with the same name and appending the container unless deleting,
 * then writes the XML to the property bag before the page redirects. Page mode and gallery name
 * are kept in view state, so they survive postbacks.
 */
using System.Web.UI;
using BrineRia.Common.Utils;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System;
using System.Text;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Web;
using System.IO;
using System.Security.Permissions;
using Security = Microsoft.SharePoint.Security;
using BrineRia.Common.Logging;
using System.Web.UI.WebControls;
using TextBox = System.Web.UI.WebControls.TextBox;

namespace BrineRia.SharePointExtensions.Galleries
{
    public class ModifyGallerySettingsPage : BaseGalleriesSettingsPage
    {
        /// <summary>
        /// Parsed from the Mode query value; only Delete changes behaviour, and every other mode
        /// adds or replaces.
        /// </summary>
        private enum WizardPageMode { None, Add, Edit, Copy, Overwrite, Delete };
        static readonly BrineRia.Common.Logging.ILog s_log = BrineRia.Common.Logging.LogFactory.GetLogger(typeof(BrineRia.SharePointExtensions.Galleries.ModifyGallerySettingsPage));
        protected TextBox nameTextBox;

        protected TextBox listTextBox;

        protected TextBox viewTextBox;

        protected TextBox typeTextBox;

        protected TextBox titleTextBox;

        protected TextBox targetPageTextBox;
        protected Button buttonOk;

        /// <summary>
        /// Request-scoped cache for CurrentGallery; it is not in view state, so each postback
        /// reloads it from the web application.
        /// </summary>
        GalleryConfigurationContainer m_galleryConfig;

        /// <summary>
        /// Runs only on the first request. Enum.Parse ignores case and also accepts numbers, so
        /// "delete" and "5" both give Delete; a name it does not know throws ArgumentException,
        /// which is ignored, and PageMode stays None.
        /// </summary>
        private void InitParameters()
        {
            if (!Page.IsPostBack)
            {
                // Get page mode
                string savemode = LoadQueryStringParameter("Mode");
                if (!string.IsNullOrEmpty(savemode))
                {
                    // Parse query string
                    try
                    {
                        WizardPageMode mode = (WizardPageMode)Enum.Parse(typeof(WizardPageMode), savemode, true);
                        PageMode = mode;
                    }
                    catch (ArgumentException)
                    {
                    }
                }

                // Boxes are filled only when a stored gallery with the requested name exists;
                // otherwise they are left as they are.
                if (CurrentGallery != null)
                {
                    InitGalleryUIItems();
                }
            }
        }

        /// <summary>
        /// The name box is always disabled because the name identifies the stored entry; in Delete
        /// mode all boxes are locked, so the entry is shown read-only.
        /// </summary>
        void InitGalleryUIItems()
        {
            CheckDisable(nameTextBox);
            SetTextValue(nameTextBox, CurrentGallery.Name);
            SetTextValue(listTextBox, CurrentGallery.List);
            SetTextValue(viewTextBox, CurrentGallery.View);
            SetTextValue(typeTextBox, CurrentGallery.GalleryType);
            SetTextValue(titleTextBox, CurrentGallery.Title);
            SetTextValue(targetPageTextBox, CurrentGallery.Url);

            if (PageMode == WizardPageMode.Delete)
            {
                CheckDisable(listTextBox);
                CheckDisable(viewTextBox);
                CheckDisable(typeTextBox);
                CheckDisable(titleTextBox);
                CheckDisable(targetPageTextBox);
                if (buttonOk != null)
                {
                    buttonOk.Text = "Delete";
                }
            }

        }

        public void buttonOk_Click(object sender, System.EventArgs e)
        {
            SaveGalleryConfiguration();
        }

        /// <summary>
        /// An existing CurrentGallery is changed in place and keeps its stored name whatever the
        /// name box holds; otherwise a new container is built from all six boxes. A missing control
        /// gives a null value.
        /// </summary>
        private void SaveGalleryConfiguration()
        {
            string name = CheckTextbox(nameTextBox);
            string list = CheckTextbox(listTextBox);
            string view = CheckTextbox(viewTextBox);
            string galleryType = CheckTextbox(typeTextBox);
            string title = CheckTextbox(titleTextBox);
            string url = CheckTextbox(targetPageTextBox);

            GalleryConfigurationContainer galleryConfig = CurrentGallery;
            if (galleryConfig == null)
            {
                galleryConfig = new GalleryConfigurationContainer(name, list, view, galleryType, title, url);
            }
            else
            {
                galleryConfig.Update(list, view, galleryType, title, url);
            }

            // The redirect runs only if StoreConfig returns; its exceptions are rethrown and skip
            // the redirect. UseSource with a null URL sends the browser back using the request's
            // Source value.
            if (galleryConfig != null)
            {
                StoreConfig(galleryConfig);

                //Refresh parent page.
                SPUtility.Redirect(null, SPRedirectFlags.CheckUrl | SPRedirectFlags.UseSource, Context);
            }
        }

        /// <summary>
        /// Reads the list with gc.Name removed, then appends gc unless deleting, so an edit moves
        /// the entry to the end: stored A, B with A edited becomes B, A, and deleting A leaves B.
        /// WebApp.Update persists the property bag. Any failure is logged and rethrown.
        /// </summary>
        private void StoreConfig(GalleryConfigurationContainer gc)
        {
            try
            {
                if (WebApp == null)
                {
                    if (s_log.IsErrorEnabled) s_log.Error("WebApplication is null");
                    return;
                }

                List<GalleryConfigurationContainer> configurations = GetGalleryConfigurationContainerList(gc.Name);
                if (PageMode != WizardPageMode.Delete)
                {
                    configurations.Add(gc);
                }

                // A null or empty result counts as a failed serialization and stops the write, so
                // the stored value is never replaced with an empty one.
                string result = SerializeConfiguration(configurations);
                if (!string.IsNullOrEmpty(result))
                {
                    WebApp.Properties[ConfigurationSectionName] = result;
                    WebApp.Update();
                }
                else
                {
                    throw new InvalidOperationException("Failed to serialize gallery configuration.");
                }
            }
            catch (Exception ex)
            {
                if (s_log.IsErrorEnabled) s_log.Error(string.Format("Failed to store gallery configuration '{0}'.", gc.Name), ex);
                throw;
            }
        }

        /// <summary>
        /// Returns null if serialization fails, which StoreConfig turns into an
        /// InvalidOperationException.
        /// </summary>
        string SerializeConfiguration(List<GalleryConfigurationContainer> configs)
        {
            try
            {
                StringBuilder builder = new StringBuilder();
                StringWriter writer = new StringWriter(builder);

                XmlSerializer serializer = new XmlSerializer(typeof(List<GalleryConfigurationContainer>));
                serializer.Serialize(writer, configs);

                return builder.ToString();
            }
            catch (Exception ex)
            {
                if (s_log.IsErrorEnabled) s_log.Error(String.Format("Failed to serialize configuration. inenr:{0}##{1}", ex.InnerException.Message, ex.InnerException.StackTrace), ex);
            }
            return null;
        }

        /// <summary>
        /// Stored boxed in view state; an unset value reads as None.
        /// </summary>
        WizardPageMode PageMode
        {
            get
            {
                if (ViewState["Mode"] == null)
                    return WizardPageMode.None;
                return (WizardPageMode)ViewState["Mode"];
            }
            set { ViewState["Mode"] = value; }
        }


        /// <summary>
        /// InitParameters runs before DataBind, so the boxes are filled first; errors are logged
        /// and the page renders anyway. This handler runs before the base page's Load handler.
        /// </summary>
        private void Page_Load(object sender, System.EventArgs e)
        {
            try
            {
                InitParameters();

                if (!Page.IsPostBack)
                {
                    Page.DataBind();
                }
            }
            catch (Exception ex)
            {
                if (s_log.IsErrorEnabled) s_log.Error("Failed to load gallieries page", ex);
            }
        }
        /// <summary>
        /// Read from the request (query string, form, cookies or server variables) once and then
        /// kept in view state, so a postback uses the name from the first request. A null result is
        /// stored too, and the request is read again on the next access.
        /// </summary>
        protected string CurrentGalleryName
        {
            get
            {                
                string gallername = (string)ViewState["galleryname"];
                if (gallername == null)
                {
                    gallername = Page.Request["gallery"];
                    ViewState["galleryname"] = gallername;
                }
                if (s_log.IsDebugEnabled) s_log.Debug(string.Format("Current Gallery is '{0}'", gallername));
                return gallername;
            }
        }

        /// <summary>
        /// Null when no name was given or no stored entry matches.
        /// </summary>
        protected GalleryConfigurationContainer CurrentGallery
        {
            get
            {
                if (m_galleryConfig == null)
                {
                    string currentgallery = CurrentGalleryName;
                    if (currentgallery != null)
                    {
                        List<GalleryConfigurationContainer> galleries = GetGalleryConfigurationContainerList(null);

                        m_galleryConfig = FindGallery(galleries, currentgallery);
                        if (s_log.IsDebugEnabled) s_log.Debug(string.Format("{0} Gallery found for name '{1}'", m_galleryConfig != null ? "1" : "No", currentgallery));
                    }
                }

                return m_galleryConfig;
            }
        }

        /// <summary>
        /// Returns the first entry whose Name matches exactly, with case, or null.
        /// </summary>
        private GalleryConfigurationContainer FindGallery(List<GalleryConfigurationContainer> galleries, string galleryname)
        {
            try
            {
                foreach (GalleryConfigurationContainer c in galleries)
                {
                    if (c.Name == galleryname)
                    {
                        return c;
                    }
                }
            }
            catch (Exception ex)
            {
                if (s_log.IsErrorEnabled) s_log.Error(string.Format("Failed to find gallery with name '{0}'", galleryname), ex);
            }
            return null;
        }

        /// <summary>
        /// CheckDisable, CheckTextbox and SetTextValue allow for a control the markup does not
        /// declare; CheckTextbox returns null for it.
        /// </summary>
        void CheckDisable(TextBox c)
        {
            if (c != null)
            {
                c.Enabled = false;
            }
        }

        string CheckTextbox(TextBox c)
        {
            if (c != null)
            {
                return c.Text;
            }
            return null;
        }

        void SetTextValue(TextBox textbox, string val)
        {
            if (textbox != null)
            {
                textbox.Text = val;
            }
        }

        /// <summary>
        /// Handlers are attached before base.OnInit, and buttonOk is wired only when the markup
        /// declares it.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            InitializeComponent();
            base.OnInit(e);
        }

        private void InitializeComponent()
        {
            this.Load += new System.EventHandler(this.Page_Load);
            if (buttonOk != null)
            {
                buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
            }
        }
    }
}
