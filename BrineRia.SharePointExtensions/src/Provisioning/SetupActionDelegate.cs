using BrineRia.SharePointExtensions.Provisioning.Actions;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning
{    
    /// <summary>
    /// Represents an agent executed before and/or after an action evaluation
    /// </summary>
    /// <remarks>
    /// The implementation of this class should be derived from
    /// the <see cref="SetupActionDelegate"/> type instead of implementing directly
    /// the <see cref="ISetupActionDelegate"/> interface.
    /// The delegate, specified in the setup definition file, will be loaded on
    /// demand at setup time.
    /// As alternative, the instance can be set directly via code into the
    /// <see cref="SetupOptions.ActionDelegate"/> property.
    /// </remarks>
    public abstract class SetupActionDelegate : ISetupActionDelegate
    {
        /// <summary>
        /// Defines the agent to execute before the action evaluation.
        /// </summary>
        /// <param name="action">The action being evaluated.</param>
        /// <returns>A <see cref="SetupResult" /> object that could completelly skip the evaluation of the action; if <b>null</b>, the action will be evaluated.</returns>
        public virtual SetupActionResult BeforeExecute(SetupAction action)
        {
            // The base returns null, so by default no action is skipped; override only to
            // short-circuit an action with a ready result.
            return null;
        }

        /// <summary>
        /// Defines the agent to execute after the action evaluation.
        /// </summary>
        /// <param name="action">The action to being evaluated.</param>
        /// <param name="result">The result of the evaluation</param>
        /// <returns>A <see cref="SetupResult" /> object that could change the outcome of the evaluation</returns>
        public virtual SetupActionResult AfterExecute(SetupAction action, SetupActionResult result)
        {
            // Null keeps the evaluated result; override to return a replacement outcome.
            return null;
        }

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        protected SetupActionDelegate()
        {
        }
    }
}
