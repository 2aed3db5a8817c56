using System;
using System.Web.UI.WebControls;

namespace BrineRia.Common.Security
{
    /// <summary>
    /// A text box and a button: on click the entered value is encrypted with the "crypt" method of
    /// <see cref="SecureConfigurationUtility"/>, shown in a read-only text box and <see cref="Encrypted"/> is raised.
    /// </summary>
    public class CryptControl : CompositeControl
    {
        private const string Method = "crypt";

        private TextBox m_value;
        private TextBox m_result;

        /// <summary>
        /// Raised after a value was encrypted.
        /// </summary>
        public event EventHandler Encrypted;

        /// <summary>
        /// Creates the text box, the button and the result box.
        /// </summary>
        protected override void CreateChildControls()
        {
            // CreateChildControls can run more than once, so the controls must not be added twice.
            Controls.Clear();

            m_value = new TextBox();
            // Fixed IDs keep the posted value and the button's click mapped to the same controls
            // across postbacks.
            m_value.ID = "value";
            Controls.Add(m_value);

            Button button = new Button();
            button.ID = "encrypt";
            button.Text = "Encrypt";
            button.Click += OnEncryptClick;
            Controls.Add(button);

            m_result = new TextBox();
            m_result.ID = "result";
            m_result.ReadOnly = true;
            Controls.Add(m_result);
        }

        /// <summary>
        /// Raises <see cref="Encrypted"/>.
        /// </summary>
        protected virtual void OnEncrypted(EventArgs e)
        {
            if (Encrypted != null)
            {
                Encrypted(this, e);
            }
        }

        private void OnEncryptClick(object sender, EventArgs e)
        {
            // Encrypt uses the built-in crypt key, so the result always has the form
            // "crypt:base64". It throws only for an unknown method.
            m_result.Text = SecureConfigurationUtility.Encrypt(m_value.Text, Method);
            OnEncrypted(EventArgs.Empty);
        }
    }
}
