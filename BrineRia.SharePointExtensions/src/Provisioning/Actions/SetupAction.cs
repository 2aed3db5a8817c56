/*
 * Base class for one provisioning step. It holds the configurable name, title, category, error
 * policy and two conditions. It wraps the subclass's Execute and Verify with condition checks,
 * error handling and result reporting. Setup and Check test ActionEnabled first and then
 * ActionRequired, and a failing condition skips the step. Setup sends its result to the optional
 * result delegate, and both methods record results under ActionName in ctx.Result.
 * ObjectDeletedScanException is handled apart from OnError, so that deletion of the context's own
 * subobject is tolerated.
 */
using System;
using System.ComponentModel;
using BrineRia.SharePointExtensions.Provisioning.Conditions;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{
    public abstract class SetupAction : ISetupAction, IGuardedAction
    {
        private string name;
        private SetupProperty title;
        private string category;
        /// <summary>
        /// HandleException recognizes the exact, case-sensitive values 'ignore', 'throw' and 'log'.
        /// Setup also passes this value to SetupUtility.ParseLevel to set the level of a failure
        /// result.
        /// </summary>
        private string onError;
        private ICondition isRequired;
        private ICondition enabled;

        /// <summary>
        /// Without an explicit name, SetupActionUtility.GetActionName works out the name from this
        /// instance.
        /// </summary>
        protected SetupAction()
        {
            name = SetupActionUtility.GetActionName(this);
        }

        protected SetupAction(string name)
        {
            this.name = name;
        }

        [Browsable(true)]
        public string ActionName
        {
            get { return name; }
            set { name = value; }
        }

        [Browsable(true)]
        public SetupProperty ActionTitle
        {
            get { return title; }
            set { title = value; }
        }

        [Browsable(true)]
        public string ActionCategory
        {
            get { return category; }
            set { category = value; }
        }

        [Browsable(true)]
        public string OnError
        {
            get { return onError; }
            set { onError = value; }
        }

        [Browsable(true)]
        public ICondition ActionRequired
        {
            get { return isRequired; }
            set { isRequired = value; }
        }

        [Browsable(true)]
        public ICondition ActionEnabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        protected abstract SetupActionResult Execute(SetupContext ctx);

        /// <summary>
        /// A condition supplied through IGuardedAction replaces ActionRequired, not ActionEnabled.
        /// </summary>
        void IGuardedAction.SetCondition(ICondition condition)
        {
            isRequired = condition;
        }

        /// <summary>
        /// Dry-run counterpart of Setup. When a condition fails it still records and returns a
        /// NoChange result, whereas Setup returns null. Exceptions from Verify are rethrown unless
        /// HandleException absorbs them. If absorbed, the result is null and nothing is recorded.
        /// </summary>
        public SetupActionResult Check(SetupContext ctx)
        {
            SetupActionResult result = null;

            if (!IsEnabled(ctx))
            {
                if (ctx.Log.IsDebugEnabled)
                {
                    ctx.Log.Debug(string.Format("Action {0} not available condition.", ActionName));
                }
                return HandleResult(ctx, SetupActionResult.Create(SetupResultLevel.NoChange));
            }

            if (!IsRequired(ctx))
            {
                if (ctx.Log.IsDebugEnabled)
                {
                    ctx.Log.Debug(string.Format("Action {0} not required condition.", ActionName));
                }
                return HandleResult(ctx, SetupActionResult.Create(SetupResultLevel.NoChange));
            }

            try
            {
                result = Verify(ctx);
            }
            catch (Exception ex)
            {
                if (!HandleException(ctx, ex))
                {
                    throw;
                }
            }
            return HandleResult(ctx, result);
        }

        /// <summary>
        /// Runs Execute only when both conditions hold; a skipped action returns null and records
        /// nothing. Any exception other than ObjectDeletedScanException becomes a result carrying
        /// its message, even when HandleException returns false, so Setup does not rethrow it. Only
        /// an ObjectDeletedScanException that is not accepted propagates.
        /// </summary>
        public SetupActionResult Setup(SetupContext ctx)
        {
            SetupActionResult result = null;

            if (!IsEnabled(ctx))
            {
                if (ctx.Log.IsDebugEnabled)
                {
                    ctx.Log.Debug(string.Format("Skip action {0} due to condition.", ActionName));
                }
                return null;
            }

            if (!IsRequired(ctx))
            {
                if (ctx.Log.IsDebugEnabled)
                {
                    ctx.Log.Debug(string.Format("Skip action {0} due to condition.", ActionName));
                }
                return null;
            }

            try
            {
                result = Execute(ctx);
                HandleDelegate(ctx, result);
                if (ctx.Log.IsInfoEnabled)
                {
                    ctx.Log.Info(string.Format("Result of action {0}: {1}", ActionName, result));
                }
            }
            catch (ObjectDeletedScanException odex)
            {
                // This catch comes before the general one. If the deletion is accepted, result
                // stays null, so nothing is recorded and the delegate is not told.
                if (!HandleObjectDeletedException(ctx, odex))
                {
                    throw;
                }
            }
            catch (Exception ex)
            {
                // An error that was not absorbed is logged here. With OnError 'log',
                // HandleException has already logged it and returned true, so it is not logged
                // twice.
                if (!HandleException(ctx, ex) && ctx.Log.IsErrorEnabled)
                {
                    ctx.Log.Error(string.Format("Unhandled error in action {0}. {1}", ActionName, ex.Message), ex);
                }
                // The level of the failure result comes from OnError through
                // SetupUtility.ParseLevel, with SetupResultLevel.Error supplied as the fallback.
                SetupResultLevel level = SetupUtility.ParseLevel(OnError, SetupResultLevel.Error);
                result = new SetupActionResult(ex.Message, level);
                HandleDelegate(ctx, result);
            }
            return HandleResult(ctx, result);
        }

        /// <summary>
        /// Reports to ctx.Options.ResultDelegate only when the options, the delegate and
        /// ActionTitle are all set. The title is evaluated on each call. A failing delegate is
        /// logged at Info level and does not stop the action.
        /// </summary>
        private void HandleDelegate(SetupContext ctx, SetupActionResult result)
        {
            if (ctx.Options != null && ctx.Options.ResultDelegate != null && ActionTitle != null)
            {
                string actionTitle = ctx.Eval(ActionTitle);
                try
                {
                    ctx.Options.ResultDelegate.ActionExecuted(ActionName, actionTitle, result);
                }
                catch (Exception ex)
                {
                    ctx.Log.Info("Result delegate failed", ex);
                }
            }
        }

        /// <summary>
        /// The default verification reports nothing, so Check returns null unless a subclass
        /// overrides this.
        /// </summary>
        protected virtual SetupActionResult Verify(SetupContext ctx)
        {
            return null;
        }

        /// <summary>
        /// Both condition checks go through ConditionUtility.Check with the configured condition,
        /// which may be null.
        /// </summary>
        protected virtual bool IsEnabled(SetupContext ctx)
        {
            return ConditionUtility.Check(ActionEnabled, ctx, true);
        }

        protected virtual bool IsRequired(SetupContext ctx)
        {
            return ConditionUtility.Check(ActionRequired, ctx, true);
        }

        /// <summary>
        /// Returns true when the exception should be absorbed. ObjectDeletedScanException always
        /// returns false here, because Setup and CompositeSetupAction handle it through
        /// HandleObjectDeletedException. Otherwise 'ignore' absorbs, 'log' logs and then absorbs,
        /// and 'throw', null or unknown text returns false.
        /// </summary>
        protected virtual bool HandleException(SetupContext ctx, Exception ex)
        {
            if (ex is ObjectDeletedScanException)
            {
                return false;
            }

            switch (OnError)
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
        /// Absorbs a deletion when the exception has no identifier or when the identifier equals
        /// this context's SubobjectIdentifier. A deletion of any other object returns false, so the
        /// exception keeps propagating outward.
        /// </summary>
        protected virtual bool HandleObjectDeletedException(SetupContext ctx, ObjectDeletedScanException odex)
        {
            if (odex.Identifier == null)
            {
                ctx.Log.Debug("Object without identifier deleted");
                return true;
            }

            if (ctx.SubobjectIdentifier == odex.Identifier)
            {
                ctx.Log.Info(string.Format("Deleted Object {0} in context found", odex.Identifier));
                return true;
            }
            return false;
        }

        protected SetupActionResult EnsureContextObject(SetupContext ctx, object ctxObj)
        {
            return EnsureContextObject(ctx, ctxObj, "object");
        }

        /// <summary>
        /// Returns null when the context object is present; otherwise it returns an Ignored result
        /// naming the missing type. For example, typeName 'web' in action 'X' gives 'Missing
        /// context web in action X'. Callers can return this result directly to skip their work.
        /// </summary>
        protected SetupActionResult EnsureContextObject(SetupContext ctx, object ctxObj, string typeName)
        {
            if (ctxObj != null)
            {
                return null;
            }
            return SetupActionResult.Create(SetupResultLevel.Ignored, string.Format("Missing context {0} in action {1}", typeName, ActionName));
        }

        protected void AssertContextObject(SetupContext ctx, object ctxObj)
        {
            AssertContextObject(ctx, ctxObj, "object");
        }

        /// <summary>
        /// Throwing counterpart of EnsureContextObject. A missing object raises SetupException,
        /// which Setup turns into a failure result.
        /// </summary>
        protected void AssertContextObject(SetupContext ctx, object ctxObj, string typeName)
        {
            if (ctxObj != null)
            {
                return;
            }
            throw new SetupException(string.Format("Missing context {0} in action {1}", typeName, ActionName));
        }

        /// <summary>
        /// Records the result as a detail under ActionName in ctx.Result. A null result, or an
        /// action without a name, is returned without being recorded.
        /// </summary>
        private SetupActionResult HandleResult(SetupContext ctx, SetupActionResult setupActionResult)
        {
            if (setupActionResult != null && ActionName != null)
            {
                ctx.Result.AddDetail(ActionName, setupActionResult.Level, setupActionResult.Message);
            }
            return setupActionResult;
        }
    }
}
