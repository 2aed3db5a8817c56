/*
 * Immutable outcome of one setup action, pairing a SetupResultLevel with an optional message.
 * Factory methods map a changed flag to Success or NoChange, or take an explicit level, and format
 * messages with string.Format. Combine merges two results into one that carries the higher level
 * and both messages. HasChanges turns a result back into a changed flag. Ignored, Success and
 * NoChange are shared instances without a message.
 */
using System;
using BrineRia.Common.Utils;

namespace BrineRia.SharePointExtensions.Provisioning.Actions
{

    /// <summary>
    /// Result of an action. 
    /// Normally, actions return a <i>success</i>.
    /// </summary>
    public sealed class SetupActionResult {
        private readonly string message;
        private readonly SetupResultLevel level;

        /// <summary>
        /// A shared instance whose message is null, so ToString renders it as "[Ignored] ". The
        /// same holds for Success and NoChange.
        /// </summary>
        public static SetupActionResult Ignored => constIgnored;

        public static SetupActionResult Success => constSuccess;
        
        public static SetupActionResult NoChange => constNoChange;

        /// <summary>
        /// Maps a changed flag to a level with no message: true gives Success and false gives
        /// NoChange.
        /// </summary>
        public static SetupActionResult Create(bool changed) {
            return SetupActionResult.Create(changed, null);
        }

        public static SetupActionResult Create(bool changed, string message) {
            return new SetupActionResult(message, changed ? SetupResultLevel.Success : SetupResultLevel.NoChange);
        }

        /// <summary>
        /// A null format is rejected before string.Format runs. The flag maps to a level as in the
        /// other overloads.
        /// </summary>
        public static SetupActionResult Create(bool changed, string format, params object[] args) {
            Assert.NotNull(format, "Missing format string");
            return new SetupActionResult(string.Format(format, args), changed ? SetupResultLevel.Success : SetupResultLevel.NoChange);
        }

        public static SetupActionResult Create(SetupResultLevel level) {
            return new  SetupActionResult(null, level);
        }

        public static SetupActionResult Create(SetupResultLevel level, string message) {
            return new  SetupActionResult(message, level);
        }

        public static SetupActionResult Create(SetupResultLevel level, string format, params object[] args) {
            Assert.NotNull(format, "Missing format string");
            return new  SetupActionResult(String.Format(format, args), level);
        }

        public static SetupActionResult CreateWarning(string message) {
            return SetupActionResult.Create(SetupResultLevel.Warn, message);
        }

        public static SetupActionResult CreateWarning(string format, params object[] args) {
            return SetupActionResult.Create(SetupResultLevel.Warn, format, args);
        }

        public static SetupActionResult CreateError(string message) {
            return SetupActionResult.Create(SetupResultLevel.Error, message);
        }

        public static SetupActionResult CreateError(string format, params object[] args) {
            return SetupActionResult.Create(SetupResultLevel.Error, format, args);
        }

        public static SetupActionResult CreateFatal(string message) {
            return SetupActionResult.Create(SetupResultLevel.Fatal, message);
        }

        public static SetupActionResult CreateFatal(string format, params object[] args) {
            return SetupActionResult.Create(SetupResultLevel.Fatal, format, args);
        }

        internal static SetupActionResult Combine(SetupActionResult result, SetupResultLevel level, string format, params object[] args) {
            if (result == null) {
                return new SetupActionResult(string.Format(format, args), level);
            }
            return new SetupActionResult(string.Format(format, args), level);
        }

        /// <summary>
        /// When either side is null the other is returned unchanged, so two nulls give null.
        /// Otherwise the messages are joined with "; ", and a null message adds nothing, so "a" and
        /// null become "a; ". The level is the higher of the two, as chosen by MaxLevel.
        /// </summary>
        public static SetupActionResult Combine(SetupActionResult result1, SetupActionResult result2) {
            if (result2 == null) {
                return result1;
            }
            if (result1 == null) {
                return result2;
            }
            return new SetupActionResult(result1.Message + "; " + result2.Message, MaxLevel(result1.Level, result2.Level));
        }

        internal static SetupActionResult NotSupported(SetupAction setupAction) {
            return new SetupActionResult(String.Format("Action {0} not supported.", setupAction.ActionName), SetupResultLevel.Warn);
        }

        /// <summary>
        /// Compares the enum's underlying values, so the level declared with the larger value wins.
        /// Equal levels return the second argument.
        /// </summary>
        internal static SetupResultLevel MaxLevel(SetupResultLevel level1, SetupResultLevel level2) {
            return (level1 > level2) ? level1 : level2;
        }

        /// <summary>
        /// Parses case-insensitively, so "warn" and "Warn" give the same level. For an unknown name
        /// or null input, Enum.Parse throws, the exception is caught and Ignored is returned.
        /// </summary>
        internal static SetupResultLevel ParseLevel(string statusStr) {
            var value = SetupResultLevel.Ignored;
            try {
                value = (SetupResultLevel)Enum.Parse(typeof(SetupResultLevel), statusStr, true);
            } catch (Exception) {
            }
            return value;
        }

        /// <summary>
        /// A message alone defaults to the Success level.
        /// </summary>
        internal SetupActionResult(string message)
            : this(message, SetupResultLevel.Success) {
        }

        internal SetupActionResult(string message, SetupResultLevel level) {
            this.message = message;
            this.level = level;
        }

        /// <summary>
        /// Leaves the message null; the shared instances are built this way.
        /// </summary>
        internal SetupActionResult(SetupResultLevel level) {
            this.level = level;
        }

        public SetupResultLevel Level => level;

        public string Message => message;

        /// <summary>
        /// A null result counts as changed. Otherwise only the Success level does, and every other
        /// level reports no changes.
        /// </summary>
        internal static bool HasChanges(SetupActionResult result) { 
            if (result == null) {
                return true;
            }
            return (result.Level == SetupResultLevel.Success);
        }

        public override string ToString() {
            return string.Format("[{0}] {1}", Level, Message);
        }

        private static readonly SetupActionResult constIgnored   = new SetupActionResult(SetupResultLevel.Ignored);
        private static readonly SetupActionResult constSuccess   = new SetupActionResult(SetupResultLevel.Success);
        private static readonly SetupActionResult constNoChange  = new SetupActionResult(SetupResultLevel.NoChange );
    }
}
