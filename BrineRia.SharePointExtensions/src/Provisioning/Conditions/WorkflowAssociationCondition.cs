/*
 * Setup conditions that test a workflow association taken from the setup context. Check fetches
 * the association through GetWorkflow and returns false when there is none; otherwise it defers to
 * the subclass's CheckWorkflow. Each of the three sealed subclasses is registered under a
 * SetupCondition name. They test, in turn, enabled-and-not-deleted state, declarative authoring,
 * and the running-instance count against optional Min and Max bounds.
 */
using BrineRia.Common.Utils;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions.Provisioning.Engine;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions {
    public abstract class WorkflowAssociationCondition : BaseCondition {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(WorkflowAssociationCondition));

        protected abstract bool CheckWorkflow(SetupContext ctx, SPWorkflowAssociation wfAssociation);

        protected WorkflowAssociationCondition(string name) : base(name) { }

        /// <summary>
        /// A missing association counts as a failed condition rather than an error, so
        /// CheckWorkflow overrides always receive a non-null argument.
        /// </summary>
        public override bool Check(SetupContext ctx) {
            bool retvalue = false;
            SPWorkflowAssociation workflow = GetWorkflow(ctx);
            if (workflow == null) {
                return false;
            }
            retvalue = CheckWorkflow(ctx, workflow);
            return retvalue;
        }

        protected SPWorkflowAssociation GetWorkflow(SetupContext ctx) {
            // Casting a null result yields null, which is the case Check tests for.
            return (SPWorkflowAssociation)ctx.GetSubobjectOfType(typeof(SPWorkflowAssociation));
        }
    }

    [SetupCondition("IsActiveWorkflow")]
    public sealed class IsActiveWorkflowCondition : WorkflowAssociationCondition {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsActiveWorkflowCondition));

        public IsActiveWorkflowCondition() : base("IsActiveWorkflow") { }

        protected override bool CheckWorkflow(SetupContext ctx, SPWorkflowAssociation wfAssociation) {
            bool retvalue = false;
            // An association that is enabled but marked for deletion counts as inactive.
            retvalue = wfAssociation.Enabled && !wfAssociation.MarkedForDelete;
            return retvalue;
        }
    }

    [SetupCondition("IsDeclarativeWorkflow")]
    public sealed class IsDeclarativeWorkflowCondition : WorkflowAssociationCondition {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(IsDeclarativeWorkflowCondition));

        public IsDeclarativeWorkflowCondition() : base("IsDeclarativeWorkflow") { }

        protected override bool CheckWorkflow(SetupContext ctx, SPWorkflowAssociation wfAssociation) {
            bool retvalue = false;
            retvalue = wfAssociation.IsDeclarative;
            return retvalue;
        }
    }

    [SetupCondition("WorkflowHasRunningInstances")]
    public sealed class HasRunniningInstancesWorkflowCondition : WorkflowAssociationCondition {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(HasRunniningInstancesWorkflowCondition));

        /// <summary>
        /// Min and Max start at 0, meaning no bound. Both are writable and browsable, so
        /// RuleAttributeHelper.SetProperties fills them from setup parameters by name.
        /// </summary>
        private int minimum;
        private int maximum;

        public HasRunniningInstancesWorkflowCondition() : base("WorkflowHasRunningInstances") { }

        [System.ComponentModel.Browsable(true)]
        public int Min {
            get { return minimum; }
            set { minimum = value; }
        }

        [System.ComponentModel.Browsable(true)]
        public int Max {
            get { return maximum; }
            set { maximum = value; }
        }

        /// <summary>
        /// With Min=2 and Max=5: 6 instances fails the Max test, 3 passes, and 1 fails the Min
        /// test. With both left at 0, the result is true only when at least one instance is
        /// running.
        /// </summary>
        protected override bool CheckWorkflow(SetupContext ctx, SPWorkflowAssociation wfAssociation) {
            int instances = wfAssociation.RunningInstances;
            if (Max > 0 && (instances > Max)) {
                return false;
            }
            if (Min > 0) {
                return instances >= Min;
            }
            // Reached only when Min is not positive; here a non-zero Max accepts any count within
            // it, including zero running instances.
            return (Max != 0 || instances > 0);
        }
    }
}
