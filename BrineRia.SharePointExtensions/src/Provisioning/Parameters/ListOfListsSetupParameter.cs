using System.Collections.Generic;
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Provisioning.Parameters
{
    /// <summary>
    /// Represents a parameter whose choices are the lists of the current site
    /// </summary>
    [DefaultProperty("Value")]
    [SetupParameter("Lists")]
    public sealed class ListOfListsSetupParameter : SetupParameter
    {
        /// <summary>
        /// Holds the selected list as a string. It may be null when nothing is configured.
        /// </summary>
        private string value;
        private bool includeHidden;

        /// <summary> 
        /// Initializes a new instance of <see cref="ListOfListsSetupParameter"/>
        /// </summary>
        public ListOfListsSetupParameter()
            : base("Lists")
        { }

        /// <summary>
        /// Gets or sets the value of the parameter
        /// </summary>
        [Browsable(true)]
        public string Value
        {
            get { return this.value; }
            set { this.value = value; }
        }

        /// <summary>
        /// When true, hidden lists are also offered as choices.
        /// </summary>
        public bool IncludeHidden
        {
            get { return this.includeHidden; }
            set { this.includeHidden = value; }
        }

        #region SetupParameter members

        /// <summary>
        /// Gets the parameter type which will be used in the configuration dialog
        /// </summary>
        protected override SetupConfigurationType GetParameterType()
        {
            return SetupConfigurationType.Choice;
        }

        /// <summary>
        /// Returns the value of the parameter
        /// </summary>
        /// <param name="context">A <see cref="SetupContext"/> that represents the current context</param>
        protected override object GetValue(SetupContext context, object oldValue)
        {
            // An old value takes priority and is returned in its string form.
            if (oldValue != null)
            {
                return oldValue.ToString();
            }

            return this.Value;
        }

        /// <summary>
        /// Lists are read from the current web (ctx.Web), not from the whole site collection. A web
        /// with no visible lists gives an empty list, never null.
        /// </summary>
        protected override IList<SetupConfigurationParameterItem> GetChoices(SetupContext ctx)
        {
            IList<SetupConfigurationParameterItem> items = new List<SetupConfigurationParameterItem>();
            
            foreach (SPList l in ctx.Web.Lists)
            {
                // Hidden lists are skipped unless IncludeHidden is set.
                if (this.IncludeHidden || !l.Hidden)
                {
                    // Each choice carries the list title together with the list ID in its string
                    // form.
                    string id = l.ID.ToString();
                    string title = l.Title;

                    items.Add(new SetupConfigurationParameterItem(title, id));
                }
            }

            return items;
        }

        /// <summary>
        /// Returns the string representation of the current instance
        /// </summary>
        public override string ToString()
        {
            return this.Value;
        }
        #endregion
    }
}
