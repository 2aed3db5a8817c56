using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using System.ComponentModel;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    /// <summary>
    /// A wrapper for Logger
    /// </summary>
    [DefaultProperty("Message")]
    [SetupAction("Log")]
    public sealed class LogSetupAction : SetupAction
    {
        private string level;
        private SetupProperty message;

        /// <summary>
        /// Initializes a new instance of the <see cref="LogSetupAction"/> class.
        /// </summary>
        public LogSetupAction()
        {
        }

        /// <summary>
        /// Gets or sets the log level.
        /// </summary>
        /// <value>The log level.</value>
        [Browsable(true)]
        public string Level
        {
            get { return level; }
            set { level = value; }
        }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>The message.</value>
        [Browsable(true)]
        public SetupProperty Message
        {
            get { return message; }
            set { message = value; }
        }

        /// <summary>
        /// Executes the action.
        /// </summary>
        /// <param name="ctx">The context.</param>
        /// <returns>The result of the action.</returns>
        protected override SetupActionResult Execute(SetupContext ctx)
        {
            // The logged text is the evaluated Message, not the raw property.
            var msg = ctx.Eval(Message);
            // This always logs at Info, whatever Level holds.
            ctx.Log.Info(msg);
            // Returns null instead of a result object, unlike the other actions, which report
            // changed or unchanged.
            return null;
        }
    }
}
