using System.Collections.Generic;
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Parameters
{
    /// <summary>
    /// Represents a choice parameter
    /// </summary>
    [SetupParameter("Choice")]
    [DefaultProperty("Value")]
    public sealed class ChoiceSetupParameter : SetupParameter
    {
        /// <summary>
        /// Choices and Titles are parallel lists: the title at index i is shown for the choice at
        /// index i.
        /// </summary>
        private SetupProperty value;
        private SetupProperty choices;
        private SetupProperty titles;

        #region costruttori
        /// <summary> 
        /// Initializes a new instance of <see cref="ChoiceSetupParameter"/>
        /// </summary>
        public ChoiceSetupParameter()
            : base("Choice")
        { }
        #endregion

        #region proprietà
        /// <summary>
        /// Gets or sets the value of the parameter
        /// </summary>
        [Browsable(true)]
        public SetupProperty Value
        {
            get { return this.value; }
            set { this.value = value; }
        }

        public SetupProperty Choices
        {
            get { return this.choices; }
            set { this.choices = value; }
        }

        public SetupProperty Titles
        {
            get { return this.titles; }
            set { this.titles = value; }
        }
        #endregion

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
            // A non-null oldValue always wins over the configured Value and is returned as a
            // string. Value is evaluated only when there is no old value.
            if (oldValue != null) return oldValue.ToString();
            return context.Eval(this.Value, oldValue);
        }

        /// <summary>
        /// Builds the items offered in the configuration dialog, one per entry of Choices. Each
        /// item takes the display title first and the stored value second.
        /// </summary>
        protected override IList<SetupConfigurationParameterItem> GetChoices(SetupContext ctx)
        {
            IList<SetupConfigurationParameterItem> items =
                new List<SetupConfigurationParameterItem>();
            // Without Titles, each choice is also its own title.
            if (this.Titles == null)
            {
                IList<string> choices = SetupProperty.GetValueAsStringCollection(this.Choices, ctx);
                foreach (string ch in choices)
                {
                    items.Add(new SetupConfigurationParameterItem(ch, ch));
                }
            }
            else
            {
                IList<string> choices = SetupProperty.GetValueAsStringCollection(this.Choices, ctx);
                IList<string> titles = SetupProperty.GetValueAsStringCollection(this.Titles, ctx);

                // Choices sets the count. Titles are matched by position, a missing title falls
                // back to the choice, and extra titles are ignored. Example: choices a,b,c with
                // titles A,B give A/a, B/b and c/c.
                for (int i = 0; i < choices.Count; i++)
                {
                    string choice = choices[i];
                    string title = titles.Count > i ? titles[i] : choice;
                    items.Add(new SetupConfigurationParameterItem(title, choice));
                }

            }
            return items;
        }

        /// <summary>
        /// Returns the string representation of the current instance
        /// </summary>
        public override string ToString()
        {
            return this.Value.ToString();
        }
        #endregion
    }
}
