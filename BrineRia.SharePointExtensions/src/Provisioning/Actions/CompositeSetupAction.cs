/*
 * Base class for setup actions that own an ordered list of child actions. Children are appended
 * through ICompositeAction.Add. Execute hands over to the subclass's ExecuteLoop, which, for
 * example in FarmFeaturesSetupAction, builds a child SetupContext and calls ExecuteSubactions.
 * Verify runs Check on each child instead. Child results are folded in list order with
 * SetupActionResult.Combine, starting from null, and null children are skipped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    public abstract class CompositeSetupAction : SetupAction, ICompositeAction
    {
        /// <summary>
        /// Read only by HandleLoopException, which recognizes the same values as
        /// SetupAction.OnError: 'ignore', 'throw' and 'log'.
        /// </summary>
        private string onLoopError;

        private List<ISetupAction> actions = new List<ISetupAction>();

        protected CompositeSetupAction()
        {
        }

        protected CompositeSetupAction(string name) : base(name)
        {
        }

        [Browsable(true)]
        public string OnLoopError
        {
            get { return onLoopError; }
            set { onLoopError = value; }
        }

        /// <summary>
        /// Subclasses return true to make Execute and Verify return null without running anything
        /// when no children are present.
        /// </summary>
        protected virtual bool RequiresActions
        {
            get { return false; }
        }

        public bool IsEmpty
        {
            get { return actions == null || actions.Count == 0; }
        }

        public int ActionCount
        {
            get
            {
                if (actions != null)
                {
                    return actions.Count;
                }
                return 0;
            }
        }

        internal IEnumerable<ISetupAction> Actions
        {
            get { return actions; }
        }

        protected abstract SetupActionResult ExecuteLoop(SetupContext ctx);

        protected override SetupActionResult Execute(SetupContext ctx)
        {
            if (RequiresActions && IsEmpty)
            {
                ctx.Log.Debug(string.Format("No actions for {0} defined", ActionName));
                return null;
            }
            return ExecuteLoop(ctx);
        }

        protected override SetupActionResult Verify(SetupContext ctx)
        {
            if (RequiresActions && IsEmpty)
            {
                ctx.Log.Debug(string.Format("No actions for {0} defined", ActionName));
                return null;
            }
            SetupActionResult result = null;
            foreach (ISetupAction action in actions)
            {
                if (action != null)
                {
                    result = SetupActionResult.Combine(result, action.Check(ctx));
                }
            }
            return result;
        }

        /// <summary>
        /// Runs the children in a child context built for subObject. When there are no children it
        /// returns null without building that context. An ObjectDeletedScanException is swallowed,
        /// leaving a null result, only when HandleObjectDeletedException accepts it for the child
        /// context.
        /// </summary>
        protected SetupActionResult ExecuteSubactionsForObject(SetupContext ctx, object subObject)
        {
            if (IsEmpty)
            {
                return null;
            }

            SetupContext subCtx = new SetupContext(ctx, null, subObject);
            SetupActionResult result = null;
            try
            {
                result = ExecuteSubactions(subCtx);
            }
            catch (ObjectDeletedScanException odex)
            {
                if (!HandleObjectDeletedException(subCtx, odex))
                {
                    throw;
                }
            }
            return result;
        }

        /// <summary>
        /// Calls Setup rather than Execute on each child, so each child's own enabled and required
        /// conditions and its error handling apply.
        /// </summary>
        protected SetupActionResult ExecuteSubactions(SetupContext ctx)
        {
            SetupActionResult result = null;
            foreach (ISetupAction action in actions)
            {
                if (action != null)
                {
                    result = SetupActionResult.Combine(result, action.Setup(ctx));
                }
            }
            return result;
        }

        /// <summary>
        /// Maps OnLoopError to a decision, where true means the exception is absorbed. 'ignore'
        /// absorbs silently and 'log' logs and absorbs. 'throw', null or any other value, including
        /// differently cased text, returns false.
        /// </summary>
        protected virtual bool HandleLoopException(SetupContext ctx, Exception ex)
        {
            switch (OnLoopError)
            {
                case "ignore":
                    return true;
                case "throw":
                    return false;
                case "log":
                    ctx.Log.Error(string.Format("Unexpected error in action {0}. {1}", ActionName, ex.Message), ex);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Null is accepted here; the run and verify loops skip null entries.
        /// </summary>
        void ICompositeAction.Add(ISetupAction action)
        {
            actions.Add(action);
        }
    }
}
