using BrineRia.SharePointExtensions.Provisioning.Actions;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning
{
    /// <summary>
    /// Represents an agent executed after having evaluated an action
    /// </summary>
    /// <remarks>
    /// The implementation of this class should be derived from
    /// the <see cref="SetupResultDelegate"/> type instead of implementing directly
    /// the <see cref="ISetupResultDelegate"/> interface.
    /// The delegate, specified in the setup definition file, will be loaded on
    /// demand at setup time.
    /// As alternative, the instance can be set directly via code into the
    /// <see cref="SetupOptions.ResultDelegate"/> property.
    /// </remarks>
    public abstract class SetupResultDelegate : ISetupResultDelegate
    {
        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        protected SetupResultDelegate()
        {
        }

        /// <summary>
        /// Defines the agent to execute after having evaluated an action.
        /// </summary>
        /// <param name="name">The name of the action being evaluated.</param>
        /// <param name="title">The title of the action being evaluated.</param>
        /// <param name="result">The result of the action evaluation.</param>
        public virtual void ActionExecuted(string name, string title, SetupActionResult result)
        {
        }
    }
}
