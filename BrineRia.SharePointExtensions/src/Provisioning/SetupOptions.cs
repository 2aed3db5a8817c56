using System.Collections;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Conditions;

namespace BrineRia.SharePointExtensions.Provisioning
{
    /// <summary>
    /// Options of a provisioning run: where it logs, its parameters, the gallery its definitions come from,
    /// whether elevated actions may run and who is told of each action's result.
    /// </summary>
    public sealed class SetupOptions
    {
        /// <summary>
        /// The log of the run; null for the provisioner's own log.
        /// </summary>
        public ILog Log { get; set; }

        /// <summary>
        /// Values that override the definition's parameters, by key.
        /// </summary>
        public IDictionary Parameters { get; set; }

        /// <summary>
        /// The gallery that the definition path is read from.
        /// </summary>
        public SetupGallery Gallery { get; set; }

        /// <summary>
        /// The condition under which ElevatedSite and ElevatedWeb may run; null forbids them.
        /// </summary>
        public ICondition AllowElevated { get; set; }

        /// <summary>
        /// Told of the result of each action that has a title.
        /// </summary>
        public ISetupResultDelegate ResultDelegate { get; set; }
    }
}
